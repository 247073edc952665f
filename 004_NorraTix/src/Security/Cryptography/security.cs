namespace NorraTix.Security.Cryptography {
	using System;
	using System.Security.Permissions;
	using System.Runtime.InteropServices;
	using NorraTix.Runtime.InteropServices;

	/// <summary>
	/// Native SecBufferDesc layout: version, buffer count, and a pointer to an array of SecBuffer
	/// entries.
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

	/// <summary>
	/// Two pointer-sized halves, matching the native credentials and context handle; both zero
	/// means no handle.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SSPIHandle {
		private IntPtr _HandleHi;
		private IntPtr _HandleLo;

		public bool IsZero {
			get {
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

	internal class WinNtAuthentication : IDisposable {
		// constants
		public const uint SEC_E_LOGON_DENIED = 0x8009030C;
		private const uint SEC_E_OK = 0;
		public const uint SEC_E_TARGET_UNKNOWN = 0x80090303;
		/// <summary>
		/// 590610 is 0x00090312, the continue-needed status returned while more round trips follow.
		/// </summary>
		private const uint SEC_I_CONTINUE_NEEDED = 590610;

		// variables
		private SSPIHandle _context;
		private DataRepresentation _drep;
		private SSPIHandle _handle;
		private ContextReq _requirements;
		private string _targetName;

		// dll imports
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint AcquireCredentialsHandle(string principal, string moduleName, CredentialUse usage, IntPtr logonID, WinNtAuthIdentity[] authData, IntPtr keyCallback, IntPtr keyArgument, ref SSPIHandle handle, out long timeStamp);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint DecryptMessage(SSPIHandle[] context, SecBufferDesc[] message, uint messageSeqNo, out uint qop);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint EncryptMessage(SSPIHandle[] context, uint qop, SecBufferDesc[] message, uint messageSeqNo);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint DeleteSecurityContext(SSPIHandle[] context);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint FreeCredentialsHandle(ref SSPIHandle handle);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint InitializeSecurityContext(ref SSPIHandle handle, SSPIHandle[] context, string targetName, ContextReq contextReq, int reserved1, DataRepresentation targetDataRep, SecBufferDesc[] input, int reserved2, ref SSPIHandle newContext, ref SecBufferDesc output, out int contextAttr, out long timeStamp);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint MakeSignature(SSPIHandle[] context, uint qop, SecBufferDesc[] message, uint messageSeqNo);
		[DllImport("secur32.dll", SetLastError = true)]
		internal static extern uint QueryContextAttributes(SSPIHandle[] context, uint ulAttribute, out SecPkgContextSizes buffer);

		// constructors
		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public WinNtAuthentication(string package, DataRepresentation drep, string targetName, ContextReq requirements, string userName, string password, string userDomain) {
			this._handle = new SSPIHandle();
			this._context = new SSPIHandle();
			this._drep = drep;
			this._targetName = targetName;
			this._requirements = requirements;
			long timeStamp;
			uint hr;
			// With no user name the credentials of the current Windows logon are used.
			if ((userName == null) || (userName.Length == 0)) {
				hr = WinNtAuthentication.AcquireCredentialsHandle(null, package, CredentialUse.Outbound, IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero, ref this._handle, out timeStamp);
			} else {
				int index = userName.IndexOf('\\');
				if (index < 0) {
					index = userName.IndexOf('/');
				}
				if (index >= 0) {
					userDomain = userName.Substring(0, index);
					userName = userName.Substring(index + 1);
				}
				WinNtAuthIdentity[] authData = new WinNtAuthIdentity[] { new WinNtAuthIdentity(userName, password, userDomain) };
				hr = WinNtAuthentication.AcquireCredentialsHandle(null, package, CredentialUse.Outbound, IntPtr.Zero, authData, IntPtr.Zero, IntPtr.Zero, ref this._handle, out timeStamp);
			}
			if (hr != 0) {
				WinNtAuthentication.ThrowExceptionForHR(hr);
			}
		}

		// methods (public)
		public void Dispose() {
			this.Dispose(true);
		}

		/// <summary>
		/// Frees the context before the credentials; the finalizer also comes here, so each handle
		/// is zeroed after release so it is freed only once.
		/// </summary>
		private void Dispose(bool disposing) {
			if (!this._context.IsZero) {
				SSPIHandle[] context = new SSPIHandle[] { this._context };
				WinNtAuthentication.DeleteSecurityContext(context);
				this._context.SetToInvalid();
			}
			if (!this._handle.IsZero) {
				WinNtAuthentication.FreeCredentialsHandle(ref this._handle);
				this._handle.SetToInvalid();
			}
		}

		~WinNtAuthentication() {
			this.Dispose(false);
		}

		[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
		public byte[] GetNextMessage(byte[] challenge, out bool complete) {
			SecBufferDesc[] input;
			if (challenge == null) {
				input = null;
			} else {
				// One SecBuffer header of 16 bytes (count, type 2 for a token, pointer) followed
				// by the token bytes; the pointer aims just past the header.
				XBuffer inbuf = new XBuffer((long)(challenge.Length + 16));
				inbuf.WriteInt32(0, challenge.Length);
				inbuf.WriteInt32(4, 2);
				inbuf.WriteIntPtr(8, new IntPtr(inbuf.ToIntPtr().ToInt64() + 16L));
				inbuf.CopyFrom(challenge, 0, challenge.Length, 16);
				input = new SecBufferDesc[] { new SecBufferDesc(inbuf.ToIntPtr(), 1) };
			}
			// Output token space of 0x3000 bytes after a 16-byte header; the call overwrites the
			// count with the real token length.
			XBuffer o = new XBuffer(0x3010L);
			o.WriteInt32(0, 0x3000);
			o.WriteInt32(4, 2);
			o.WriteIntPtr(8, new IntPtr(o.ToIntPtr().ToInt64() + 16L));
			SecBufferDesc output = new SecBufferDesc(o.ToIntPtr(), 1);
			SSPIHandle[] context;
			// A null context on the first call starts a new context, and later calls continue the
			// one stored in _context.
			if (this._context.IsZero) {
				context = null;
			} else {
				context = new SSPIHandle[] { this._context };
			}
			int contextAttr;
			long timeStamp;
			// Complete is true on OK; on continue-needed the returned token must be sent and the
			// server's reply passed in again.
			uint hr = WinNtAuthentication.InitializeSecurityContext(ref this._handle, context, this._targetName, this._requirements, 0, this._drep, input, 0, ref this._context, ref output, out contextAttr, out timeStamp);
			switch (hr) {
			case 0:
				complete = true;
				break;

			case 590610:
				complete = false;
				break;

			default:
				complete = true;
				WinNtAuthentication.ThrowExceptionForHR(hr);
				return null;
			}
			// Only the first count bytes hold the token.
			int count = o.ReadInt32(0);
			o.ReadInt32(4);
			byte[] result = new byte[count];
			o.CopyTo(16, count, result, 0);
			return result;
		}

		public byte[] MakeSignature(byte[] challenge) {
			SecPkgContextSizes sizes;
			SSPIHandle[] context = new SSPIHandle[] { this._context };
			uint hr = WinNtAuthentication.QueryContextAttributes(context, 0, out sizes);
			if (hr != 0) {
				WinNtAuthentication.ThrowExceptionForHR(hr);
			}
			// SecBuffer size is two ints plus a pointer: 16 bytes on 64-bit and 12 on 32-bit.
			int secBufferSize = 8 + IntPtr.Size;
			// Layout: two SecBuffer headers, then the data (type 1), then signature space (type 2)
			// of cbMaxSignature bytes.
			XBuffer message = new XBuffer((long)(((secBufferSize * 2) + challenge.Length) + sizes.cbMaxSignature));
			IntPtr buffers = message.ToIntPtr();
			IntPtr location = new IntPtr(buffers.ToInt64() + secBufferSize * 2);
			IntPtr signature = new IntPtr(location.ToInt64() + challenge.Length);
			message.WriteInt32(0, challenge.Length);
			message.WriteInt32(4, 1);
			message.WriteIntPtr(8, location);
			Marshal.Copy(challenge, 0, location, challenge.Length);
			message.WriteInt32(secBufferSize, sizes.cbMaxSignature);
			message.WriteInt32(secBufferSize + 4, 2);
			message.WriteIntPtr(secBufferSize + 8, signature);
			SecBufferDesc[] messages = new SecBufferDesc[] { new SecBufferDesc(buffers, 2) };
			hr = WinNtAuthentication.MakeSignature(context, 0, messages, 0);
			if (hr != 0) {
				WinNtAuthentication.ThrowExceptionForHR(hr);
				return null;
			}
			// The call may shrink the signature buffer's count, so length and pointer are read
			// back after signing.
			int signatureLength = message.ReadInt32(secBufferSize);
			IntPtr signaturePtr = Marshal.ReadIntPtr(buffers, secBufferSize + 8);
			byte[] destination = new byte[signatureLength];
			Marshal.Copy(signaturePtr, destination, 0, signatureLength);
			return destination;
		}

		// methods (private)
		private static void ThrowExceptionForHR(uint hr) {
			throw new ExternalException(string.Format("An error 0x{0:X} has occured in SSPI interop.", hr), (int)hr);
		}
	}
}
