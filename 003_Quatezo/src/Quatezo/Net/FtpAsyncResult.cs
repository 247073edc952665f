using System;
using System.Net;
using System.Threading;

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
	internal class FtpAsyncResult : IAsyncResult
	{
		private readonly FtpWebRequest request;
		private readonly FtpAsyncState state;
		private readonly AsyncCallback callback;
		private readonly object asyncState;
		private readonly object[] arguments;
		private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
		private volatile bool completed;
		private object result;

		public FtpAsyncResult(FtpWebRequest request, FtpAsyncState state, AsyncCallback callback, object asyncState, object[] arguments)
		{
			this.request = request;
			this.state = state;
			this.callback = callback;
			this.asyncState = asyncState;
			this.arguments = arguments;
		}

		/// <summary>
		/// Starts the call on a thread-pool thread.
		/// </summary>
		public void Process()
		{
			ThreadPool.QueueUserWorkItem(Run);
		}

		private void Run(object unused)
		{
			try
			{
				if (state == FtpAsyncState.GetStream)
					result = request.GetRequestStream();
				else
					result = request.GetResponse();
			}
			catch (WebException x)
			{
				// The synchronous call wraps the error it met; End rethrows that error as its own
				// WebException.
				result = x.InnerException ?? x;
			}
			catch (Exception x)
			{
				result = x;
			}
			completed = true;
			waitHandle.Set();
			if (callback != null)
				callback(this);
		}

		/// <summary>
		/// Waits for the call and returns its result, or the exception it threw as a value.
		/// </summary>
		public object EndInvoke(FtpWebRequest request, FtpAsyncState state)
		{
			if (!object.ReferenceEquals(request, this.request) || state != this.state)
				throw new ArgumentException("The IAsyncResult object was not returned from the corresponding Begin method.", "asyncResult");
			waitHandle.WaitOne();
			return result;
		}

		public object AsyncState
		{
			get { return asyncState; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return waitHandle; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public bool IsCompleted
		{
			get { return completed; }
		}
	}
}
