namespace Quatezo.IO
{
	/// <summary>
	/// Counters of the last TransferFiles or Synchronize run.
	/// </summary>
	public class FileSystemTransferStatistics
	{
		internal long totalSize;
		internal long totalBytesTransferred;
		internal long totalBytesSkipped;
		internal int totalFiles;
		internal int filesSkipped;
		internal int filesTransferred;
		private int elapsedTime;
		private int bytesPerSecond;

		/// <summary>Gets or sets the elapsed time in milliseconds.</summary>
		public int ElapsedTime
		{
			get { return elapsedTime; }
			set { elapsedTime = value; }
		}

		/// <summary>Gets or sets the average speed in bytes per second.</summary>
		public int BytesPerSecond
		{
			get { return bytesPerSecond; }
			set { bytesPerSecond = value; }
		}

		/// <summary>Gets or sets the number of files transferred.</summary>
		public int FilesTransferred
		{
			get { return filesTransferred; }
			set { filesTransferred = value; }
		}

		/// <summary>Gets or sets the number of files skipped.</summary>
		public int FilesSkipped
		{
			get { return filesSkipped; }
			set { filesSkipped = value; }
		}

		/// <summary>Gets or sets the number of files to transfer.</summary>
		public int TotalFiles
		{
			get { return totalFiles; }
			set { totalFiles = value; }
		}

		/// <summary>Gets or sets the number of bytes transferred.</summary>
		public long BytesTransferred
		{
			get { return totalBytesTransferred; }
			set { totalBytesTransferred = value; }
		}

		/// <summary>Gets or sets the number of bytes skipped.</summary>
		public long BytesSkipped
		{
			get { return totalBytesSkipped; }
			set { totalBytesSkipped = value; }
		}

		/// <summary>Gets or sets the number of bytes to transfer.</summary>
		public long TotalBytes
		{
			get { return totalSize; }
			set { totalSize = value; }
		}
	}
}
