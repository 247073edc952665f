using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Pulls uuencoded files ("begin mode name" ... "end") out of a text body: each file becomes an
	/// attachment part, and the text keeps only the lines around them.
	/// </summary>
	internal static class ProcessUu {
		public static MimeEntity[] Decode(MimeEntity textPart) {
			List<MimeEntity> parts = new List<MimeEntity>();
			string text = textPart.ContentText;
			if (text == null || text.IndexOf("begin ", StringComparison.Ordinal) < 0)
				return parts.ToArray();

			StringBuilder rest = new StringBuilder();
			StringReader reader = new StringReader(text);
			string line;
			while ((line = reader.ReadLine()) != null) {
				string name = ParseBegin(line);
				if (name == null) {
					rest.Append(line).Append("\r\n");
					continue;
				}
				MemoryStream data = new MemoryStream();
				List<string> lines = new List<string>();
				lines.Add(line);
				bool ended = false;
				while ((line = reader.ReadLine()) != null) {
					lines.Add(line);
					if (line.TrimEnd() == "end") {
						ended = true;
						break;
					}
					if (!DecodeLine(line, data))
						break;
				}
				if (!ended) {
					// Not a whole uuencoded file: the lines stay text.
					foreach (string kept in lines)
						rest.Append(kept).Append("\r\n");
					continue;
				}
				parts.Add(CreateAttachment(name, "application/octet-stream", data.ToArray()));
			}
			if (parts.Count > 0)
				textPart.SetText(rest.ToString(), textPart.ContentType.MediaType, null);
			return parts.ToArray();
		}

		/// <summary>
		/// Makes an attachment part holding the file, named in both Content-Type and
		/// Content-Disposition.
		/// </summary>
		internal static MimeEntity CreateAttachment(string name, string mediaType, byte[] data) {
			MimeEntity part = new MimeEntity();
			ContentType type = new ContentType(mediaType);
			type.IntParameters["name"] = name;
			part.SetContent(data, type, TransferEncoding.Base64);
			ContentDisposition disposition = new ContentDisposition("attachment");
			disposition.IntParameters["filename"] = name;
			part.Headers.Add(new MailHeader("Content-Disposition", disposition));
			return part;
		}

		/// <summary>
		/// Returns the file name of a "begin mode name" line (mode of three or four octal digits),
		/// or null for other lines.
		/// </summary>
		private static string ParseBegin(string line) {
			if (!line.StartsWith("begin ", StringComparison.Ordinal))
				return null;
			int space = line.IndexOf(' ', 6);
			if (space < 9 || space > 10)
				return null;
			for (int i = 6; i < space; i++) {
				if (line[i] < '0' || line[i] > '7')
					return null;
			}
			string name = line.Substring(space + 1).Trim();
			return name.Length == 0 ? null : name;
		}

		/// <summary>
		/// Decodes one line: its first character gives the byte count, every four characters after
		/// it give three bytes. Returns false for a line that is not uuencoded.
		/// </summary>
		private static bool DecodeLine(string line, MemoryStream data) {
			if (line.Length == 0)
				return false;
			int count = (line[0] - 0x20) & 0x3F;
			if (count == 0)
				return true;
			if (line.Length < 1 + (count + 2) / 3 * 4)
				return false;
			for (int i = 1; count > 0; i += 4) {
				int c0 = (line[i] - 0x20) & 0x3F;
				int c1 = (line[i + 1] - 0x20) & 0x3F;
				int c2 = (line[i + 2] - 0x20) & 0x3F;
				int c3 = (line[i + 3] - 0x20) & 0x3F;
				data.WriteByte((byte)((c0 << 2) | (c1 >> 4)));
				if (count > 1)
					data.WriteByte((byte)((c1 << 4) | (c2 >> 2)));
				if (count > 2)
					data.WriteByte((byte)((c2 << 6) | c3));
				count -= 3;
			}
			return true;
		}
	}
}
