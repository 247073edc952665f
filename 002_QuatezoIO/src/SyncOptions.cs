using System.Collections;

namespace Quatezo.IO
{
	/// <summary>
	/// Represents the options used to synchronize directories.
	/// </summary>
	/// <remarks>
	/// <p>
	/// If you don't explicitly specify a Comparer for your SyncOptions, the
	/// first time you will use such an option, the static FileNameComparer will
	/// be set as the Comparer property.  You can then get the comparer and 
	/// configure it to use your custom settings, like comparers for FullName
	/// and LastWriteTime, or WhatFilesToCheck to only use Force Decision.
	/// </p>
	/// <p>For example:</p>
	/// <code>
	///	SyncOptions so = SyncOptions.Default;
	///	// For example, so.Comparer.FileFullNameComparer =1;
	///	so.Comparer.WhatFilesToCheck = FileComparerKeys.Force | FileComparerKeys.LastWriteTime;
	/// </code>	
	/// <p>
	/// Note that you can set up other comparers for non-default SyncOptions like this:
	/// </p>
	/// <code>
	///	SyncOptions so = new SyncOptions();
	///	so.Comparer = FileComparer.GetComparer(FileComparerKeys.LastWriteTime);
	/// </code>	
	/// <p>If you already have the other comparer, you don't need GetComparer.</p>
	/// </remarks>
	public class SyncOptions
	{
		/// <summary>
		/// Holds the value of the property Comparer.
		/// </summary>
		FileComparer _fileComparer = FileSystem.FileNameComparer;

		/// <summary>
		/// Holds the value of the property SyncFileDateTime.
		/// </summary>
		bool _syncFileDateTime = true;

        /// <summary>
        /// Internal with no public setter, so outside callers always get true.
        /// </summary>
        internal bool DeleteExtraDestinationFiles = true;

		/// <summary>
		/// Holds the value of the property Recursive.
		/// </summary>
		bool _recursive = true;

		/// <summary>
		/// Holds the value of the property SearchConditions.
		/// </summary>
		SearchCondition _searchConditions = new NameSearchCondition("*.*");
		
		/// <summary>
		/// Gets or sets the comparer used to compare the source and destination files.
		/// </summary>
		/// <value>The file comparer.</value>
		public FileComparer Comparer
		{
			// Starts as FileSystem.FileNameComparer, read when the instance is created. A null
			// value is accepted without a check.
			get { return _fileComparer; }
			set { _fileComparer = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the LastWriteTime attribute of the destination 
		/// file should be set to the LastWriteTime of the source file.
		/// </summary>
		/// <value>
		/// <b>true</b> if the attribute should be set; otherwise, <b>false</b>.
		/// </value>
		public bool SyncFileDateTime
		{
			// Defaults to true.
			get { return _syncFileDateTime; }
			set { _syncFileDateTime = value; }
		}

		/// <summary>
		/// Gets or sets the value indicating whether to search in subfolders.
		/// </summary>
		/// <value>
		/// <b>true</b> if the search will be done in subfolders; otherwise, <b>false</b>.
		/// </value>
		public bool Recursive
		{
			// Defaults to true.
			get { return _recursive; }
			set { _recursive = value; }
		}

		/// <summary>
		/// Gets or sets the condition to be used to select which files and directories
		/// will be synchronized.
		/// </summary>
		/// <value>The search conditions.</value>
		public SearchCondition SearchConditions
		{
			// Defaults to NameSearchCondition("*.*"), which is case-insensitive and matches any
			// file type and any name. A null value is accepted without a check.
			get { return _searchConditions; }
			set { _searchConditions = value; }
		}
    }
}
