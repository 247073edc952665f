/*
 * Interop structs for SSPI buffers and handles, plus SspiAuthentication, which drives a client
 * authentication exchange through NegotiateAuthentication. The constructor turns the package
 * choice, the protection and mutual-auth requirements and the credentials into client options. The
 * caller then passes each server challenge to GetNextMessage until it reports complete, and may
 * sign data with MakeSignature; Dispose releases the context.
 */
namespace NorraTix.Security.Cryptography {
	using System;
	using System.Security.Permissions;
	using System.Runtime.InteropServices;
	using System.Buffers;
	using System.Net;
	using System.Net.Security;
	using NorraTix.Net.Sspi;

	/// <summary>
	/// Sequential layout keeps the native field order: version, buffer count, then a pointer to the
	/// buffer array.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SecBufferDesc {
		private int _version;
		private int _count;
		private IntPtr _buffers;

		public SecBufferDesc(IntPtr buffer, int count) {
			this._version = 0;
			this._count = count;
			this._buffers = buffer;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SSPIHandle {
		private IntPtr _HandleHi;
		private IntPtr _HandleLo;

		public bool IsZero {
			get {
				// A handle counts as unset only when both halves are zero, which is the state
				// SetToInvalid produces.
				return ((this._HandleHi == new IntPtr(0)) && (this._HandleLo == new IntPtr(0)));
			}
		}

		internal void SetToInvalid() {
			this._HandleHi = new IntPtr(0);
			this._HandleLo = new IntPtr(0);
		}

		public override string ToString() {
			return (this._HandleHi.ToString() + ":" + this._HandleLo.ToString());
		}
	}

	internal class SspiAuthentication : IDisposable {
		// constants
		public const uint SEC_E_LOGON_DENIED = 0x8009030C;
		private const uint SEC_E_OK = 0;
		public const uint SEC_E_TARGET_UNKNOWN = 0x80090303;
		private const uint SEC_I_CONTINUE_NEEDED = 590610;

		// variables
		private NegotiateAuthentication _context;
		private SspiDataRepresentation _drep;
		private SspiSecurityContextRequirements _requirements;
		private string _targetName;

		// constructors
		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public SspiAuthentication(SspiSecurityPackage package, SspiDataRepresentation drep, string targetName, SspiSecurityContextRequirements requirements, string userName, string password, string userDomain) {
			this._drep = drep;
			this._targetName = targetName;
			this._requirements = requirements;
			NegotiateAuthenticationClientOptions options = new NegotiateAuthenticationClientOptions();
			// Ntlm is passed as "NTLM", and any other package passes its enum name.
			options.Package = (package == SspiSecurityPackage.Ntlm) ? "NTLM" : package.ToString();
			options.TargetName = targetName;
			// Confidentiality takes precedence over integrity. When neither is requested, the
			// options keep their default protection level.
			if ((requirements & SspiSecurityContextRequirements.CONFIDENTIALITY) != 0) {
				options.RequiredProtectionLevel = ProtectionLevel.EncryptAndSign;
			} else if ((requirements & SspiSecurityContextRequirements.Integrity) != 0) {
				options.RequiredProtectionLevel = ProtectionLevel.Sign;
			}
			options.RequireMutualAuthentication = (requirements & SspiSecurityContextRequirements.MUTUAL_AUTH) != 0;
			// A null or empty user name uses the process's default network credentials and ignores
			// the password and domain.
			if ((userName == null) || (userName.Length == 0)) {
				options.Credential = CredentialCache.DefaultNetworkCredentials;
			} else {
				int index = userName.IndexOf('\\');
				if (index < 0) {
					index = userName.IndexOf('/');
				}
				if (index >= 0) {
					userDomain = userName.Substring(0, index);
					userName = userName.Substring(index + 1);
				}
				options.Credential = new NetworkCredential(userName, password, userDomain);
			}
			this._context = new NegotiateAuthentication(options);
		}

		// methods (public)
		public void Dispose() {
			this.Dispose(true);
		}

		private void Dispose(bool disposing) {
			// Only an explicit Dispose releases the context. The finalizer passes false, and a
			// second Dispose finds null and does nothing.
			if (disposing && this._context != null) {
				this._context.Dispose();
				this._context = null;
			}
		}

		~SspiAuthentication() {
			this.Dispose(false);
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public byte[] GetNextMessage(byte[] challenge, out bool complete) {
			NegotiateAuthenticationStatusCode hr;
			// The returned blob is meant for the server. When complete is false, the next server
			// challenge must be passed in again.
			byte[] result = this._context.GetOutgoingBlob(challenge, out hr);
			switch (hr) {
			case NegotiateAuthenticationStatusCode.Completed:
				complete = true;
				break;

			case NegotiateAuthenticationStatusCode.ContinueNeeded:
				complete = false;
				break;

			// Any other status throws an ExternalException that carries the status code both as
			// hex text and as its error code.
			default:
				complete = true;
				SspiAuthentication.ThrowExceptionForHR((uint)hr);
				return null;
			}
			return result;
		}

		public byte[] MakeSignature(byte[] challenge) {
			ArrayBufferWriter<byte> signature = new ArrayBufferWriter<byte>();
			// The integrity check over the given bytes is written into a growable buffer and then
			// copied out as an array.
			this._context.ComputeIntegrityCheck(challenge, signature);
			return signature.WrittenSpan.ToArray();
		}

		// methods (private)
		private static void ThrowExceptionForHR(uint hr) {
			throw new ExternalException(string.Format("An error 0x{0:X} has occured in SSPI interop.", hr), (int)hr);
		}
	}
}
