using System;
using System.IO;
using System.Text;
using System.Collections;

using Quatezo.IO;

namespace Quatezo.Net
{
	#region internal class FtpInternalDataOutputStream ------------------------------------

	/// <summary>
	/// This is an internal class, which is used for processing data send by FTP Server
	/// during the listing commands: <see cref="FtpListingCommand.List"/>, <see cref="FtpListingCommand.Mlsd"/> or <see cref="FtpListingCommand.Nlst"/>.
	/// </summary>
	/// <remarks>
	/// This class splits the received data into lines and passes every line to the <see cref="WriteEntry(string)"/> method,
	/// just filling a target collection exactly with what FTP server has returned.
	/// 
	/// A derived class parses every line into a <see cref="FtpFileInfo"/> instance
	/// in the <see cref="WriteEntry(string)"/> method and then fills another collection.
	/// </remarks>
	internal class FtpInternalDataOutputStream : MemoryStream
	{
		public FtpInternalDataOutputStream(Ftp ftp, SearchCondition searchCondition, bool onlyFiles, string directoryPath, FtpListingEventHandler onListing, FtpListingCommand command, ArrayList entries) : base()
		{
			this.ftp = ftp;

			this.searchCondition = searchCondition;

			this.onlyFiles = onlyFiles;
				
			this.directoryPath = directoryPath;

			// With no connection, as for the in-memory collection writer, lines are decoded with
			// the default encoding that a new Ftp object starts with.
			if(this.ftp != null)
				encoding = ftp.GetEncoding();
			else
				encoding = Encoding.Default;

			this.onListing += onListing;

			this.command = command;

			this.entries = entries;
		}

		/// <summary>
		/// Flushes the trailing line, which may have no line break. After cancellation that text is
		/// dropped.
		/// </summary>
		public override void	Close()
		{
			if(!cancelled)
			{
				//write from begin !
				WriteEntry(this.GetBuffer(), 0, (int)base.Length);

				base.Close();
			}
		}
	
		#region private functions ----------------------------------------------------------

		/// <summary>
		/// Searches buffer for EOL character.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">Count.</param>
		/// <returns>Index of EOL character. Method returns -1, if EOL not found.</returns>
		private static int GetIndexOfEol(byte[] buffer, int offset, int count)
		{
			// Only LF ends a line. A preceding CR is trimmed later, so both CRLF and LF listings
			// split correctly.
			for(int i = 0; i < count; i++)
			{
				int index = offset + i;

				if(buffer[index] == 0x0A)	// match \n
					return index;
			}

			return -1;
		}
			
		#endregion

		#region Methods ------------------------------------------------------------------

		/// <summary>
		/// Filters the valid listings and raises the <see cref="FtpListingEventHandler"/>.
		/// </summary>
		/// <param name="entryLine">Entry line.</param>
		/// <param name="ftpFileInfo">Parsed file info.</param>
		/// <returns>True, if result is valid.</returns>
		protected bool OutputStream(ref string entryLine, ref FtpFileInfo ftpFileInfo)
		{
			// An entry that fails the search condition is still kept when it is a directory and
			// only files were asked for. Directories are then not filtered by the condition.
			if(ftpFileInfo != null && searchCondition != null && !ftpFileInfo.Matches(searchCondition))
				if(!ftpFileInfo.IsDirectory || !onlyFiles)
					return false;	//Don't process the entry with wrong search condition.

			if(cancelled)
				return false;	//Don't process after cancellation.

			if(this.onListing != null)
			{
				FtpListingEventArgs ftpListingEventArgs = new FtpListingEventArgs(command, entryLine, ftpFileInfo);

				this.onListing(ftp, ftpListingEventArgs);
				
				// Once a handler sets Cancel, all later lines are ignored, including the buffered
				// tail at Close.
				cancelled = ftpListingEventArgs.Cancel;

				// Skip keeps the count of processed entries but nulls both values so nothing is
				// added.
				if(ftpListingEventArgs.Skip)
				{
					entryLine = null;
					
					ftpFileInfo = null;
				}
			}

			return true;
		}

		public virtual void WriteEntry(string entry)
		{
			// Empty lines, such as blank lines in the listing, are ignored.
			if(entry.Length == 0)
				return;
	
			FtpFileInfo ftpFileInfo = null;

			if(OutputStream(ref entry, ref ftpFileInfo) && entry != null)
				entries.Add(entry);
		}

		/// <summary>
		/// Reads the latest entry from the input buffer.
		/// </summary>
		private void WriteEntry(byte[] buffer, int offset, int count)
		{
			if(cancelled)
				return;	// Don't process after cancellation.

			bool stop = false;

			// Strips trailing CR/LF bytes. For example, "a.txt\r" decodes as "a.txt".
			while(count > 0 && !stop)
				if((buffer[offset + count - 1] == 10) || (buffer[offset + count - 1] == 13))
					count--;
				else
					stop = true;

			string entry = encoding.GetString(buffer, offset, count);

			WriteEntry(entry);
		}

		#endregion

		public override void Write(byte[] buffer, int offset, int count)
		{
			if(cancelled)
				return;	// Don't process after cancellation.

			// Bytes left from the previous Write are the start of a line. They are completed with
			// this chunk's bytes up to the first LF, and the buffer is then reset.
			if(base.Length > 0)
			{
				int index = GetIndexOfEol(buffer, offset, count);

				if(index < 0)
				{
					// EOL not fount.
					base.Write(buffer, offset, count);
					return;
				}

				int res = index - offset;

				base.Write(buffer, offset, res);

				// Skips the LF itself. For example, with offset 0 and the LF at index 4, res is 4,
				// count drops by 5 and offset becomes 5.
				count -= res + 1;
				offset = index + 1;

				WriteEntry(this.GetBuffer(), 0, (int)base.Length);
				base.SetLength(0);
			}

			// Complete lines are decoded straight from the caller's buffer. Only the unfinished
			// tail is copied into this stream for the next Write or Close.
			while(true)
			{
				int index = GetIndexOfEol(buffer, offset, count);

				if(index < 0)
				{
					// EOL not fount.
					base.Write(buffer, offset, count);
					return;
				}

				int res = index - offset;

				WriteEntry(buffer, offset, res);

				count -= res + 1;
				offset = index + 1;
			}
		}

		/// <summary>
		/// Gets flag whether process is cancelled by user event.
		/// </summary>
		public bool Cancelled
		{
			get {return cancelled;}
		}

		private bool cancelled;
	
		private readonly Encoding encoding;
		internal readonly Ftp ftp;
		private readonly FtpListingEventHandler onListing;
		private readonly ArrayList entries;
		private readonly FtpListingCommand command;

		private readonly SearchCondition searchCondition;
		private readonly bool onlyFiles;
		protected readonly string directoryPath;
	}

	#endregion

	/// <summary>
	/// Output class for processing the raw data of listings returned by the FTP-server.
	/// </summary>
	internal class FtpFileInfoCollectionWriter : FtpInternalDataOutputStream
	{
		/// <summary>
		/// For parsing in-memory listings. Base filtering and events are off, and the stored
		/// command passed to the base is always List.
		/// </summary>
		public FtpFileInfoCollectionWriter(FtpFileInfoCollection fileInfoCollection, FtpListingCommand command) : base(null, null, false, null, null, FtpListingCommand.List, null)
		{
			this.fileInfoCollection = fileInfoCollection;
			
			this.command = command;
		}

		public FtpFileInfoCollectionWriter(Ftp ftp, SearchCondition searchCondition, bool onlyFiles, string directoryPath, FtpListingEventHandler onListing, FtpListingCommand command) : base(ftp, searchCondition, onlyFiles, directoryPath, onListing, command, null)
		{
			this.fileInfoCollection = new FtpFileInfoCollection();

			this.command = command;
		}

		private void OutputStream(string entryLine, FtpFileInfo ftpFileInfo)
		{
			// Counts every parsed entry offered, including ones later filtered or skipped.
			// GetCollection stores this number as the collection UnfilteredCount.
			count++;
			
			if(OutputStream(ref entryLine, ref ftpFileInfo))
			{
				if(ftpFileInfo != null)
				{
					if(directoryPath != null)
						ftpFileInfo.FullName = FileSystemPath.Combine(directoryPath, ftpFileInfo.Name);
					else
						ftpFileInfo.FullName = ftpFileInfo.Name;

					fileInfoCollection.Add(ftpFileInfo);
				}

				this.entryLine = null;
  
				this.ftpFileInfo = null;
			}
		}

		public override void WriteEntry(string entryLine)
		{
			if(entryLine.Length == 0)
				return;

			// A previous line is held back only when its format was unclear. The current line
			// decides whether the two merge.
			if(this.entryLine != null)
			{
				// A line starting with white space may continue the previous entry.

				if(entryLine.Length > 0 && entryLine[0] == ' ') 
				{
					string line = this.entryLine + entryLine;
					
					// The joined text is tried as one entry. If it parses as VMS, the held line
					// was the first half of a wrapped VMS entry.
					FtpFileInfo mergedFileInfo = FtpFileInfo.Parse(ftp, line);
					
					if(mergedFileInfo != null && mergedFileInfo.System == FtpFileOs.Vms)
					{
						// This is VMS spesific entry, so, merge together both parts.
						OutputStream(line, mergedFileInfo);
						
						this.ftpFileInfo = null;
						
						this.entryLine = null;
						
						return;
					}
				}

				// No merge happened, so the held entry is emitted alone before the current line is
				// handled.
				OutputStream(this.entryLine, this.ftpFileInfo);

				this.ftpFileInfo = null;
				this.entryLine = null;
			}

			// Lines that do not parse yield null and are dropped without being counted.
			FtpFileInfo ftpFileInfo = FtpFileInfo.Parse(ftp, entryLine, command);

			if(ftpFileInfo != null)
			{
				// A List line with a ';' from an unknown server may be a VMS entry that continues
				// on the next line, so it is held instead of emitted.
				if(command == FtpListingCommand.List && ftpFileInfo.System == FtpFileOs.Unknown && entryLine.IndexOf(';') > 0)
				{
					/*
					 * In the case, when we cannot understand from what FTP-Server the following listing is generated 
					 * and we also cannot understand whether it is a directory or a file,
					 * we try to keep in mind the entry line and its FtpFileInfo instance.
					 * 
					 * The further entries will help us to determine the server and the type of listing entry.
					 * Look at this code beginning.
					 */
					this.entryLine = entryLine;
					this.ftpFileInfo = ftpFileInfo;

					return;
				}

				OutputStream(entryLine, ftpFileInfo);

				this.entryLine = null;
				this.ftpFileInfo = null;
			}
		}

		/// <summary>
		/// Gets collection of file info.
		/// </summary>
		public FtpFileInfoCollection GetCollection()
		{
			// A line held back for the next one has no next line left, so it is emitted alone.
			if(this.entryLine != null)
				OutputStream(this.entryLine, this.ftpFileInfo);

			// UnfilteredCount reflects every entry passed to OutputStream, which may exceed the number of
			// items added.
			fileInfoCollection.UnfilteredCount = count;

			return fileInfoCollection;
		}

		private FtpFileInfo ftpFileInfo;

		private string entryLine;

		private readonly FtpFileInfoCollection fileInfoCollection;

		private readonly FtpListingCommand command;

		private int count;
	}
}
