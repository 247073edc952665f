namespace Quatezo.IO
{
	/// <summary>
	/// Specifies transfer options to be used with
	/// <see cref="Quatezo.IO.FileSystem.RunLoopAsync(string, TransferOptions)"/>
	/// method.
	/// </summary>
	public class TransferOptions
	{
	    /// <summary>
	    /// No constructor here sets these internal flags, so they all start false.
	    /// </summary>
	    internal bool orderByDate;
	    internal bool orderedByDate;
	    internal bool orderedFirstByName;

	    // Set by TransferFiles: a move within one file system (renames instead of copies), a
	    // whole-tree rename, and a transfer run by Synchronize (raises the Sync events).
	    internal bool UseSameFileSystemDirectoryStructureOptimization;
	    internal bool UseSameFileSystemDirectoryStructure;
	    internal bool UseTwoFileSystemsDirectoryStructure;

		/// <summary>
		/// Indicates whether a directory tree should be created for the entire transfer
		/// operation before effectively transferring the files.
		/// </summary>
		public bool BuildDirectoryTreeBeforeTransfer;

		/// <summary>
		/// Indicates whether to transfer directories recursively.
		/// </summary>
		public bool Recursive;

		/// <summary>
		/// Indicates whether to transfer empty directories
		/// (directories that contain no files or subdirectories).
		/// </summary>
		public bool CreateEmptyDirectories;

		/// <summary>
		/// Delete empty directories after transfer and not create empty directories during transfer.
		/// </summary>
		public bool DeleteEmptyDirectories = true;

		/// <summary>
		/// Specifies the action to be performed when symlink is detected.
		/// </summary>
		public SymlinksResolveAction SymlinksResolveAction;

		/// <summary>
		/// Determines the action to be performed when a file from the transfer already 
		/// exists in destination.
		/// </summary>
		public FileExistsResolveAction FileExistsResolveAction;

		/// <summary>
		/// Determines the condition to be used to select which files and/or directories
		/// will be transferred.
		/// </summary>
		public SearchCondition SearchCondition;

		/// <summary>
		/// Determines the way we compare files when deciding
		/// whether to transfer or not(when they already exist in the
		/// target directory).
		/// </summary>
		public FileComparer Comparer;

        /// <summary>
        /// Creates a new instance of the <see cref="TransferOptions"/> class,
        /// using the specified transfer options.
        /// </summary>
        /// <param name="buildTree">Indicates whether a tree should be built before the
        /// transfer operation.</param>
        /// <param name="recursive">Indicates whether to work recursively on subdirectories.
        /// </param>
        /// <param name="createEmptyDirectory">Indicates whether to create empty directories.</param>
        /// <param name="searchCondition">Determines the condition to be used to select 
        /// which files and directories to transfer.</param>
        /// <param name="fileExistsResolveAction">Determines the action to be performed 
        /// when a file already exists.</param>
        /// <param name="symlinksResolveAction">Determines the action to be performed
        /// when a symlink is detected.</param>
        /// <param name="comparer">Determines how to compare files when a file 
        /// in the transfer already exists in destination.</param>
        /// <param name="setFileDateTime">
        /// Determines whether the LastWriteTime attribute of the source file should be set
        /// in the destination file.</param>
        /// <remarks>
        /// Path conditions specified in the <b>searchCondition</b> will be combined
        /// with the masks in the sourcePath.
        /// </remarks>
        public TransferOptions(bool buildTree, bool recursive,
                               bool createEmptyDirectory, SearchCondition searchCondition,
                               FileExistsResolveAction fileExistsResolveAction,
                               SymlinksResolveAction symlinksResolveAction,
                               FileComparer comparer, bool setFileDateTime)
        {
            // Every other constructor chains to this one. DeleteEmptyDirectories is not set here,
            // so it keeps its initializer value true even when createEmptyDirectory is true.
            BuildDirectoryTreeBeforeTransfer = buildTree;
            Recursive = recursive;
            CreateEmptyDirectories = createEmptyDirectory;
            SearchCondition = searchCondition;
            FileExistsResolveAction = fileExistsResolveAction;
            SymlinksResolveAction = symlinksResolveAction;
            Comparer = comparer;
            SetFileDateTime = setFileDateTime;
        }

		/// <summary>
		/// Same as the full constructor, with no comparer (null).
		/// </summary>
		public TransferOptions(bool buildTree, bool recursive,
			bool createEmptyDirectory, SearchCondition searchCondition,
			FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction,
			bool setFileDateTime) :
			this(buildTree, recursive, createEmptyDirectory,
			searchCondition, fileExistsResolveAction, symlinksResolveAction, null, setFileDateTime)
		{}

		/// <summary>
		/// The pattern is wrapped in a NameSearchCondition. A null pattern gives a condition that
		/// matches every name. An empty or whitespace-only pattern, or one containing the directory
		/// separator, throws ArgumentException.
		/// </summary>
		public TransferOptions(bool buildTree, bool recursive,
			bool createEmptyDirectory, string searchPattern,
			FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction, 
			FileComparer comparer, bool setFileDateTime):
			this(buildTree, recursive, createEmptyDirectory, 
			new NameSearchCondition(searchPattern), fileExistsResolveAction, symlinksResolveAction, comparer, setFileDateTime)
		{}

		/// <summary>
		/// As above, with no comparer (null).
		/// </summary>
		public TransferOptions(bool buildTree, bool recursive,
			bool createEmptyDirectory, string searchPattern,
			FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction,
			bool setFileDateTime) :
			this(buildTree, recursive, createEmptyDirectory,
			new NameSearchCondition(searchPattern), fileExistsResolveAction, symlinksResolveAction, null, setFileDateTime)
		{}

		/// <summary>
		/// Defaults: build the tree first, recurse, create empty directories, skip symlinks, no
		/// comparer.
		/// </summary>
		public TransferOptions(SearchCondition searchCondition,
			FileExistsResolveAction fileExistsResolveAction,
			bool setFileDateTime) : 
			this(true, true, true, searchCondition, fileExistsResolveAction, SymlinksResolveAction.Skip,
			null, setFileDateTime)
		{
		}

		/// <summary>
		/// Same defaults as above. The pattern is wrapped in a NameSearchCondition and follows its
		/// validation rules.
		/// </summary>
		public TransferOptions(string searchPattern, FileExistsResolveAction fileExistsResolveAction, bool setFileDateTime) : 
			this(true, true, true, new NameSearchCondition(searchPattern),
			fileExistsResolveAction, SymlinksResolveAction.Skip, null, setFileDateTime)
		{
		}

		/// <summary>
		/// No search condition (null), overwrite every existing file, skip symlinks, leave
		/// destination dates unchanged. The fields that are not constructor parameters keep their
		/// declared defaults.
		/// </summary>
		public TransferOptions() : this(true, true, true, (SearchCondition)null, 
			FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip, null, false)
		{}

		/// <summary>
		/// Same defaults as the parameterless constructor, with the files filtered by a search pattern.
		/// </summary>
		public TransferOptions(string searchPattern) : this(true, true, true, new NameSearchCondition(searchPattern),
			FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip, null, false)
		{}

		/// <summary>
		/// Same defaults as the parameterless constructor, with the tree building and the recursion given.
		/// </summary>
		public TransferOptions(bool buildTree, bool recursive) : this(buildTree, recursive, true, (SearchCondition)null,
			FileExistsResolveAction.OverwriteAll, SymlinksResolveAction.Skip, null, false)
		{}

		/// <summary>
		/// No custom comparer, leave destination dates unchanged.
		/// </summary>
		public TransferOptions(bool buildTree, bool recursive,
			bool createEmptyDirectory, SearchCondition searchCondition,
			FileExistsResolveAction fileExistsResolveAction, SymlinksResolveAction symlinksResolveAction) :
			this(buildTree, recursive, createEmptyDirectory,
			searchCondition, fileExistsResolveAction, symlinksResolveAction, null, false)
		{}

		/// <summary>
		/// Determines whether the LastWriteTime attribute of the source file should be set
		/// in the destination file.
		/// </summary>
		public bool SetFileDateTime;

		/// <summary>
		/// Used for error messages if SetFileDateTime is true.
		/// </summary>
		public bool FailedOnSetFileDateTimeError;

		/// <summary>
		/// CONSIDERED FOR FUTURE VERSIONS.
		/// </summary>
		public object[] SrcConnectionParameters;

		/// <summary>
		/// CONSIDERED FOR FUTURE VERSIONS.
		/// </summary>
		public object[] SrcAuthenticationParameters;

		/// <summary>
		/// CONSIDERED FOR FUTURE VERSIONS.
		/// </summary>
		public object[] DestConnectionParameters;

		/// <summary>
		/// CONSIDERED FOR FUTURE VERSIONS.
		/// </summary>
		public object[] DestAuthenticationParameters;

		/// <summary>
		/// CONSIDERED FOR FUTURE VERSIONS.
		/// </summary>
		public bool MoveFiles;

	    /// <summary>
        /// In order to optimize execution speed upon reception of notifications 
        /// from <see cref="FileSystem.NotifyFilter"/> it is suggested that 
        /// it should be set to <b>false</b> 
        /// if the <see cref="FileSystem.NotifyFilter"/> is an instance of 
        /// <see cref="NameSearchCondition"/> that contains only exact names 
        /// (not masks or regular expression).
        /// See <see cref="NameSearchCondition.FileMasks"/>.
        /// </summary>
        public bool SearchConditionCombinedWithMasksInSourcePath;
	}
}
