using System;

namespace Quatezo.Net
{
	/// <summary>
	/// One reply read from the FTP control connection.
	/// </summary>
	public class FtpResponse
	{
		private int code;
		private string infoText;
		private string rawResponse;

		/// <summary>
		/// Gets the three-digit reply code, such as 250 or 550.
		/// </summary>
		public int Code
		{
			get { return code; }
		}

		/// <summary>
		/// Gets the first digit of the reply code: 1 preliminary, 2 completion, 3 intermediate, 4 transient and 5 permanent failure.
		/// </summary>
		public int ReplyClass
		{
			get { return code / 100; }
		}

		/// <summary>
		/// Gets the text that follows the reply code on the first line.
		/// </summary>
		public string InfoText
		{
			get { return infoText; }
		}

		/// <summary>
		/// Gets all lines of the reply, separated by CRLF.
		/// </summary>
		public string RawResponse
		{
			get { return rawResponse; }
		}

		public FtpResponse Clone()
		{
			return (FtpResponse)MemberwiseClone();
		}

		internal void Reset()
		{
			code = 0;
			infoText = null;
			rawResponse = null;
		}

		/// <summary>
		/// Reads the code and text of the first line; firstLineEnd is the index of its CRLF.
		/// </summary>
		internal void ParseFirstLine(string text, int firstLineEnd)
		{
			if (!int.TryParse(text.Substring(0, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out code))
				throw new FtpException(string.Format("Invalid FTP response ({0}).", text.Substring(0, firstLineEnd)), FtpExceptionStatus.InvalidResponse);
			infoText = text.Substring(4, firstLineEnd - 4);
			rawResponse = text.Substring(0, firstLineEnd);
		}

		/// <summary>
		/// Completes a multi-line reply whose last line starts at lastLineStart.
		/// </summary>
		internal void SetLastLine(string text, int lastLineStart)
		{
			int end = text.IndexOf("\r\n", lastLineStart, StringComparison.Ordinal);
			rawResponse = end < 0 ? text : text.Substring(0, end);
		}

		public override string ToString()
		{
			return rawResponse;
		}
	}
}
