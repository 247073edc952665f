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
		/// Runs a call on a thread-pool thread and keeps what it returned, or the exception it
		/// threw, as the value End returns.
		/// </summary>
		internal abstract class WorkerResult : IAsyncResult
		{
			private readonly AsyncCallback callback;
			private readonly object asyncState;
			private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
			private volatile bool completed;
			private object result;

			protected WorkerResult(AsyncCallback callback, object state)
			{
				this.callback = callback;
				this.asyncState = state;
			}

			/// <summary>
			/// The call; an exception it throws becomes the result.
			/// </summary>
			protected abstract object Call();

			/// <summary>
			/// Starts the call on a thread-pool thread.
			/// </summary>
			protected void Start()
			{
				ThreadPool.QueueUserWorkItem(Run);
			}

			private void Run(object unused)
			{
				try
				{
					result = Call();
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
			protected object WaitForResult()
			{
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

		/// <summary>
		/// The state of one asynchronous call.
		/// </summary>
		internal class AsynchronousResult : WorkerResult
		{
			private readonly FileSystem owner;
			private readonly MethodInfo method;
			private readonly object[] arguments;
			private bool ended;

			public AsynchronousResult(FileSystem owner, MethodInfo method, AsyncCallback callback, object state, object[] arguments)
				: base(callback, state)
			{
				if (method == null)
					throw new ArgumentNullException("method", string.Format(CultureInfo.InvariantCulture, StringsNoLoc.AsyncMethodNotFound, string.Empty));
				this.owner = owner;
				this.method = method;
				this.arguments = arguments;
			}

			/// <summary>
			/// Starts the method on a thread-pool thread.
			/// </summary>
			public void BeginMethod()
			{
				Start();
			}

			protected override object Call()
			{
				try
				{
					return method.Invoke(owner, arguments);
				}
				catch (TargetInvocationException x)
				{
					return x.InnerException ?? x;
				}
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
				return WaitForResult();
			}
		}
	}
}
