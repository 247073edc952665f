/*
 * Builds the client side of a SASL DIGEST-MD5 exchange. The constructor decodes the base64 server
 * challenge into a string with one char per byte, splits it into name=value entries and makes a
 * random client nonce. EncDigestMd5 computes the response through ToDigestResponse, which also
 * stores the hash the server must send back, so CheckResponse only gives a real answer after
 * EncDigestMd5. Challenge values are looked up by GetDigestValue, and the strongest recognized qop
 * that the server offers is chosen.
 */
namespace NorraTix.Security.Cryptography {
	using System;
	using System.Globalization;
	using System.Security.Cryptography;
	using Text = System.Text;
	using Collections = System.Collections;

	internal class Md5DigestCrypt {
		// constants
		public const string InsufficientEncoding = "Digest-Md5 credentials cannot be fully encoded using Latin-1 and the server doesn't support any other encoding.";
		public const string NoQopValueRecognized = "Server offers no recognizable Digest-Md5 quality-of-protection value.";

		// variables
        private readonly MD5 _md5;
        private readonly string _digestChallenge = "";
		private readonly string[] _digestData;
		private readonly string _cnonceValue = "";
		/// <summary>
		/// Ranks qop names, ignoring case, so GetProtectionQua can prefer the strongest offered:
		/// auth is 1, auth-int is 2 and auth-conf is 3.
		/// </summary>
		private readonly Collections.Hashtable _qopLevel;
		/// <summary>
		/// Empty until ToDigestResponse runs. After that it holds the lowercase hex hash expected
		/// after "rspauth=".
		/// </summary>
		private string _serverResponse = "";
		private readonly string _service = "";

		// constructors
		public Md5DigestCrypt(string data, string service) {
			byte[] narrow = Convert.FromBase64String(data);
			_digestChallenge = ConvertToWide(narrow);
			// Entries are split on commas outside quoted values.
			_digestData = SplitChallenge(_digestChallenge);
			_service = service;

			_md5 = MD5.Create();

			byte[] buffer = new byte[16];
			RandomNumberGenerator.Create().GetBytes(buffer);
			Guid cnonce = new Guid(buffer);
			string nonceValue = GetDigestValue("nonce");

			// Three copies of the Guid's dashless hex give 96 hex digits, which are cut to the
			// length of the server nonce. For example, a 32-char nonce yields a 32-digit cnonce.
			_cnonceValue = (cnonce.ToString() + cnonce + cnonce).Replace("-", "").Substring(0, nonceValue.Length);

			_qopLevel = new Collections.Hashtable(StringComparer.CurrentCultureIgnoreCase);
			_qopLevel.Add("auth", 1);
			_qopLevel.Add("auth-int", 2);
			_qopLevel.Add("auth-conf", 3);
		}

		// methods (public)
		public bool CheckResponse(string data) {
			string challenge = ConvertToWide(Convert.FromBase64String(data));
			// The server's final message must contain "rspauth", and the text after the next "="
			// must equal _serverResponse exactly. If either is missing, the result is false.
			int start = challenge.IndexOf("rspauth");
			
			if (start < 0) {
				return false;
			}
			// Seven is the length of "rspauth".
			start = challenge.IndexOf("=", start + 7);
			if (start < 0) {
				return false;
			}
			return challenge.Substring(start + 1) == _serverResponse;
		}

		public string EncDigestMd5(string username, string password) {
			Text.StringBuilder buffer = new Text.StringBuilder();
			string charset = GetDigestValue("charset");
			string authzid = GetDigestValue("authzid");
			string realm = GetDigestValue("realm");
			string nonce = GetDigestValue("nonce");
			string cnonce = _cnonceValue;
			string qop = GetProtectionQua();
			string uri = _service + "/" + realm;
			string nc = "00000001";
			string cipher = GetDigestValue("cipher");
			// Computing the response here also sets _serverResponse for the later CheckResponse.
			string response = ToDigestResponse(username, password);

			// Optional fields are added only when the challenge supplied them. The username and
			// response are always written, and charset, nc, response, qop and cipher stay
			// unquoted.
			if (charset.Length > 0) {
				buffer.Append("charset=" + charset + ",");
			}
			buffer.Append("username=\"" + username + "\"");
			if (realm.Length > 0) {
				buffer.Append(",realm=\"" + realm + "\"");
			}
			if (nonce.Length > 0) {
				buffer.Append(",nonce=\"" + nonce + "\"");
			}
			if (nc.Length > 0) {
				buffer.Append(",nc=" + nc);
			}
			if (cnonce.Length > 0) {
				buffer.Append(",cnonce=\"" + cnonce + "\"");
			}
			if (uri.Length > 0) {
				buffer.Append(",digest-uri=\"" + uri + "\"");
			}
			buffer.Append(",response=" + response);
			if (qop.Length > 0) {
				buffer.Append(",qop=" + qop);
			}
			if (cipher.Length > 0) {
				buffer.Append(",cipher=" + cipher);
			}
			if (authzid.Length > 0) {
				buffer.Append(",authzid=\"" + authzid + "\"");
			}
			return EncodeDigestMd5(buffer.ToString());
		}

		// methods (private)
		private string ToDigestResponse(string username, string password) {
			string authzid = GetDigestValue("authzid");
			string realm = GetDigestValue("realm");
			string nonce = GetDigestValue("nonce");
			string cnonce = _cnonceValue;
			string nc = "00000001";
			string uri = _service + "/" + realm;
			string qop = GetProtectionQua();

			// Each credential goes through ValidateEClientData so that every char narrows to
			// exactly one byte when hashed.
			username = ValidateEClientData(username);
			password = ValidateEClientData(password);
			string a1 = username + ":" + realm + ":" + password;
			// The first hash is kept as raw bytes widened into chars, not as hex, before the nonce
			// and cnonce are appended.
			a1 = ConvertToWide(_md5.ComputeHash(ConvertToNarrow(a1)));
			a1 = a1 + ":" + nonce + ":" + cnonce;
			if (authzid.Length > 0) {
				a1 = a1 + ":" + authzid;
			}
			string a2;
			string a2i;
			// For auth-int or auth-conf, both a2 strings gain ":" followed by 32 zeros. For auth
			// or no qop, they end with the uri.
			if (((qop != null) && (string.Compare(qop, "auth", true) != 0)) && ((string.Compare(qop, "auth-int", true) == 0) || (string.Compare(qop, "auth-conf", true) == 0))) {
				a2 = "AUTHENTICATE:" + uri + ":00000000000000000000000000000000";
				// a2i leaves out the AUTHENTICATE method and is used only for the hash the server
				// returns.
				a2i = ":" + uri + ":00000000000000000000000000000000";
			} else {
				a2 = "AUTHENTICATE:" + uri;
				a2i = ":" + uri;
			}
			a1 = ConvertToHex(_md5.ComputeHash(ConvertToNarrow(a1)));
			a2 = ConvertToHex(_md5.ComputeHash(ConvertToNarrow(a2)));
			a2i = ConvertToHex(_md5.ComputeHash(ConvertToNarrow(a2i)));
			// The response is hex(MD5(hex(A1):nonce:nc:cnonce:qop:hex(A2))).
			string o = a1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + a2;
			o = ConvertToHex(_md5.ComputeHash(ConvertToNarrow(o)));
			// The same formula with a2i gives the value that CheckResponse compares against.
			_serverResponse = a1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + a2i;
			byte[] narrow = _md5.ComputeHash(ConvertToNarrow(_serverResponse));
			_serverResponse = ConvertToHex(narrow);
			return o;
		}

		private string GetDigestValue(string command) {
			// Name matching ignores case and looks for the name anywhere inside an entry, and the
			// first such entry wins. The result is "" when nothing matches or when the entry has
			// no "=" after its first char.
			command = command.ToUpper(CultureInfo.InvariantCulture);
			foreach (string entry in _digestData) {
				if (entry.ToUpper(CultureInfo.InvariantCulture).IndexOf(command) >= 0) {
					int index = entry.IndexOf("=");
					if (index <= 0) {
						return "";
					}
					string value = entry.Substring(index + 1);
					// A quoted value loses its first and last chars, so realm="x" gives x.
					return (((value.IndexOf("\"") == 0)) ? value.Substring(1, value.Length - 2) : value);
				}
			}
			return "";
		}

		private string EncodeDigestMd5(string digest) {
			// If the server offered any charset, the text is encoded as UTF-8; otherwise it is
			// encoded as Latin-1.
			string name = ((GetDigestValue("charset").Length == 0)) ? "iso-8859-1" : "utf-8";
			Text.Encoding encoding = Text.Encoding.GetEncoding(name);
			byte[] bytes = encoding.GetBytes(digest);
			return Convert.ToBase64String(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Text that survives a Latin-1 round trip is used as bytes widened into chars; other text
		/// is allowed only when the server offered a charset, and then its UTF-8 bytes are widened into chars.
		/// </summary>
		private string ValidateEClientData(string s) {
			Text.Encoding encoding = Text.Encoding.GetEncoding("iso-8859-1");
			byte[] bytes = encoding.GetBytes(s);
			// Text containing chars outside Latin-1 changes in the round trip and fails this
			// comparison.
			if (encoding.GetString(bytes, 0, bytes.Length) == s) {
				return ConvertToWide(bytes);
			}
			if (GetDigestValue("charset").Length <= 0) {
				throw new CryptographicException(InsufficientEncoding);
			}
			// A char outside Latin-1 becomes its UTF-8 bytes, and each of those bytes is widened
			// into a separate char.
			return ConvertToWide(Text.Encoding.UTF8.GetBytes(s));
		}

		private string GetProtectionQua() {
			// Qop values are separated by commas or whitespace; an empty result means no qop, while values
			// that are present but all unknown throw.
			string digestValue = GetDigestValue("qop");
			if (digestValue.Length == 0) {
				return digestValue;
			}
			char[] separator = new char[] { ',', ' ', '\t', '\r', '\n' };
			// For example, qop="auth,auth-int" yields auth-int. Empty pieces created by adjacent
			// separators are skipped.
			string[] values = digestValue.Split(separator);
			string best = "";
			int bestLevel = 0;
			for (int i = 0; i < values.Length; i++) {
				string value = values[i];
				if (value.Length > 0) {
					object level = _qopLevel[value];
					if (level != null) {
						int levelValue = (int)level;
						if (levelValue > bestLevel) {
							best = value;
							bestLevel = levelValue;
						}
					}
				}
			}
			if (bestLevel == 0) {
				throw new CryptographicException(NoQopValueRecognized);
			}
			return best;
		}

		/// <summary>
		/// Commas inside double quotes do not split entries. Inside quotes, a backslash skips the
		/// next char, so an escaped quote does not close the value. For example, a="x,y",b=1 gives
		/// a="x,y" and b=1.
		/// </summary>
		private static string[] SplitChallenge(string challenge) {
			Collections.ArrayList parts = new Collections.ArrayList();
			bool quoted = false;
			int start = 0;
			for (int i = 0; i < challenge.Length; i++) {
				char c = challenge[i];
				if (quoted && c == '\\') {
					i++;
				} else if (c == '"') {
					quoted = !quoted;
				} else if (c == ',' && !quoted) {
					parts.Add(challenge.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(challenge.Substring(start));
			return (string[])parts.ToArray(typeof(string));
		}

		private static string ConvertToHex(byte[] bytes) {
			// Produces two lowercase digits per byte with no separators, so a 16-byte MD5 hash
			// becomes 32 chars.
			return BitConverter.ToString(bytes).Replace("-", "").ToLower(CultureInfo.InvariantCulture);
		}

		private static byte[] ConvertToNarrow(string wide) {
			byte[] buffer = new byte[wide.Length];
			for (int i = 0; i < wide.Length; i++) {
				// Keeps only the low 8 bits of each char. ConvertToWide reverses this for byte
				// data.
				buffer[i] = (byte)wide[i];
			}
			return buffer;
		}

		private static string ConvertToWide(byte[] narrow) {
			char[] chars = new char[narrow.Length];
			for (int i = 0; i < narrow.Length; i++) {
				chars[i] = (char)narrow[i];
			}
			return new string(chars);
		}
	}
}
