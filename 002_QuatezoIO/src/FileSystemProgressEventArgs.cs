using System;
using System.IO;

namespace Quatezo.IO
{
	/// <summary>
	/// Holds information related to the
	/// <see cref="FileSystem.FileSystemProgress"/> event.
	/// </summary>
    [Serializable]
	public class FileSystemProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the value of the property SourceFileSystem.
		/// </summary>
        readonly FileSystem sourceFileSystem;

		/// <summary>
		/// Holds the value of the property DestinationFileSystem.
		/// </summary>
		readonly FileSystem destinationFileSystem;

		/// <summary>
		/// Holds the value of the property UserObject.
		/// </summary>
        readonly object userObject;

		/// <summary>
		/// Holds the value of the property Length.
		/// </summary>
        readonly long length;

		/// <summary>
		/// Holds the value of the property SourceOffset.
		/// </summary>
		readonly long sourceOffset;

		/// <summary>
		/// Holds the value of the property DestinationPath.
		/// </summary>
		string destinationPath;

		/// <summary>
		/// Holds the value of the property DestinationFileInfo.
		/// </summary>
		readonly IFileInfo destinationFileInfo;

		/// <summary>
		/// Holds the value of the property SourcePath.
		/// </summary>
		string sourcePath;

		/// <summary>
		/// Holds the value of the property SourceFileInfo.
		/// </summary>
        readonly IFileInfo sourceFileInfo;

		/// <summary>
		/// Holds the value of the property SourceStream.
		/// </summary>
		readonly Stream sourceStream;

		/// <summary>
		/// Holds the value of the property State.
		/// </summary>
		readonly TransferState state;

        /// <summary>
        /// Unlike the other fields this one is neither readonly nor private, so code in this
        /// assembly can change it after construction. LastBytesTransferred returns it.
        /// </summary>
        internal int lastBytesTransferred;

		/// <summary>
		/// Holds the value of the property BytesPerSecond.
		/// </summary>
        long bytesPerSecond = -1;

		/// <summary>
		/// Holds the value of the property BytesTransferred.
		/// </summary>
		readonly long bytesTransferred;

		/// <summary>
		/// Holds the value of the property TotalSize.
		/// </summary>
		readonly long totalSize;

		/// <summary>
		/// Holds the value of the property TotalBytesTransferred.
		/// </summary>
		readonly long totalBytesTransferred;

		/// <summary>
		/// Holds the value of the property FilesTransferred.
		/// </summary>
		readonly int filesTransferred;

		/// <summary>
		/// Holds the value of the property TotalFiles.
		/// </summary>
		readonly int totalFiles;

		/// <summary>
		/// Holds the value of the property FilesSkipped.
		/// </summary>
		readonly int filesSkipped;

		/// <summary>
		/// Holds the value of the property TotalBytesSkipped.
		/// </summary>
		readonly long totalBytesSkipped;

		/// <summary>
		/// Holds the value of the property OutputStream.
		/// </summary>
		readonly Stream outputStream;

		/// <summary>
		/// Holds the value of the property DestinationOffset.
		/// </summary>
		readonly long destinationOffset;

		/// <summary>
		/// Holds the value of the property SourcePathChanged.
		/// </summary>
		bool sourcePathChanged;

		/// <summary>
		/// Holds the value of the property DestinationPathChanged.
		/// </summary>
		bool destinationPathChanged;

		/// <summary>
		/// Holds the value of the property Skip.
		/// </summary>
		bool _doSkip;

		/// <summary>
		/// Holds the value of the property ComparisonResult.
		/// </summary>
		FileComparisonResult comparisonResult;

	    /// <summary>
	    /// Captures one progress notification. The running totals (TotalSize, TotalFiles,
	    /// FilesSkipped and the rest) are copied from LastTransferStatistics only while the
	    /// consulted file system is in a loop or has a positive ThreadId; otherwise they stay zero.
	    /// </summary>
	    internal FileSystemProgressEventArgs(
            object userObject, TransferState state, long bytesTransferred, int lastBytesTransferred,
            FileSystem srcFs, string srcPath, IFileInfo srcFileInfo, 
            FileSystem destFs, string destPath, IFileInfo destFileInfo, Stream srcStream, 
            long srcOffset, long destOffset, long totalSize, Stream outputStream)
		{
			this.userObject = userObject;
			this.state = state;
			this.bytesTransferred = bytesTransferred;
			this.lastBytesTransferred = lastBytesTransferred;
			// -1 marks the rate as not computed yet; BytesPerSecond fills it on first read and
			// caches it for this instance.
			bytesPerSecond = -1;
			sourceFileSystem = srcFs;
			destinationFileSystem = destFs;
			destinationPath = destPath;
			destinationFileInfo = destFileInfo;
			sourcePath = srcPath;
			sourceFileInfo = srcFileInfo;
			sourceStream = srcStream;
			sourceOffset = srcOffset;
			destinationOffset = destOffset;
			length = totalSize;
			this.outputStream = outputStream;

			// get infos from source
		    if (srcFs != null)
		    {
		        // A non-null srcFs always takes precedence: destFs is consulted only when srcFs is
		        // null, and it must then be non-null, because the else-branch calls it without a
		        // check.
		        if (srcFs.IsInLoop() || srcFs.ThreadId > 0)
		        {
                    this.totalSize = srcFs.LastTransferStatistics.totalSize;
                    totalBytesTransferred = srcFs.LastTransferStatistics.totalBytesTransferred;
                    totalBytesSkipped = srcFs.LastTransferStatistics.totalBytesSkipped;
                    totalFiles = srcFs.LastTransferStatistics.totalFiles;
                    filesSkipped = srcFs.LastTransferStatistics.filesSkipped;
                    filesTransferred = srcFs.LastTransferStatistics.filesTransferred;
		            return;
		        }
		    }
		    else if (destFs.IsInLoop() || destFs.ThreadId > 0)
		    {
		        this.totalSize = destFs.LastTransferStatistics.totalSize;
		        totalBytesTransferred = destFs.LastTransferStatistics.totalBytesTransferred;
		        totalBytesSkipped = destFs.LastTransferStatistics.totalBytesSkipped;
		        totalFiles = destFs.LastTransferStatistics.totalFiles;
		        filesSkipped = destFs.LastTransferStatistics.filesSkipped;
		        filesTransferred = destFs.LastTransferStatistics.filesTransferred;
		    }
		}

		/// <summary>
		/// Gets or sets the comparison result. This only applies if 
		/// it was Compare/Sync operation.
		/// </summary>
		/// <value>The result of the comparison operation.</value>
		public FileComparisonResult ComparisonResult
		{
			get { return comparisonResult; }
			set { comparisonResult = value; }
		}

		/// <summary>
		/// Gets the estimated time remaining 
		/// to finish the current file(if file is transferred one by one)
		/// .
		/// </summary>
		public TimeSpan RemainingTime
		{
			// Reads the BytesPerSecond property, which computes the rate on first use. Example:
			// length 10,000,000, 4,000,000 transferred, 2,000,000 B/s gives 3,000 ms.
			get { return new TimeSpan(0, 0, 0, 0,
			                          BytesPerSecond > 0
			                          	? (int)((length - bytesTransferred) * 1000 / BytesPerSecond)
			                          	: 0); }
		}

		/// <summary>
		/// Gets the estimated time remaining 
		/// to finish all(if file is transferred one by one).
		/// </summary>
		public TimeSpan TotalRemainingTime
		{
			// Uses the totalBytesTransferred field, which leaves out the current file's
			// bytesTransferred that the TotalBytesTransferred property adds. Example: TotalSize
			// 50,000,000, 20,000,000 done, 1,000,000 B/s gives 30,000 ms.
			get { return new TimeSpan(0, 0, 0, 0,
			                          BytesPerSecond > 0
			                          	? (int)
			                            ((TotalSize - totalBytesTransferred) * 1000 /
			                             BytesPerSecond)
			                          	: 0); }
		}

		/// <summary>
		/// Gets the transfer rate including the current file(if file is transferred one by one), 
		/// in bytes per second.
		/// </summary>
		public long BytesPerSecond
		{
			// Computed at most once per instance. Only the Uploading, Downloading and Comparing
			// states produce a rate; every other state reports 0.
			get
			{
				if (bytesPerSecond == -1)
				{
					if (state == TransferState.Uploading ||
					    state == TransferState.Downloading ||
					    state == TransferState.Comparing)
					{
						// TickCount is an int that wraps around; the int subtraction below still
						// gives the right elapsed time across a wrap for intervals shorter than
						// about 24.8 days.
						int tickCount = Environment.TickCount;
					    int progressTickCount;
					    long prevAvgBytesPerSecond, prevBytesTransferred;

					    // The previous sample is stored per userObject. It is read from the source
					    // file system when there is one, otherwise from the destination.
					    if (sourceFileSystem != null)
					    {
							sourceFileSystem.GetProgressInfo(userObject, 
                                out progressTickCount, out prevAvgBytesPerSecond, out prevBytesTransferred);
					    }
					    else
					    {
							destinationFileSystem.GetProgressInfo(userObject, 
                                out progressTickCount, out prevAvgBytesPerSecond, out prevBytesTransferred);
					    }
						int timeDiff = tickCount - progressTickCount;

						// Until BytesPerSecondUpdateInterval milliseconds have passed since the
						// stored sample, the old average is reused and the sample is left alone,
						// so every new measurement spans at least that interval.
						if (timeDiff > 0 && timeDiff >= FileSystem.BytesPerSecondUpdateInterval)
						{
                            long diff = bytesTransferred - prevBytesTransferred;
							// Example: 500,000 bytes in 250 ms gives 2,000,000 bytes per second.
							long crtBytesPerSecond = diff * 1000 / timeDiff;
                            // With no previous average the raw rate is taken as it is. Otherwise
                            // the weighted sum is ten times the mean and is multiplied by
                            // 102/1000. Example: old 1,000,000 and new 2,000,000 give 14,000,000 *
                            // 102 / 1000 = 1,428,000.
                            if (prevAvgBytesPerSecond == 0)
							{
								bytesPerSecond = crtBytesPerSecond;
							}
							else
							{
								// Weighted (60% old, 40% new) average.
								bytesPerSecond = (prevAvgBytesPerSecond * 6 + crtBytesPerSecond * 4) * 102 / 1000;
							}

					        // The new sample is written to every file system that is present, so
					        // the next event sees it whichever side it reads from.
					        if (sourceFileSystem != null)
					        {
                                sourceFileSystem.SetProgressInfo(userObject, tickCount, 
                                    bytesPerSecond, bytesTransferred);
					        }
                            if (destinationFileSystem != null)
                            {
                                destinationFileSystem.SetProgressInfo(userObject, tickCount,
                                    bytesPerSecond, bytesTransferred);
                            }
						}
						else
						{
						    // Inside the update interval the previous average is reported
						    // unchanged and no new sample is stored.
						    bytesPerSecond = prevAvgBytesPerSecond;
						}
					}
					else
					{
						bytesPerSecond = 0;
					}
				}

				return bytesPerSecond;
			}
		}

        /// <summary>
        /// Gets the last bytes transferred(if file is transferred in blocks of data).
        /// </summary>
        public long LastBytesTransferred
        {
            get { return lastBytesTransferred; }
        }

        /// <summary>
        /// Gets the bytes transferred of the current file in transfer process, 
        /// or the bytes transferred total(if file is transferred one by one).
        /// </summary>
        public long BytesTransferred
        {
            get { return bytesTransferred; }
        }

		/// <summary>
		/// Gets the User-defined object, specified in the corresponding FileSystem
		/// method.
		/// </summary>
		public object UserObject
		{
			get { return userObject; }
		}

		/// <summary>
		/// Gets the current state of the file transfer.
		/// </summary>
		public TransferState State
		{
			get { return state; }
		}

		/// <summary>
		/// Gets the sourceFileSystem specified in the FileSystem corresponding method call.
		/// </summary>
		/// <value>The FileSystem for the source.</value>
		public FileSystem SourceFileSystem
		{
			get { return sourceFileSystem; }
		}

		/// <summary>
		/// Gets the destinationFileSystem specified in the FileSystem corresponding method call.
		/// </summary>
		/// <value>The FileSystem for the destination.</value>
		public FileSystem DestinationFileSystem
		{
			get { return destinationFileSystem; }
		}

		/// <summary>
		/// Gets or sets the path of the destination file on the <b>destinationFileSystem</b>.
		/// </summary>
		/// <value>The full path for the destination.</value>
		public string DestinationPath
		{
			get { return destinationPath; }
			set
			{
				destinationPath = value;
				// Any assignment sets the flag, even one that writes back the same path, and
				// nothing here clears it again.
				destinationPathChanged = true;
			}
		}

		/// <summary>
		/// Gets the destination file info.
		/// </summary>
		/// <value>The FileInfo for the destination.</value>
		public IFileInfo DestinationFileInfo
		{
			get { return destinationFileInfo; }
		}

		/// <summary>
		/// Gets or sets the path of the source file on the <b>sourceFileSystem</b>.
		/// </summary>
		/// <value>The full path for the source.</value>
		public string SourcePath
		{
			get { return sourcePath; }
			set
			{
				sourcePath = value;
				// Any assignment sets the flag, even one that writes back the same path, and
				// nothing here clears it again.
				sourcePathChanged = true;
			}
		}

		/// <summary>
		/// Gets the source FileInfo.
		/// </summary>
		/// <value>The FileInfo for the source.</value>
		public IFileInfo SourceFileInfo
		{
			get { return sourceFileInfo; }
		}

		/// <summary>
		/// Gets a value indicating whether the source path was changed.
		/// </summary>
		/// <value><b>true</b> if the source path was changed; otherwise, <b>false</b>.</value>
		public bool SourcePathChanged
		{
			get { return sourcePathChanged; }
		}

		/// <summary>
		/// Gets a value indicating whether the destination path was changed.
		/// </summary>
		/// <value>
		/// <b>true</b> if the destination path was changed; otherwise, <b>false</b>.
		/// </value>
		public bool DestinationPathChanged
		{
			get { return destinationPathChanged; }
		}

		/// <summary>
		/// Gets the source offset of the input stream.
		/// </summary>
		/// <value>The source offset.</value>
		public long SourceOffset
		{
			get { return sourceOffset; }
		}

		/// <summary>
		/// Gets the destination offset.
		/// </summary>
		/// <value>The destination offset.</value>			
		public long DestinationOffset
		{
			get { return destinationOffset; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the 
		/// file/directory transfer will be skipped.
		/// </summary>
		/// <value><b>true</b> if the transfer will be skipped; otherwise, <b>false</b>.</value>
		public bool Skip
		{
			get { return _doSkip; }
			set { _doSkip = value; }
		}

		/// <summary>
		/// Gets the stream used to read from the source file.
		/// </summary>
		/// <value>Gets the Stream for the source.</value>
		public Stream SourceStream
		{
			get { return sourceStream; }
		}

		/// <summary>
		/// Gets the length of the current file.
		/// </summary>
		public long Length
		{
			get { return length; }
		}

		/// <summary>
		/// Gets the stream used to write the file.
		/// </summary>
		/// <value>The stream used to write the file.</value>
		public Stream OutputStream
		{
			get { return outputStream; }
		}

		/// <summary>
		/// Gets the total size of the entire transfer operation
		/// (computed only when <see cref="FileSystem.BuildDirectoryTree"/>
		/// is called).
		/// </summary>
		public long TotalSize
		{
			get { return totalSize; }
		}

		/// <summary>
		/// Gets the total bytes transferred during the entire operation.
		/// </summary>
		public long TotalBytesTransferred
		{
			// Adds the current file's progress to the total that was captured when this instance
			// was built.
			get { return totalBytesTransferred + bytesTransferred; }
		}

		/// <summary>
		/// Gets the total number of files included in the entire operation.
		/// </summary>
		public int TotalFiles
		{
			get { return totalFiles; }
		}

		/// <summary>
		/// Gets the number of files successfully transferred during the entire
		/// operation.
		/// </summary>
		public int FilesTransferred
		{
			get { return filesTransferred; }
		}

		/// <summary>
		/// Gets the number of files skipped during the entire operation.
		/// </summary>
		public int FilesSkipped
		{
			get { return filesSkipped; }
		}

		/// <summary>
		/// Gets the total bytes skipped during the entire operation.
		/// </summary>
		public long TotalBytesSkipped
		{
			get { return totalBytesSkipped; }
		}

		/// <summary>
		/// Gets the total transfer progress in percents
		/// (computed only when <see cref="FileSystem.BuildDirectoryTree"/>
		/// is called).
		/// </summary>
		/// <value>The total percentage transferred.</value>
		public float TotalPercentage
		{
			get
			{
				// Skipped bytes count as progress, and the result is capped at 100. Example:
				// totalSize 1000 with 600 done, 200 in the current file and 300 skipped gives 110,
				// reported as 100. Zero when totalSize is not positive.
				if (totalSize > 0)
				{
					// Just to make things work despite the fact that
					// when the transfer operation is the result of a SyncDirectories operation,
					// the totalSize is smaller than totalBytesTransferred.
					var percent = (totalBytesTransferred +
								   bytesTransferred + totalBytesSkipped) * 100f / totalSize;
					return (percent <= 100f ? percent : 100f); 
				}
				return 0f;
			}
		}

		/// <summary>
		/// Gets the file transfer progress in percents.
		/// </summary>
		/// <value>The percentage transferred for the current file.</value>
		public float Percentage
		{
			get
			{
				if (length > 0)
				{
					// Example: 250 of 1000 bytes gives 25. Results above 100 are capped, and a
					// non-positive length gives 0.
					float percent = bytesTransferred * 100f / length;
					return (percent <= 100f ? percent : 100f);
				}
				return 0f;
			}
		}
	}
}
