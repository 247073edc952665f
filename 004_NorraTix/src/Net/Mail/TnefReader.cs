/*
 * Parses a TNEF byte stream in one pass inside the constructor and exposes the results through
 * Body, BodyHtml and Attachments. The constructor walks attribute records. Message-level records
 * set the text encoding, set the plain body, or hand a property list to ReadProperties.
 * Attachment-level records fill the current TnefAttachment, again using ReadProperties for
 * property lists. Strings in the 8-bit code page go through ToText, which uses whatever encoding
 * is current at that moment, so a code page record only affects text read after it. Malformed
 * input surfaces as an exception from the constructor, so no partly filled reader is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Reads a TNEF stream (winmail.dat, application/ms-tnef, MS-OXTNEF): the message's bodies and
	/// its attachments with their names, media types and data.
	/// </summary>
	internal class TnefReader {
		/// <summary>
		/// One attachment rebuilt from the stream; a field stays null when the stream carries
		/// nothing for it, and the processor skips entries with no Data.
		/// </summary>
		internal class TnefAttachment {
			public string FileName;
			public string MediaType;
			public byte[] Data;
		}

		private const uint Signature = 0x223E9F78;
		private const int LevelMessage = 1;
		private const int LevelAttachment = 2;

		private const uint AttBody = 0x0002800C;
		private const uint AttMsgProps = 0x00069003;
		private const uint AttOemCodepage = 0x00069007;
		private const uint AttAttachRendData = 0x00069002;
		private const uint AttAttachTitle = 0x00018010;
		private const uint AttAttachData = 0x0006800F;
		private const uint AttAttachment = 0x00069005;

		private const int PrBody = 0x1000;
		private const int PrBodyHtml = 0x1013;
		private const int PrAttachDataBin = 0x3701;
		private const int PrAttachLongFilename = 0x3707;
		private const int PrAttachFilename = 0x3704;
		private const int PrAttachMimeTag = 0x370E;

		private readonly List<TnefAttachment> _attachments = new List<TnefAttachment>();
		/// <summary>
		/// Code page 1252 is used for 8-bit text until an OEM code page attribute replaces it; the
		/// static constructor has registered the code-page provider before this initializer runs.
		/// </summary>
		private Encoding _encoding = Encoding.GetEncoding(1252);
		private string _body;
		private string _bodyHtml;

		/// <summary>
		/// Registers the code-page encodings so that GetEncoding(1252) and the stream's OEM code
		/// page can be resolved; a static constructor runs before the first instance's field
		/// initializers.
		/// </summary>
		static TnefReader() {
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public TnefReader(byte[] data) {
			BinaryReader reader = new BinaryReader(new MemoryStream(data, false));
			if (reader.ReadUInt32() != Signature)
				throw new FormatException("Not a TNEF stream.");
			// The 16-bit value after the signature is read past and not used.
			reader.ReadUInt16();
			TnefAttachment current = null;
			// Each record is a level byte, a 32-bit id, a 32-bit length, that many value bytes and
			// a 16-bit checksum that is skipped unchecked; a stream cut short inside a record ends
			// in an EndOfStreamException from the next fixed-size read.
			while (reader.BaseStream.Position < reader.BaseStream.Length) {
				int level = reader.ReadByte();
				uint id = reader.ReadUInt32();
				int length = reader.ReadInt32();
				byte[] value = reader.ReadBytes(length);
				reader.ReadUInt16(); // checksum

				if (level == LevelMessage) {
					switch (id) {
					case AttOemCodepage:
						// The first four value bytes hold the code page number; a number the
						// platform cannot map makes GetEncoding throw, which abandons the whole
						// read.
						_encoding = Encoding.GetEncoding(BitConverter.ToInt32(value, 0));
						break;
					case AttBody:
						_body = ToText(value);
						break;
					case AttMsgProps:
						ReadProperties(value, null);
						break;
					}
				} else if (level == LevelAttachment) {
					// A rendering attribute opens a new attachment, and so does any attachment
					// record that comes before one, so later records always have a target; every
					// record up to the next rendering attribute lands in the same attachment.
					if (id == AttAttachRendData || current == null) {
						current = new TnefAttachment();
						_attachments.Add(current);
					}
					switch (id) {
					case AttAttachTitle:
						// Overwrites any name set earlier, including one taken from the property
						// list.
						current.FileName = ToText(value);
						break;
					case AttAttachData:
						current.Data = value;
						break;
					case AttAttachment:
						ReadProperties(value, current);
						break;
					}
				} else {
					throw new FormatException("Bad TNEF attribute level.");
				}
			}
		}

		public string Body { get { return _body; } }
		public string BodyHtml { get { return _bodyHtml; } }
		public IList<TnefAttachment> Attachments { get { return _attachments; } }

		/// <summary>
		/// Decodes with the current encoding after cutting trailing zero bytes, so a stored
		/// terminator does not reach the string: bytes 61 62 63 00 give "abc".
		/// </summary>
		private string ToText(byte[] value) {
			int length = value.Length;
			while (length > 0 && value[length - 1] == 0)
				length--;
			return _encoding.GetString(value, 0, length);
		}

		/// <summary>
		/// Reads a MAPI property list (MS-OXTNEF 2.1.3.5) and keeps the properties that carry the
		/// bodies, file names, media types and data.
		/// </summary>
		private void ReadProperties(byte[] data, TnefAttachment attachment) {
			BinaryReader reader = new BinaryReader(new MemoryStream(data, false));
			// The list starts with a property count; each property is a 16-bit type, a 16-bit id
			// and then its values.
			int count = reader.ReadInt32();
			for (int n = 0; n < count; n++) {
				int type = reader.ReadUInt16();
				int id = reader.ReadUInt16();
				// Ids from 0x8000 up are followed by a 16-byte GUID and a kind: 0 means a 4-byte
				// numeric id follows, anything else means a counted, padded name follows. Both are
				// skipped, and the id stays above every constant matched below.
				if (id >= 0x8000) {
					reader.ReadBytes(16);
					if (reader.ReadInt32() == 0) {
						reader.ReadInt32();
					} else {
						int nameLength = reader.ReadInt32();
						reader.ReadBytes(Pad(nameLength));
					}
				}
				// The 0x1000 bit marks a multi-valued property; it is stripped so FixedSize sees
				// the base type.
				bool multiple = (type & 0x1000) != 0;
				type &= ~0x1000;
				int fixedSize = FixedSize(type);
				// Multi-valued properties and counted types carry a value count before their
				// values; a single fixed-size value has none.
				int values = (multiple || fixedSize < 0) ? reader.ReadInt32() : 1;
				for (int v = 0; v < values; v++) {
					if (fixedSize >= 0) {
						reader.ReadBytes(fixedSize);
						continue;
					}
					// Counted values hold a byte length and then data padded to four bytes; the
					// padding is read and then cut off, so a length of 5 reads 8 bytes and keeps
					// 5.
					int length = reader.ReadInt32();
					byte[] value = reader.ReadBytes(Pad(length));
					Array.Resize(ref value, length);
					// Only the first value of a single-valued property is used; later values, and
					// every value of a multi-valued property, are read just to move past them.
					if (v > 0 || multiple)
						continue;
					string text = null;
					// 0x001F values are decoded as UTF-16 with trailing NULs trimmed, and 0x001E
					// values through the current code page; any other type leaves text null.
					if (type == 0x001F)
						text = Encoding.Unicode.GetString(value).TrimEnd('\0');
					else if (type == 0x001E)
						text = ToText(value);
					// A null attachment means the message's own list. The plain body is taken only
					// from text, while the HTML body falls back to the raw bytes through the
					// current code page.
					if (attachment == null) {
						if (id == PrBody && text != null)
							_body = text;
						else if (id == PrBodyHtml)
							_bodyHtml = text ?? ToText(value);
					} else {
						// The long file name always replaces the name, but the short name is used
						// only while none is set, so the result depends on record order; Data is
						// taken only from type 0x0102 values.
						if ((id == PrAttachLongFilename || (id == PrAttachFilename && attachment.FileName == null)) && text != null)
							attachment.FileName = text;
						else if (id == PrAttachMimeTag && text != null)
							attachment.MediaType = text;
						else if (id == PrAttachDataBin && type == 0x0102)
							attachment.Data = value;
					}
				}
			}
		}

		/// <summary>
		/// Rounds up to a multiple of four: 0 gives 0, 5 gives 8, 8 gives 8.
		/// </summary>
		private static int Pad(int length) {
			return (length + 3) & ~3;
		}

		/// <summary>
		/// The size a fixed-length property value takes in the stream, padded to four bytes; -1
		/// for the types stored as counted, padded values.
		/// </summary>
		private static int FixedSize(int type) {
			// Multi-valued fixed types arrive here with the 0x1000 bit already removed, and
			// ReadProperties reads this many bytes for each value.
			switch (type) {
			case 0x0000:
			case 0x0001:
				return 0;
			case 0x0002:
			case 0x0003:
			case 0x0004:
			case 0x000A:
			case 0x000B:
				return 4;
			case 0x0005:
			case 0x0006:
			case 0x0007:
			case 0x0014:
			case 0x0040:
				return 8;
			case 0x0048:
				return 16;
			default:
				return -1;
			}
		}
	}
}
