using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorraTix.Net.Mail
{
	/// <summary>Contains server response information.</summary>
	[System.Serializable]
	public class ImapResponse
	{
		/// <summary>List of literals.</summary>
		private readonly byte[][] _literals;

		/// <summary>Server response code.</summary>
		private readonly ImapResponseCode _responseCode;

		/// <summary>Code in the server response code included after OK, NO or BAD code.</summary>
		private readonly string _responseDescription;

		/// <summary>Response type.</summary>
		private readonly ImapResponseType _responseType;

		/// <summary>Contains the raw code from the server response.</summary>
		private readonly string _rawCode;

		/// <summary>Raw response from the server.</summary>
		private readonly string _rawResponse;

		/// <summary>Parsed response.</summary>
		private readonly ImapResponseLine[] _response;


		/// <summary>Initializes a new instance of the <see cref="ImapResponse"/> class from a complete raw response.</summary>
		/// <param name="untagged">Untagged response returned by the command.</param>
		/// <param name="reply">Tagged response to the command that ends the raw server response.</param>
		/// <param name="kind">Kind of response to expect.</param>
		/// <param name="literals">List of literals returned by the server.</param>
		internal ImapResponse(ArrayList untagged, string reply, ImapResponseType kind, ArrayList literals)
		{
			// RawResponse holds only the tagged reply line, and it is null for unsolicited data.
			_rawResponse = reply;

			// Determine response code on the tagged line and also remember the raw code.
			if (reply == null) {
				_rawCode = "";
				_responseDescription = "";
				_responseCode = ImapResponseCode.Unsolicited;
			} else {
				int i = reply.IndexOf(' ');
				if (i < 0) {
					_rawCode = reply;
					_responseDescription = "";
				} else {
					_rawCode = reply.Substring(0, i);
					string res = reply.Substring(i + 1);
					int j = -1;
					// A bracketed code needs at least one char between the brackets (j > 1).
					// Otherwise the whole text, "[]" included, becomes the description.
					if (res.Length >= 3 && res[0] == '[')
						j = res.IndexOf(']');
					if (j > 1) {
						// Adding 2 to j skips "] ". For example, "OK [ALERT] Check" gives the
						// description "Check".
						_responseDescription = res.Length > j + 1 ? res.Substring(j + 2) : System.String.Empty;
						// This adds to the caller's untagged list, e.g. "* OK [ALERT]". It must
						// happen before the loop below, so that the bracketed code is parsed like
						// any untagged line and GetImapResponseInLine can find it.
						untagged.Add(System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "* {0} {1}", _rawCode, res.Substring(0, j + 1)));
					} else
						_responseDescription = res;
				}
				// Matching is case-insensitive. "+" marks a continuation request.
				switch (_rawCode.ToUpper(CultureInfo.InvariantCulture)) {
				case "OK":
					_responseCode = ImapResponseCode.Ok;
					break;
				case "NO":
					_responseCode = ImapResponseCode.No;
					break;
				case "BAD":
					_responseCode = ImapResponseCode.Bad;
					break;
				case "+":
					_responseCode = ImapResponseCode.ContinuationRequest;
					break;
				default:
					_responseCode = ImapResponseCode.Unknown;
					break;
				}
			}
			_responseType = kind;

			// Parse untagged lines
			_literals = (byte[][])literals.ToArray(typeof(byte[]));
			ArrayList lst = new System.Collections.ArrayList();
			for (int i = 0; i < untagged.Count; i++) {
				ImapResponseLine rl = ProcessLine((string)untagged[i]);
				// Lines that ProcessLine returns as null are dropped.
				if (rl != null)
					lst.Add(rl);
			}
			_response = (ImapResponseLine[])(lst.ToArray(typeof(ImapResponseLine)));
		}


		/// <summary>Returns an <see cref="ImapResponseLine"/> object containing a requested response if present in the server response.</summary>
		/// <param name="code">Response code to find.</param>
		/// <returns>Returns an <see cref="ImapResponseLine"/>, or <c>null</c> if the response is not found.</returns>
		internal ImapResponseLine GetImapResponseInLine(string code)
		{
			for (int i = 0; i < _response.Length; i++) {
				if (_response[i].ResponseCode == code)
					return _response[i];
			}
			return null;
		}


		/// <summary>Returns an <see cref="ImapResponseLine"/> object containing a requested response if present in the server response.</summary>
		/// <param name="code">Response code to find.</param>
		/// <param name="optionalCode">Optional response code to find.</param>
		/// <returns>Returns an <see cref="ImapResponseLine"/>, or <c>null</c> if the response is not found.</returns>
		internal ImapResponseLine GetImapResponseInLine(string code, string optionalCode)
		{
			// A null optional code matches lines with no bracketed code, because ImapResponseLine
			// stores those as "".
			if (optionalCode == null)
				optionalCode = "";
			for (int i = 0; i < _response.Length; i++) {
				if (_response[i].ResponseCode == code && _response[i].OptionalResponseCode == optionalCode)
					return _response[i];
			}
			return null;
		}


		/// <summary>Returns all lines sent from the server to the client.</summary>
		/// <returns>All lines send by the server during the previous command.</returns>
		internal ImapResponseLine[] IntGetAllLines()
		{
			return _response;
		}


		/// <summary>Gets a literal buffer.</summary>
		/// <param name="n">Index of the buffer to fetch.</param>
		/// <returns>Contents of the literal buffer.</returns>
		/// <remarks>Returned object is the same instance as the one stored by the object.</remarks>
		internal byte[] GetLitBuffer(int n)
		{
			// A bad index is reported as a server response that cannot be parsed.
			if (n < 0 || n >= _literals.Length)
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			return _literals[n];
		}


		/// <summary>Processes a single line from the response and attempts to extract the code.</summary>
		/// <param name="line">Line to process.</param>
		/// <returns>Parsed response, or <c>null</c> if the line is empty.</returns>
		private static ImapResponseLine ProcessLine(string line)
		{
			// The first two chars (e.g. "* ") are skipped. The first alternative parses "OK|NO|BAD
			// [code ...]", and the second parses an optional number, a word and the rest.
			Regex regex = new System.Text.RegularExpressions.Regex(@"^..(?:(OK|NO|BAD) \[(\w*)(?:\]|\x20([^\]]*)(.*))|(?:(\d+)\x20)?(\w*)(?:\x20(.*))?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			Match match = regex.Match(line);
			if (!match.Success) {
				// A non-matching line that starts with '*' is ignored. Any other non-matching line
				// is invalid.
				if (!line.StartsWith("*"))
					throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
				return null;
			}

			string msg = match.Groups[1].Value;
			string code = match.Groups[2].Value;
			string parameters = match.Groups[3].Value;
			string description = match.Groups[4].Value;
			string number = match.Groups[5].Value;
			string basic = match.Groups[6].Value;
			string args = match.Groups[7].Value;

			if (msg.Length > 0) {
				msg = msg.ToUpper(CultureInfo.InvariantCulture);
				code = code.ToUpper(CultureInfo.InvariantCulture);

				// For the bracketed form, "* OK [UIDNEXT 5] Predicted" gives msg "OK", code
				// "UIDNEXT", args "5" and description "Predicted".
				args = parameters;
				description = description.TrimStart(']', ' ');
			} else {
				msg = basic.ToUpper(CultureInfo.InvariantCulture);
				code = null;
				// A leading number is kept in args. For example, "* 12 EXISTS" gives msg "EXISTS"
				// and args "12".
				if (number.Length > 0)
					if (args.Length > 0)
						args = number + " " + args;
					else
						args = number;

				// Status words carry free text, so their arguments are moved to the description.
				switch (msg) {
				case "OK":
				case "NO":
				case "BAD":
				case "BYE":
				case "ALERT":
					description = args;
					args = "";
					break;
				default:
					break;
				}
			}
			return new ImapResponseLine(line, msg, code, args, description);
		}


		/// <summary>Gets the response code.</summary>
		internal ImapResponseCode ResponseCode
		{
			get { return _responseCode; }
		}


		/// <summary>Gets an additional reponse code enclosed in the [code] tags.</summary>
		internal string ResponseDescription
		{
			get { return _responseDescription; }
		}


		/// <summary>Gets the response type.</summary>
		internal ImapResponseType ResponseType
		{
			get { return _responseType; }
		}


		/// <summary>Gets the raw response.</summary>
		internal string RawCode
		{
			get { return _rawCode; }
		}


		/// <summary>Returns the raw response line.</summary>
		public string RawResponse
		{
			get { return _rawResponse; }
		}
	}
}
