using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Quatezo.IO
{
	/// <summary>
	/// Runs a method of a file system on a worker thread for the Begin/End method pairs.
	/// </summary>
	internal static class AsyncHelper
	{
		/// <summary>
		/// The state of one asynchronous call.
		/// </summary>
		internal class AsynchronousResult : IAsyncResult
		{
			private readonly FileSystem owner;
			private readonly MethodInfo method;
			private readonly AsyncCallback callback;
			private readonly object asyncState;
			private readonly object[] arguments;
			private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
			private volatile bool completed;
			private bool ended;
			private object result;

			public AsynchronousResult(FileSystem owner, MethodInfo method, AsyncCallback callback, object state, object[] arguments)
			{
				if (method == null)
					throw new ArgumentNullException("method", string.Format(CultureInfo.InvariantCulture, StringsNoLoc.AsyncMethodNotFound, string.Empty));
				this.owner = owner;
				this.method = method;
				this.callback = callback;
				this.asyncState = state;
				this.arguments = arguments;
			}

			/// <summary>
			/// Starts the method on a thread-pool thread.
			/// </summary>
			public void BeginMethod()
			{
				ThreadPool.QueueUserWorkItem(Run);
			}

			private void Run(object unused)
			{
				try
				{
					result = method.Invoke(owner, arguments);
				}
				catch (TargetInvocationException x)
				{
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
			/// Waits for the method and returns its result, or the exception it threw as a value.
			/// </summary>
			public object EndMethod(FileSystem owner, MethodInfo method)
			{
				if (!object.ReferenceEquals(owner, this.owner) || method.Name != this.method.Name)
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, StringsNoLoc.InvalidAsyncResult, method.Name), "asyncResult");
				lock (this)
				{
					if (ended)
						throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, StringsNoLoc.EndCalledMoreThanOnce, method.Name));
					ended = true;
				}
				waitHandle.WaitOne();
				waitHandle.Close();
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
}
