using System;
using System.Net;
using System.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// Implements <see cref="WebResponse"/> class for <see cref="FtpWebRequest"/> requests.
	/// </summary>
	public class FtpWebResponse : WebResponse
	{
		#region FtpWebResponse ------------------------------------------------------------------

		internal FtpWebResponse(Stream stream, Uri uri)
		{
			// Every response reports binary content, whatever the file holds.
			headers.Add("Content-type", "binary/octet-stream");
			this.uri = uri;
			this.stream	= stream;
		}

		#endregion

		#region WebResponse	---------------------------------------------------------------------

		/// <summary>
		/// Closes the response stream.
		/// </summary>
		public override void Close()
		{
			// Closing the response closes the data stream it wraps. For downloads this also ends
			// the transfer.
			stream.Close();
		}

		/// <summary>
		/// Returns <see cref="System.IO.Stream"/> over the underlying data stream.
		/// </summary>
		public override Stream GetResponseStream()
		{
			// The same stream instance is returned on every call.
			return stream;
		}

		/// <summary>
		/// Not supported. Throws System.NotSupportedException.
		/// </summary>
		public override long ContentLength
		{
			get {throw new NotSupportedException(string.Format("FtpWebRequest does not support {0}.", "ContentLength"));}
		}

		/// <summary>
		/// Always return the "binary/octet-stream".
		/// </summary>
		public override string ContentType
		{
			get {return "binary/octet-stream";}
		}

		/// <summary>
		/// Returns the <see cref="WebHeaderCollection"/> holding the content type header.
		/// </summary>
		public override WebHeaderCollection Headers
		{
			get {return headers;}
		}

		public override Uri ResponseUri
		{
			get{return uri;}
		}

		private readonly Stream				stream;
		private readonly WebHeaderCollection	headers = new WebHeaderCollection();
		private readonly Uri					uri;

		#endregion
	}
}
