/*
 * Parses and holds a mail address as a local part and an optional domain. Parse walks a
 * MailHeaderParser: it skips an optional '<' and any leading route, reads the local part, then
 * after '@' a bracketed or plain domain, and joins them into a string that the one-argument
 * constructor splits again on '@'. Encode and ToString write local@domain, omitting '@' when the
 * domain is null.
 */
namespace NorraTix.Net.Mime.Headers
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Text;

	[Serializable]
	internal class MimeAddress
	{
		#region Private Fields

		private readonly string _domain;
		private static MimeAddress _empty;
		private readonly string _localPart;

		#endregion Private Fields

		#region Internal Constructors

		/// <summary>
		/// The first piece becomes the local part and the second the domain; later pieces are
		/// dropped, so "a@b@c" gives "a" and "b". With no '@' the domain stays null.
		/// </summary>
		internal MimeAddress(string address)
		{
			var parts = address.Split('@');
			if (parts.Length == 0)
				_localPart = "";
			else
			{
				_localPart = parts[0];
				if (parts.Length > 1)
					_domain = parts[1];
			}
		}

		internal MimeAddress(string localPart, string domain)
		{
			if (localPart == null)
				throw new ArgumentNullException("localPart");
			_localPart = localPart;
			_domain = domain;
		}

		#endregion Internal Constructors

		#region Public Methods

		public void Encode(TextWriter writer)
		{
			if (_localPart.Length > 0)
				writer.Write(_localPart);
			if (_domain != null)
			{
				writer.Write("@");
				writer.Write(_domain);
			}
		}

		public static MimeAddress Parse(MailHeaderParser reader)
		{
			reader.SkipCFWS();
			string address;
			bool angle = false;
			if (reader.Current == '<')
			{
				reader.ReadChar();
				reader.SkipCFWS();
				angle = true;
			}
			if (reader.Current == '@')
				SkipRoute(reader, angle);
			var localPart = ReadLocalPart(reader);
			if (reader.Eof)
			{
				if (localPart.Length == 0)
					return null;
				return new MimeAddress(localPart, null);
			}
			if (reader.Current == '>')
			{
				reader.ReadChar();
				if (localPart.Length == 0)
					return null;
				return new MimeAddress(localPart, null);
			}
			reader.ReadExpected('@');
			var domain = ReadDomain(reader, angle);
			if (angle)
				reader.SkipUntilExpected('>');
			if (domain.Length == 0)
			{
				if (localPart.Length == 0)
					return Empty;
				address = localPart;
			}
			else
			{
				if (localPart.Length > 0)
				{
					// Stray '@' at the joining edges is stripped so the rebuilt string has one
					// separator for the constructor to split on.
					localPart = localPart.TrimEnd('@');
					domain = domain.TrimStart('@');
					address = string.Format(CultureInfo.InvariantCulture, "{0}@{1}", localPart, domain);
				}
				else
					address = domain;
			}
			// When only a domain was read it holds no '@', so the constructor stores it as the
			// local part with a null domain.
			return new MimeAddress(address.Trim('@'));
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append(_localPart);
			if (_domain != null)
			{
				sb.Append('@');
				sb.Append(_domain);
			}
			return sb.ToString();
		}

		#endregion Public Methods

		#region Internal Properties

		internal string Domain { get { return _domain; } }
		/// <summary>
		/// Built from "", so it has an empty local part and a null domain and IsEmpty is true.
		/// </summary>
		internal static MimeAddress Empty { get { return _empty ?? (_empty = new MimeAddress("")); } }

		internal bool IsEmpty
		{
			get { return _localPart.Length == 0 && _domain == null; }
		}

		internal string LocalPart { get { return _localPart; } }

		#endregion Internal Properties

		#region Private Methods

		/// <summary>
		/// Comments and whitespace before each character are skipped, and a backslash takes the
		/// next character literally; "[a\]b]" gives "a]b".
		/// </summary>
		private static string ReadBracketedDomain(MailHeaderParser reader)
		{
			reader.ReadExpected('[');
			var domain = new StringBuilder();
			while (true)
			{
				reader.SkipCFWS();
				var ch = reader.ReadChar();
				switch (ch)
				{
					case ']':
						return domain.ToString();
					case '\\':
						ch = reader.ReadChar();
						break;
				}
				domain.Append(ch);
			}
		}

		private static string ReadDomain(MailHeaderParser reader, bool angle)
		{
			reader.SkipCFWS();
			if (reader.Current == '[')
				return ReadBracketedDomain(reader);
			return ReadPlainDomain(reader, angle);
		}

		/// <summary>
		/// Collects words until '&gt;', '@' or the end, then drops one trailing '&gt;'. A '"' goes
		/// through ReadQuotedString unless the reader's _quoted flag is set.
		/// </summary>
		private static string ReadLocalPart(MailHeaderParser reader)
		{
			reader.SkipCFWS();
			var sb = new StringBuilder();
			while (!reader.Eof)
			{
				switch (reader.Current)
				{
					case '?':
						string text = ReadPlainLocalPart(reader);
						sb.Append(text);
						break;
					case '>':
					case '@':
						if (sb.Length > 0 && sb[sb.Length - 1] == '>')
							--sb.Length;
						return sb.ToString();
					case '"':
						if (reader._quoted)
						{
							text = ReadPlainLocalPart(reader);
							sb.Append(text);
						}
						else
						{
							var word = reader.ReadQuotedString();
							sb.Append(word.ToString());
						}
						break;
					default:
						text = ReadPlainLocalPart(reader);
						sb.Append(text);
						break;
				}
				reader.SkipCFWS();
			}
			if (sb.Length > 0 && sb[sb.Length - 1] == '>')
				--sb.Length;
			return sb.ToString();
		}

		private static string ReadPlainDomain(MailHeaderParser reader, bool angle)
		{
			// Start of a '(' comment met since the last word; if still set when the loop ends, the
			// reader rewinds there so the trailing comment stays unread.
			int comment = -1;
			var sb = new StringBuilder();
			while (true)
			{
				if (reader.Eof || reader.Current == ',' || reader.Current == ';' || reader.Current == ':')
				{
					if (angle)
						reader.SkipCFWS(',', ';');
					break;
				}
				// Outside angle brackets '<' starts another address part; inside them '>' closes
				// this one.
				if (!angle && reader.Current == '<' || angle && reader.Current == '>')
					break;
				if (!angle && reader.Current == '(')
				{
					comment = reader.Position;
					reader.SkipCFWS();
					continue;
				}
				if (!MailHeaderParser.IsAtomCharacter(reader.Current))
				{
					sb.Append(reader.Current);
					reader.ReadChar();
				}
				else
				{
					var word = reader.ReadDotAtom();
					sb.Append(word);
				}
				comment = -1;
				if (angle)
					reader.SkipCFWS();
				else
					reader.SkipFWS();
			}
			if (comment >= 0)
				reader.Position = comment;
			return sb.ToString();
		}

		/// <summary>
		/// Reads until '@', '&gt;' or the end, dropping one trailing ';'.
		/// </summary>
		private static string ReadPlainLocalPart(MailHeaderParser reader)
		{
			var sb = new StringBuilder();
			while (true)
			{
				if (reader.Eof || reader.Current == '@' || reader.Current == '>')
				{
					if (sb.Length > 0 && sb[sb.Length - 1] == ';')
						--sb.Length;
					return sb.ToString();
				}
				if (reader.Current == '.')
				{
					sb.Append('.');
					reader.ReadChar();
					reader.SkipFWS();
				}
				else if (reader.Current == ':')
				{
					// Text before a ':' is discarded, so "list: joe@x" yields "joe".
					sb.Length = 0;
					reader.ReadChar();
					reader.SkipCFWS();
				}
				else if (!MailHeaderParser.IsAtomCharacter(reader.Current))
				{
					sb.Append(reader.Current);
					reader.ReadChar();
				}
				else
				{
					var word = reader.ReadDotAtom();
					sb.Append(word);
					reader.SkipCFWS();
				}
			}
		}

		private static void SkipRoute(MailHeaderParser reader, bool angle)
		{
			reader.SkipCFWS();
			if (reader.Current == '@')
			{
				reader.ReadChar();
				while (reader.Current != ':')
				{
					// An empty domain consumed nothing, so one character is read to keep the loop
					// advancing.
					if (ReadDomain(reader, angle).Length == 0)
						reader.ReadChar();
					if (angle)
						reader.SkipCFWS('>');
					reader.SkipCFWS(',', ';', '@');
					if (reader.Eof)
						return;
				}
				reader.ReadExpected(':');
				reader.SkipCFWS();
			}
		}

		#endregion Private Methods
	}
}
