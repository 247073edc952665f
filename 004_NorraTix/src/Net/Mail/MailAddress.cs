using NorraTix.Net.Mime;
using NorraTix.Net.Mime.Headers;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Represents a contact address associated with an e-mail message.
	/// </summary>
	[Serializable]
	public class MailAddress : IMailHeader {
		/// <summary>
		/// _address is never null after construction, because every path falls back to
		/// MimeAddress.Empty. For a group it holds the group text ending in ":;".
		/// </summary>
		private readonly MimeAddress _address;
		/// <summary>
		/// Null when there is no display name. An empty name is never stored, so IsEmpty, Encode
		/// and ToString test for null only.
		/// </summary>
		private readonly HeaderPhrase _displayName;
		private readonly bool _group;

		/// <summary>
		/// Reads one entry from the caller's reader and advances it, so MailAddressCollection.Fill
		/// can call this repeatedly on the same reader.
		/// </summary>
		internal MailAddress(MailHeaderParser reader) {
			ParseMailbox(reader, out _address, out _displayName, out _group);
		}

		/// <summary>
		/// Creates an instance of MailAddress class by specifying an e-mail address.
		/// </summary>
		/// <param name="address">An address string that bears one mailbox.</param>
		/// <param name="quoted">Whether the string is a quoted mailbox header field.</param>
		public MailAddress(string address, bool quoted) {
			if (string.IsNullOrEmpty(address)) {
				_address = MimeAddress.Empty;
				return;
			}
			ParseMailbox(new MailHeaderParser(address, quoted), out _address, out _displayName, out _group);
		}

		/// <summary>
		/// Creates an instance of MailAddress class by specifying an e-mail address.
		/// </summary>
		/// <param name="address">An address string that bears one mailbox.</param>
		public MailAddress(string address) {
			if (string.IsNullOrEmpty(address)) {
				_address = MimeAddress.Empty;
				return;
			}
			ParseMailbox(new MailHeaderParser(address, false), out _address, out _displayName, out _group);
		}

		/// <summary>
		/// Creates an instance of MailAddress class by specifying an e-mail address.
		/// </summary>
		/// <param name="address">An address string that bears one mailbox.</param>
		/// <param name="displayName">The display name that is associated with address</param>
		public MailAddress(string address, string displayName) {
			if (address == null || address.Length == 0) {
				_address = MimeAddress.Empty;
			} else if (!address.EndsWith(":;") && !address.EndsWith(":")) {
				_address = MimeAddress.Parse(new MailHeaderParser(address));
				// An unparsable address becomes empty rather than null, which keeps _address
				// non-null.
				if (_address == null) {
					_address = MimeAddress.Empty;
				}
			} else {
				if (address.EndsWith(":")) {
					address += ";";
				}
				_address = new MimeAddress(address, (string)null);
				_group = true;
			}
			if (displayName != null && displayName.Length > 0) {
				_displayName = new HeaderPhrase(displayName);
			}
		}

		/// <summary>
		/// Used by Clone. Stores the given parts as they are, without parsing.
		/// </summary>
		private MailAddress(MimeAddress address, HeaderPhrase displayName, bool group) {
			_address = address;
			_displayName = displayName;
			_group = group;
		}

		IMailHeader IMailHeader.Clone() {
			return Clone();
		}

		/// <summary>
		/// Creates a deep copy of this instance.
		/// </summary>
		/// <returns>Deep copy of this instance.</returns>
		public MailAddress Clone() {
			return new MailAddress(_address, _displayName, _group);
		}

		/// <summary>
		/// Encodes an e-mail address.
		/// </summary>
		/// <param name="writer">A TextWriter to write data to.</param>
		public void Encode(TextWriter writer) {
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}
			// Group text already carries its ":;" form, so it is written without angle brackets.
			if (_group) {
				_address.Encode(writer);
				return;
			}
			// Without a display name the address is always bracketed, so an empty one is written
			// as "<>".
			if (_displayName == null) {
				writer.Write("<");
				_address.Encode(writer);
				writer.Write(">");
				return;
			}
			_displayName.Encode(writer, true);
			// With a display name but no address, only the phrase is written.
			if (!_address.IsEmpty) {
				writer.Write(' ');
				writer.Write("<");
				_address.Encode(writer);
				writer.Write(">");
			}
		}

		/// <summary>
		/// Creates MailAddress object out of string.
		/// </summary>
		/// <param name="address">E-mail address as string.</param>
		/// <returns>A mail address.</returns>
		/// <exception cref="ArgumentNullException">The address parameter is null.</exception>
		public static implicit operator MailAddress(string address) {
			// Unlike the constructors, which map null to an empty address, this conversion rejects
			// null.
			if (address == null) {
				throw new ArgumentNullException("address");
			}
			return new MailAddress(address);
		}

		internal static IMailHeader Parse(MailHeaderParser reader) {
			return new MailAddress(reader);
		}

		/// <summary>
		/// Collects phrase words until a character decides the form: '&lt;' starts an angle
		/// address, '@' a bare address, ':' a group name, ';' the end of a named group, and ',' an
		/// entry with no address.
		/// </summary>
		private static void ParseMailbox(MailHeaderParser reader, out MimeAddress address, out HeaderPhrase displayName, out bool group) {
			displayName = null;
			group = false;
			var dispName = new HeaderPhrase();
			HeaderPhrase groupName = null;
			reader.SkipCFWS();
			int startPos = reader.Position;
			int lastPos = 0;
			while (!reader.Eof) {
				if (reader.Current == '<') {
					address = MimeAddress.Parse(reader);
					if (address == null) {
						address = MimeAddress.Empty;
					}
					if (dispName.Length > 0) {
						displayName = dispName;
					}
					return;
				}
				if (reader.Current == '@') {
					break;
				}
				// Only a ';' after a group name ends a group, so "Team: ;" yields the group
				// "Team:;". An empty name yields an empty, non-group address.
				if (reader.Current == ';' && groupName != null) {
					string t = groupName.ToString();
					address = MimeAddress.Empty;
					if (t.Length > 0) {
						address = new MimeAddress(groupName + ":;", (string)null);
						group = true;
					}
					return;
				}
				if (reader.Current == ',') {
					reader.SkipCFWS(',');
					address = MimeAddress.Empty;
					if (dispName.Length > 0) {
						displayName = dispName;
					}
					return;
				}
				// The words read so far become the group name, and the phrase starts over.
				if (reader.Current == ':') {
					reader.SkipCFWS(':');
					groupName = dispName;
					dispName = new HeaderPhrase();
					continue;
				}
				int currPos = reader.Position;
				// ASCII non-token characters are appended one at a time, and other characters are
				// read as tokens. A space is inserted only when whitespace or a comment was
				// skipped since the previous item.
				if (!MailHeaderParser.IsTokenCharacter(reader.Current) && reader.Current < 128) {
					if (lastPos != currPos) {
						dispName = new HeaderPhrase(dispName.ToString() + ' ' + reader.ReadChar());
					} else {
						dispName = new HeaderPhrase(dispName.ToString() + reader.ReadChar());
					}
				} else {
					var h = reader.ReadToken();
					if (lastPos != currPos) {
						dispName.Add(h, true);
					} else {
						dispName.Add(h, false);
					}
				}
				lastPos = reader.Position;
				reader.SkipCFWS();
			}
			// Input ended without '<' or '@'. The words become the display name only, so "John
			// Smith" gives an empty address with that name.
			if (reader.Eof) {
				address = null;
			} else {
				// A '@' means the words belonged to an addr-spec, so they are dropped and the
				// input is reparsed from the start.
				dispName = new HeaderPhrase();
				reader.Position = startPos;
				address = MimeAddress.Parse(reader);
				if (!reader.Eof) {
					// A following angle address wins, and the first address becomes the display
					// name: "a@b <c@d>" gives name "a@b" and address "c@d".
					if (reader.Current == '<') {
						var tmpAddress = MimeAddress.Parse(reader);
						if (tmpAddress != null) {
							if (address != null) {
								dispName = new HeaderPhrase(address.ToString());
							}
							address = tmpAddress;
						}
					} else if (reader.Current == '(') {
						// A trailing comment becomes the display name: "a@b (John)" gives "John".
						var comment = reader.ReadComment().Trim(' ', '(', ')');
						dispName.Add(AtomMime.Parse(new BaseAtom(comment)), true);
					}
				}
			}
			if (address == null) {
				address = MimeAddress.Empty;
			}
			if (dispName.Length > 0) {
				displayName = dispName;
			}
		}

		/// <summary>
		/// Returns a System.String object that represents the current System.Object object.
		/// </summary>
		/// <returns>A string that represents the current System.Object object.</returns>
		public override string ToString() {
			// Differs from Encode: without a display name the address is returned unbracketed, and
			// only an empty one gives "<>".
			if (_group) {
				return _address.ToString();
			}
			if (_displayName == null) {
				if (_address.IsEmpty) {
					return "<>";
				}
				return _address.ToString();
			}
			StringBuilder s = new StringBuilder();
			s.Append(_displayName.ToString());
			if (!_address.IsEmpty) {
				s.Append(" <");
				s.Append(_address.ToString());
				s.Append('>');
			}
			return s.ToString();
		}

		/// <summary>
		/// Gets the full e-mail address.
		/// </summary>
		public string Address {
			get { return _address.ToString(); }
		}

		internal MimeAddress AddrSpec {
			get { return _address; }
		}

		/// <summary>
		/// Gets the display name associated with the address.
		/// </summary>
		public string DisplayName {
			get {
				if (_displayName == null) {
					return "";
				}
				return _displayName.ToString();
			}
		}

		/// <summary>
		/// Gets the hostname of the server or domain.
		/// </summary>
		public string Host {
			get {
				// Host and User return "" instead of null.
				if (_address.Domain == null) {
					return "";
				}
				return _address.Domain;
			}
		}

		/// <summary>
		/// True for entries with neither a name nor an address. Fill drops them.
		/// </summary>
		internal bool IsEmpty {
			get { return _displayName == null && _address.IsEmpty; }
		}

		internal bool IsGroup {
			get { return _group; }
		}

		/// <summary>
		/// Gets the user information on the server.
		/// </summary>
		public string User {
			get {
				if (_address.LocalPart == null) {
					return "";
				}
				return _address.LocalPart;
			}
		}
	}
}
