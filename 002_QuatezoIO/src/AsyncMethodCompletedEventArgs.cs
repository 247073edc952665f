using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Data of the XxxCompleted events; pass <see cref="AsyncResult"/> to the matching EndXxx method.
	/// </summary>
	public class AsyncMethodCompletedEventArgs : EventArgs
	{
		private readonly IAsyncResult asyncResult;

		/// <summary>
		/// Initializes a new instance for the completed operation.
		/// </summary>
		public AsyncMethodCompletedEventArgs(IAsyncResult asyncResult)
		{
			this.asyncResult = asyncResult;
		}

		/// <summary>
		/// Gets the object that represents the completed asynchronous operation.
		/// </summary>
		public IAsyncResult AsyncResult
		{
			get { return asyncResult; }
		}
	}
}
