using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Holds information about the completion of the transferring of files
	/// using multithreading.
	/// </summary>
	public class ThreadsCompletedEventArgs : EventArgs
	{
		/// <summary>
		/// Only this assembly can create instances. The event carries no data beyond the
		/// notification itself.
		/// </summary>
		internal ThreadsCompletedEventArgs()
		{			
		}
	}
}
