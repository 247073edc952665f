using System;

namespace Quatezo.IO
{
    /// <summary>
    /// The event that is raised if a transfer operation cannot be performed because the source file
    /// already exists in the destination file system, because the source file does not exist or because the
    /// path of the file could not be determined, because the source file is not locked for moving.
    /// </summary>
    [Serializable]
    public class TransferConfirmEventArgs : EventArgs
    {
        /// <summary>
        /// Not readonly, because a handler replaces the suggested action through NextAction.
        /// </summary>
        private TransferConfirmNextActions _nextAction;
        private readonly Exception _exception;
        private readonly TransferConfirmReason _confirmReason;
        private readonly TransferConfirmNextActions _possibleNextActions;
        /// <summary>
        /// Not readonly and not set by the constructor. It stays null until a handler assigns a
        /// name that passes validation.
        /// </summary>
        private string _newName;
        private readonly string _message;
        private readonly FileSystem _sourceFileSystem;
        private readonly IFileInfo _sourceFileInfo;
        private readonly FileSystem _destinationFileSystem;
        private readonly IFileInfo _destinationFileInfo;

        internal TransferConfirmEventArgs(string message, FileSystem sourceFileSystem, IFileInfo sourceFileInfo,
            FileSystem destinationFileSystem, IFileInfo destinationFileInfo, TransferConfirmNextActions nextAction,
            TransferConfirmNextActions possibleNextActions,
            Exception exception, TransferConfirmReason confirmReason)
        {
            _message = message;
            _exception = exception;
            // Stored without a CanPerform check, so the suggested action need not appear in
            // possibleNextActions. Only later assignments are checked.
            _nextAction = nextAction;
            _possibleNextActions = possibleNextActions;
            _sourceFileSystem = sourceFileSystem;
            _sourceFileInfo = sourceFileInfo;
            _destinationFileSystem = destinationFileSystem;
            _destinationFileInfo = destinationFileInfo;
            _confirmReason = confirmReason;
        }

        #region Public members


        #region Methods

        /// <summary>
        /// Returns whether a specific action can be selected in the current state or not.
        /// </summary>
        /// <param name="action">The action to check.</param>
        /// <returns><see langword="true" /> if the action can be selected; otherwise, <see langword="false" />.</returns>
        /// <seealso cref="PossibleNextActions" />
        public bool CanPerform(TransferConfirmNextActions action)
        {
            // Flags test. It is true when any bit of action overlaps the allowed set, so a
            // combined value passes if one of its flags is allowed. Zero always gives false.
            return ((action & _possibleNextActions) != 0);
        }

        #endregion

        /// <summary>
        /// The exception (if any) or <see langword="null" /> if no exception has been thrown.
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
        }

        /// <summary>
        /// Gets or sets a new name to use for the file/directory.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The <see cref="NewName" /> should not contain any directory separators.
        /// </para>
        /// </remarks>
        public string NewName
        {
            // Returns null when no handler has set a name.
            get { return _newName; }
            set
            {
                // Null is checked first so that the Length and IndexOfAny calls below never see
                // null.
                if (value == null)
                    throw new ArgumentNullException("value", "Path cannot be null.");

                if (value.Length == 0)
                    throw new ArgumentException("Path cannot be empty.", "value");

                // Validation uses the destination file system's invalid characters, not the
                // source's. It needs a non-null destination file system, which the constructor
                // does not check.
                if (value.IndexOfAny(_destinationFileSystem.InvalidPathChars) >= 0)
                    throw new ArgumentException(
                        $"NewName '{value}' contains one or more invalid characters. File name cannot be change to the specified name.",
                        "value");

                // A separator would make the value a path rather than a single name, so only a
                // plain name is accepted.
                if (value.IndexOfAny(_destinationFileSystem.DirectorySeparators) >= 0)
                    throw new ArgumentException(
                        $"NewName '{value}' contains one or more directory separators which are not allowed.",
                        "value");
                // Assigned only after every check passes, so a rejected value leaves the previous
                // name in place.
                _newName = value;
            }
        }

        /// <summary>
        /// Gets the values of <see cref="TransferConfirmNextActions" /> indicating what operations that are available
        /// in the current state.
        /// This value is read-only. Use <see cref="CanPerform" /> method or test which operation is possible.
        /// </summary>
        /// <seealso cref="PossibleNextActions" />
        public TransferConfirmNextActions PossibleNextActions
        {
            // Fixed at construction. Handlers cannot widen the set of allowed actions.
            get { return _possibleNextActions; }
        }

        /// <summary>
        /// Gets or sets the next action.
        /// </summary>
        /// <remarks>
        /// On input, this indicates the suggested next action. If no better information is available, the value is
        /// always <see cref="TransferConfirmNextActions.Skip" /> if KeepSourceFile option is set to true
        /// or <see cref="TransferConfirmNextActions.Cancel" /> if KeepSourceFile option is set to false.
        /// On output, the next action to perform. The value can only be one of the <see cref="TransferConfirmNextActions" />,
        /// depending on what is possible in the current state. Use <see cref="PossibleNextActions" /> or
        /// <see cref="CanPerform" /> to determine which operations that are available in the current state.
        /// </remarks>
        /// <seealso cref="PossibleNextActions" />
        public TransferConfirmNextActions NextAction
        {
            get { return _nextAction; }
            set
            {
                // Rejects any value with no flag in PossibleNextActions. Assigning zero always
                // throws, and the current action is kept.
                if (!CanPerform(value))
                    throw new ArgumentException(
                        $"The specified action ({value}) cannot be selected in the current state. Use Actions property or CanPerform method to determine whether an action is possible.",
                        "value");

                _nextAction = value;
            }
        }

        /// <summary>
        /// The message describing why the file cannot be transferred. This property is read-only.
        /// </summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Gets the reason for the confirm callback.
        /// </summary>
        public TransferConfirmReason ConfirmReason
        {
            get { return _confirmReason; }
        }

        /// <summary>
        /// The file system of the source file.
        /// </summary>
        /// <seealso cref="FileSystem" />
        /// <seealso cref="DestinationFileSystem" />
        public FileSystem SourceFileSystem
        {
            get { return _sourceFileSystem; }
        }

        /// <summary>
        /// The file info of the source file. This property is read-only.
        /// </summary>
        /// <seealso cref="IFileInfo" />
        /// <seealso cref="DestinationFileInfo" />
        public IFileInfo SourceFileInfo
        {
            get { return _sourceFileInfo; }
        }

        /// <summary>
        /// The file system of the destination file.
        /// </summary>
        /// <seealso cref="FileSystem" />
        /// <seealso cref="SourceFileSystem" />
        public FileSystem DestinationFileSystem
        {
            get { return _destinationFileSystem; }
        }

        /// <summary>
        /// The file info of the destination file. This property is read-only.
        /// </summary>
        /// <seealso cref="IFileInfo" />
        /// <seealso cref="SourceFileInfo" />
        public IFileInfo DestinationFileInfo
        {
            get { return _destinationFileInfo; }
        }
        #endregion
    }
}
