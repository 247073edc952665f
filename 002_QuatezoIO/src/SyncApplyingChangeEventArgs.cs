/*
 * Holds event data for a sync change before it is applied: the change type, the new and current
 * file info, and a SkipChange flag that handlers can set.
 */
using System;

namespace Quatezo.IO
{
    /// <summary>
    /// The event that is raised before an synchronized operation is applied.
    /// </summary>
    /// <seealso cref="FileSystem.Sync" />
    [Serializable]
    public class SyncApplyingChangeEventArgs : EventArgs
    {
        private readonly SyncChangeType _changeType;
        private readonly IFileInfo _newFile;
        private readonly IFileInfo _currentFile;
        /// <summary>
        /// Defaults to false until a handler sets it; this class only stores the flag, and its
        /// setter accepts any value.
        /// </summary>
        private bool _skipChange;

        /// <summary>
        /// Internal, so only code in this assembly creates these arguments; values are stored
        /// unchecked.
        /// </summary>
        internal SyncApplyingChangeEventArgs(SyncChangeType changeType, IFileInfo newFile, IFileInfo currentFile)
        {
            _changeType = changeType;
            _newFile = newFile;
            _currentFile = currentFile;
        }

        #region Public members

        public SyncChangeType ChangeType
        {
            get { return _changeType; }
        }

        public IFileInfo NewFile
        {
            get { return _newFile; }
        }

        public IFileInfo CurrentFile
        {
            get { return _currentFile; }
        }

        public bool SkipChange
        {
            get { return _skipChange; }
            set { _skipChange = value; }
        }

        #endregion
    }
}
