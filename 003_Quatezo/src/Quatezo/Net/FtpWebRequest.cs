/*
 * Adapts the library's Ftp client to the WebRequest model. Method chooses download or upload.
 * GetResponse then opens a download stream and GetRequestStream an upload stream, each on a new
 * Ftp object whose CommandResponse, Progress and StateChanged events are re-raised from this
 * request. Ensure connects, logs in and sets binary mode before the transfer stream is wrapped in
 * FtpWebRequestStream. The asyncResult and ftp fields together mark an operation in progress:
 * Begin calls refuse to start while either is set, setters that call CheckCancelled refuse changes
 * while asyncResult is set, and End calls clear both.
 */
using System;
using System.Net;
using System.IO;

using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// Implements <see cref="WebRequest"/> class for <see cref="Ftp"/> protocol.
	/// </summary>
	public class FtpWebRequest : System.Net.WebRequest
	{
		/// <summary>
		/// Internal, so callers obtain instances through FtpWebRequestCreator.Create; the URI
		/// cannot change afterwards.
		/// </summary>
		internal FtpWebRequest(Uri uri)
		{
			if(uri == null)
				throw new ArgumentNullException("uri");

			requestUri = uri;
		}

		public override void Abort()
		{
			Ftp ftpToCancel;

			lock(this)
			{
				// Does nothing unless an asynchronous operation holds a live Ftp; during a
				// synchronous call asyncResult stays null, so Abort returns here.
				if(asyncResult == null || ftp == null)
					return;

				// The connection is detached under the lock but cancelled outside it, so Cancel
				// never runs while this request's lock is held.
				ftpToCancel = ftp;

				ftp = null;
			}

			ftpToCancel.Cancel();
		}

		public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, Object state)
		{
			lock(this)
			{
				if(asyncResult != null || ftp != null)
					throw new InvalidOperationException("Previous operation has not finished yet.");

				if(method != RequestMethod.Upload)
					throw new ProtocolViolationException("Cannot send data with this verb-type.");
			}

			// The result is stored before Process runs so EndGetRequestStream can match it by
			// reference.
			this.asyncResult = new FtpAsyncResult(this, FtpAsyncState.GetStream, callback, state, new object[0]);

			this.asyncResult.Process();

			return asyncResult;
		}

		public override IAsyncResult BeginGetResponse(AsyncCallback callback, Object state)
		{
			lock(this)
			{
				if(asyncResult != null || ftp != null)
					throw new InvalidOperationException("Previous operation has not finished yet.");

				if(method != RequestMethod.Download)
					throw new ProtocolViolationException("Cannot send data with this verb-type.");
			}

			this.asyncResult = new FtpAsyncResult(this, FtpAsyncState.GetResponse, callback, state, new object[0]);

			this.asyncResult.Process();

			return this.asyncResult;
		}

		private void CheckCancelled()
		{
			lock(this)
			{
				if(asyncResult != null)
					throw new InvalidOperationException("Cannot set the property while operation is pending.");
			}
		}

		private void Ensure()
		{
			// The request timeout is copied only when asyncResult is null, as on the synchronous
			// paths below that call Ensure.
			if(asyncResult == null)
				ftp.Timeout = Timeout;

			// Only an FtpProxy is handed to the connection; any other IWebProxy assigned to Proxy
			// has no effect here.
			if(proxy is FtpProxy)
				ftp.Proxy = (FtpProxy)proxy;

			ftp.Connect(requestUri.Host, requestUri.Port, ftpOptions, securityMode);

			string userName, password;
			
			// With no credentials set, the login uses a fixed anonymous user name and password.
			if(credentials == null)
			{
				userName = "anonymous";
				password = "guest";
			}
			else
			{
				userName = credentials.UserName;
				password = credentials.Password;
			}

			ftp.Authenticate(userName, password);
			// Binary type transfers file bytes without line-ending conversion.
			ftp.TransferType = FtpTransferType.Binary;
		}

		public override Stream EndGetRequestStream(IAsyncResult asyncResult)
		{
			FtpAsyncResult ftpAsyncResult = asyncResult as FtpAsyncResult;

			// Matching by reference ensures the result came from this request's own
			// BeginGetRequestStream and not from another instance.
			if(ftpAsyncResult == null || this.asyncResult != ftpAsyncResult)
				throw new ArgumentException(string.Format("The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", "GetRequestStream"));

			// The operation's outcome comes back either as the stream or as an Exception caught
			// while it ran.
			Object result = ftpAsyncResult.EndInvoke(this, FtpAsyncState.GetStream);
			
			// Both fields are cleared before any rethrow, so a failed operation still lets the
			// next one begin.
			lock(this)
			{
				this.asyncResult = null;
				
				ftp = null;
			}

			Exception exception = result as Exception;

			if(exception != null)
			{
				// FTP protocol errors keep their own WebException mapping; any other failure is
				// reported with RequestCanceled status.
				if(exception is FtpException)
					throw ((FtpException)exception).ToWebException();
				else
					throw new WebException("Asynchronous call exception.", exception, WebExceptionStatus.RequestCanceled, null);
			}

			return (FtpWebRequestStream)result;
		}

		public override WebResponse EndGetResponse(IAsyncResult asyncResult)
		{
			FtpAsyncResult ftpAsyncResult = asyncResult as FtpAsyncResult;

			if(ftpAsyncResult == null || this.asyncResult != ftpAsyncResult)
				throw new ArgumentException(string.Format("The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", "GetResponse"));

			Object result = ftpAsyncResult.EndInvoke(this, FtpAsyncState.GetResponse);
			
			lock(this)
			{
				this.asyncResult = null;
				
				ftp = null;
			}

			Exception exception = result as Exception;

			if(exception != null)
			{
				if(exception is FtpException)
					throw ((FtpException)exception).ToWebException();
				else
					throw new WebException("Asynchronous call exception.", exception, WebExceptionStatus.RequestCanceled, null);
			}

			return (FtpWebResponse)result;
		}

		public override Stream GetRequestStream()
		{
			Stream requestStream, stream;

			lock(this)
			{
				if(ftp != null)
					throw new InvalidOperationException("Previous operation has not finished yet.");
				
				if(method != RequestMethod.Upload)
					throw new ProtocolViolationException("Cannot send data with this verb-type.");

				// Creating the Ftp object inside the lock makes the non-null ftp field the marker
				// that blocks a concurrent second call.
				ftp = new Ftp();

				ftp.CommandResponse += new CommandResponseEventHandler(OnCommandResponse);
				ftp.Progress += new Quatezo.IO.FileSystemProgressEventHandler(OnProgress);
				ftp.StateChanged += new Quatezo.IO.RemoteFileSystemStateChangedEventHandler(OnStateChanged);
			}

			stream = null;

			try
			{
				Ensure();

				// The URI path is unescaped before use, so a path written as /dir/my%20file.bin is
				// sent as /dir/my file.bin.
				stream = ftp.GetUploadStream(Uri.UnescapeDataString(requestUri.PathAndQuery));

				// The wrapper receives the Ftp object too; on success the ftp field stays set, so
				// a further GetRequestStream or GetResponse on this request throws
				// InvalidOperationException.
				requestStream = new FtpWebRequestStream(stream, ftp);
			}
			catch(FtpException ftpException)
			{
				throw ftpException.ToWebException();
			}
			catch(Exception exception)
			{
				throw new WebException(exception.Message, exception, WebExceptionStatus.ConnectFailure, null);
			}
			finally
			{
				// A null stream means the failure came before the upload stream existed, so the
				// half-opened connection is disposed and the field released.
				if(stream == null)
				{
					lock(this)
					{
						if(ftp != null)
						{
							ftp.Dispose();
							
							ftp = null;
						}
					}
				}
			}

			return requestStream;
		}

		/// <summary>
		/// Returns a response to an Internet request.
		/// </summary>
		public override WebResponse GetResponse()
		{
			WebResponse response;
			Stream stream;

			lock(this)
			{
				// For uploads the data has already gone through the request stream, so an empty
				// read-only response is returned without any connection.
				if(method == RequestMethod.Upload)
					return new FtpWebResponse(new MemoryStream(new byte[0], false), requestUri);

				if(ftp != null)
					throw new InvalidOperationException("Previous operation has not finished yet.");
				
				if(method != RequestMethod.Download)
					throw new ProtocolViolationException("Cannot send data with this verb-type.");

				ftp = new Ftp();

				ftp.CommandResponse += new CommandResponseEventHandler(OnCommandResponse);
				ftp.Progress += new Quatezo.IO.FileSystemProgressEventHandler(OnProgress);
				ftp.StateChanged += new Quatezo.IO.RemoteFileSystemStateChangedEventHandler(OnStateChanged);
			}

			stream = null;

			try
			{
				Ensure();

				stream = ftp.GetDownloadStream(Uri.UnescapeDataString(requestUri.PathAndQuery));

				// The response stream carries the Ftp object with it, so the connection stays open
				// after this method returns.
				response = new FtpWebResponse(new FtpWebRequestStream(stream, ftp), requestUri);
			}
			catch(FtpException ftpException)
			{
				throw ftpException.ToWebException();
			}
			catch(Exception exception)
			{
				throw new WebException(exception.Message, exception, WebExceptionStatus.ConnectFailure, null);
			}
			finally
			{
				if(stream == null)
				{
					lock(this)
					{
						if(ftp != null)
						{
							ftp.Dispose();
							
							ftp = null;
						}
					}
				}
			}
			
			return response;
		}

		/// <summary>
		/// Connection events are re-raised with this request as sender.
		/// </summary>
		protected virtual void OnCommandResponse(object sender, CommandResponseEventArgs e)
		{
			if(this.CommandResponse != null)
				this.CommandResponse(this, e);
		}

		protected virtual void OnStateChanged(object sender, Quatezo.IO.RemoteFileSystemStateChangedEventArgs e)
		{
			if(this.StateChanged != null)
				this.StateChanged(this, e);
		}

		protected virtual void OnProgress(object sender, Quatezo.IO.FileSystemProgressEventArgs e)
		{
			if(this.Progress != null)
				this.Progress(this, e);
		}

		public override long ContentLength
		{
			get {throw new NotSupportedException(string.Format("FtpWebRequest does not support {0}.", "ContentLength"));}
			set {throw new NotSupportedException(string.Format("FtpWebRequest does not support {0}.", "ContentLength"));}
		}

		public override string ContentType
		{
			get{return contentType;}
			set{contentType = value;}
		}

		public static IWebRequestCreate Creator
		{
			get {return creator;}
		}

		public override ICredentials Credentials 
		{
			get
			{
				return credentials;
			}
			set
			{
				lock(this)
				{
					// Only a NetworkCredential or null is accepted, because Ensure reads UserName
					// and Password directly.
					if(value != null && !(value is System.Net.NetworkCredential))
						throw new NotSupportedException("Unsupported credential type.");
					
					CheckCancelled();
					
					credentials = (NetworkCredential)value;
				}
			}
		}

		/// <summary>
		/// Not supported. Throws System.NotSupportedException.
		/// </summary>
		public override WebHeaderCollection Headers
		{
			get {throw new NotSupportedException(string.Format("FtpWebRequest does not support {0}.", "Headers"));}
		}

		public override string Method
		{
			// Returns the enum name in upper case, so after setting "get" this reads "DOWNLOAD",
			// not "GET".
			get{return method.ToString().ToUpper();}
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				lock(this)
				{
					CheckCancelled();

					// Verbs are matched case-insensitively; GET and RETR select download, PUT and
					// STOR select upload.
					switch(value.ToUpper())
					{
						case "GET":
						case "RETR":
							method = RequestMethod.Download;
							return;

						case "PUT":
						case "STOR":
							method = RequestMethod.Upload;
							return;
					}

					throw new ArgumentException(string.Format("Unsupported verb-type: {0}.", value));
				}
			}
		}

		/// <summary>
		/// Not used. Always returns false; assigned values are ignored.
		/// </summary>
		public override bool PreAuthenticate
		{
			get {return false;}
			set {}
		}

		public override IWebProxy Proxy
		{
			get
			{
				return proxy;
			}
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");

				proxy = value;
			}
		}

		public override Uri RequestUri
		{
			get
			{
				return requestUri;
			}
		}

		public SecurityMode Security
		{
			get
			{
				return securityMode;
			}
			set
			{
				securityMode = value;
			}
		}

		public override int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				if(value < -1)
					throw new ArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");

				// Values are normalised: -1 and 0 both become -1, 1 to 999 are raised to 1000 (250
				// becomes 1000), and 5000 stays 5000.
				if(value < 1)
					value = -1;
				else if(value < 1000)
					value = 1000;

				timeout = value;
			}
		}

		public event CommandResponseEventHandler CommandResponse;
		public event Quatezo.IO.RemoteFileSystemStateChangedEventHandler StateChanged;
		public event Quatezo.IO.FileSystemProgressEventHandler Progress;

		private FtpAsyncResult asyncResult;
		private string contentType;
		private NetworkCredential credentials;
		private Ftp ftp;
		private WebHeaderCollection headers = new WebHeaderCollection();
		private RequestMethod method = RequestMethod.Download;
		private SecurityMode securityMode;
		/// <summary>
		/// Sixty seconds, in milliseconds, as WebRequest.Timeout uses.
		/// </summary>
		private int timeout = 60000;
		private readonly Uri					requestUri;
		/// <summary>
		/// Starts with an FtpProxy so Ensure has one to pass to the connection; the setter rejects
		/// null.
		/// </summary>
		private IWebProxy proxy = new FtpProxy();
		private readonly FtpOptions			ftpOptions = new FtpOptions();

		private enum RequestMethod {Download, Upload}

		/// <summary>
		/// One shared creator instance serves every lookup through the Creator property.
		/// </summary>
		private static readonly IWebRequestCreate creator = new FtpWebRequestCreator();
	}
}
