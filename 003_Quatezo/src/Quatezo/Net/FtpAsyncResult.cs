using System;
using System.Net;
using Quatezo.IO;

namespace Quatezo.Net
{
	/// <summary>
	/// The call an <see cref="FtpAsyncResult"/> runs for <see cref="FtpWebRequest"/>.
	/// </summary>
	internal enum FtpAsyncState
	{
		GetStream,
		GetResponse
	}

	/// <summary>
	/// Runs GetRequestStream or GetResponse of an <see cref="FtpWebRequest"/> on a worker thread
	/// for its Begin/End methods.
	/// </summary>
	internal class FtpAsyncResult : AsyncHelper.WorkerResult
	{
		private readonly FtpWebRequest request;
		private readonly FtpAsyncState state;

		public FtpAsyncResult(FtpWebRequest request, FtpAsyncState state, AsyncCallback callback, object asyncState, object[] arguments)
			: base(callback, asyncState)
		{
			this.request = request;
			this.state = state;
		}

		/// <summary>
		/// Starts the call on a thread-pool thread.
		/// </summary>
		public void Process()
		{
			Start();
		}

		protected override object Call()
		{
			try
			{
				if (state == FtpAsyncState.GetStream)
					return request.GetRequestStream();
				return request.GetResponse();
			}
			catch (WebException x)
			{
				// The synchronous call wraps the error it met; End rethrows that error as its own
				// WebException.
				return x.InnerException ?? x;
			}
		}

		/// <summary>
		/// Waits for the call and returns its result, or the exception it threw as a value.
		/// </summary>
		public object EndInvoke(FtpWebRequest request, FtpAsyncState state)
		{
			if (!object.ReferenceEquals(request, this.request) || state != this.state)
				throw new ArgumentException("The IAsyncResult object was not returned from the corresponding Begin method.", "asyncResult");
			return WaitForResult();
		}
	}
}
