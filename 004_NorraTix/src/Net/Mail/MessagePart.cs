using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace NorraTix.Net.Mail
{
	/// <summary>Internal MessagePart class.</summary>
	[System.Serializable]
	internal class MessagePart
	{
		/// <summary>Character set of the message body.</summary>
		private readonly string _charset;

		/// <summary>Encoding of the message body.</summary>
		private readonly string _encoding;

		/// <summary>Message body (MIME) section to be processed.</summary>
		private readonly string _section;

		/// <summary>MIME subtype of the message body.</summary>
		private readonly string _subtype;


		/// <summary>Initializes a new MessagePart instance with the specified values.</summary>
		/// <param name="subtype">Body part subtype.</param>
		/// <param name="charset">Body part charset.</param>
		/// <param name="encoding">Body part encoding.</param>
		/// <param name="section">Section.</param>
		public MessagePart(string subtype, string charset, string encoding, string section)
		{
			_subtype = subtype;
			_charset = charset;
			_encoding = encoding;
			_section = section;
		}


		/// <summary>Processes the message and adds a header.</summary>
		/// <param name="val">Current message body.</param>
		/// <returns>Processed stream.</returns>
		public Stream ProcessMessage(object val)
		{
			// Anything other than a byte array yields null instead of a stream.
			if (!(val is byte[]))
				return null;

			MemoryStream str = new System.IO.MemoryStream();
			// The header is ASCII. For example, subtype "plain" and charset "utf-8" give
			// "Content-Type: text/plain; charset=utf-8".
			byte[] valhdr = System.Text.Encoding.ASCII.GetBytes(
				String.Format(CultureInfo.InvariantCulture, "Content-Type: text/{0}; charset={1}\r\n", _subtype, _charset));
			byte[] encodinghdr = System.Text.Encoding.ASCII.GetBytes(
				String.Format(CultureInfo.InvariantCulture, "Content-Transfer-Encoding: {0}\r\n", _encoding));
			str.Write(valhdr, 0, valhdr.Length);
			str.Write(encodinghdr, 0, encodinghdr.Length);
			// The empty CRLF line ends the header block, so the body bytes that follow are not
			// read as a header.
			str.WriteByte(0x0d);
			str.WriteByte(0x0a);
			str.Write((byte[])val, 0, ((byte[])val).Length);
			// The position is rewound so that the caller reads from the first header byte.
			str.Position = 0;

			return str;
		}


		/// <summary>Gets the message body section.</summary>
		public string Section
		{
			get { return _section; }
		}


		/// <summary>Gets the message body mime subtype.</summary>
		public string Subtype
		{
			get { return _subtype; }
		}
	}
}
