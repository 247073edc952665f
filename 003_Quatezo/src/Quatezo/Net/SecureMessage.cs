using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Kinds of raw TLS messages a secure socket can report. The platform's TLS layer does not
	/// expose raw handshake messages, so none are reported on this platform.
	/// </summary>
	[Flags]
	public enum SecureMessageTypes
	{
		None = 0,
		Handshake = 1
	}

	public enum SecureMessageKind
	{
		Message
	}

	/// <summary>
	/// A raw TLS message. None are made on this platform (see SecureMessageTypes).
	/// </summary>
	public class SecureMessage
	{
		private byte[] data;

		public byte[] GetData()
		{
			return data;
		}
	}

	public class SecureMessageEventArgs : EventArgs
	{
		private readonly SecureMessageKind kind;
		private readonly SecureMessage message;
		private readonly byte[] data;

		public SecureMessageEventArgs(SecureMessageKind kind, SecureMessage message)
			: this(kind, message, null)
		{
		}

		public SecureMessageEventArgs(SecureMessageKind kind, SecureMessage message, byte[] data)
		{
			this.kind = kind;
			this.message = message;
			this.data = data;
		}

		public SecureMessageKind Kind
		{
			get
			{
				return kind;
			}
		}

		public SecureMessage Message
		{
			get
			{
				return message;
			}
		}

		public byte[] Data
		{
			get
			{
				return data;
			}
		}
	}

	public delegate void SecureMessageEventHandler(object sender, SecureMessageEventArgs e);

	public delegate void SecureMessageHandler(object sender, SecureMessage message);
}
