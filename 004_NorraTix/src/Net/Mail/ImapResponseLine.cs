namespace NorraTix.Net.Mail
{
	/// <summary>Internal ImapResponseLine class.</summary>
	internal class ImapResponseLine
	{
		/// <summary>Local description in the response code [description].</summary>
		private readonly string _description;

		/// <summary>Local description in the response code [ <see cref="ImapResponseLine.OptionalResponseCode"/> description].</summary>
		private readonly string _optionalCode;

		/// <summary>Additional parameters of the response.</summary>
		private readonly string _parameters;

		/// <summary>Raw line in the server response.</summary>
		private readonly string _raw;

		/// <summary>IMAP response code.</summary>
		private readonly string _responseCode;


		/// <summary>Initializes a new <see cref="ImapResponseLine"/> instance with a specified response line contents.</summary>
		/// <param name="raw">The complete untagged response line as received from the server.</param>
		/// <param name="code">Response code.</param>
		/// <param name="optionalCode">Optional response code if present.</param>
		/// <param name="parameters">Additional code, if present.</param>
		/// <param name="description">Code description enclosed in `[description]' tags.</param>
		internal ImapResponseLine(string raw, string code, string optionalCode, string parameters, string description)
		{
			_raw = raw;
			_responseCode = code;
			// Null is stored as "" so that GetImapResponseInLine can compare optional codes with
			// == without null checks. ProcessLine passes null for every line that has no bracketed
			// code.
			_optionalCode = optionalCode ?? "";
			_parameters = parameters;
			// All other values are stored as given.
			_description = description;
		}


		/// <summary>Gets the response code.</summary>
		public string ResponseCode
		{
			get { return _responseCode; }
		}


		/// <summary>Gets an additional reponse code enclosed in the [code] tags.</summary>
		public string Description
		{
			get { return _description; }
		}


		/// <summary>Gets the optional response code.</summary>
		public string OptionalResponseCode
		{
			get { return _optionalCode; }
		}


		/// <summary>Gets the additional parameters for the server response.</summary>

		public string Parameters
		{
			get { return _parameters; }
		}


		/// <summary>Gets the raw response line from the server.</summary>
		public string RawLine
		{
			get { return _raw; }
		}
	}
}
