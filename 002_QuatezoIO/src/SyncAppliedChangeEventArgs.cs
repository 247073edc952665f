/*
 * Holds read-only event data for a sync change after it has been applied: the change type plus the
 * new and old file info, each set once by the constructor.
 */
using System;

namespace Quatezo.IO
{
    /// <summary>
    /// The event that is raised after an synchronized operation is applied.
    /// </summary>
    /// <seealso cref="FileSystem.Sync" />
    [Serializable]
    public class SyncAppliedChangeEventArgs : EventArgs
    {
        private readonly SyncChangeType _changeType;
        private readonly IFileInfo _newFile;
        private readonly IFileInfo _oldFile;

        /// <summary>
        /// Internal, so only code in this assembly creates these arguments; values are stored as
        /// given, with no null checks.
        /// </summary>
        internal SyncAppliedChangeEventArgs(SyncChangeType changeType, IFileInfo newFile, IFileInfo oldFile)
        {
            _changeType = changeType;
            _newFile = newFile;
            _oldFile = oldFile;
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

        public IFileInfo OldFile
        {
            get { return _oldFile; }
        }

        #endregion
    }
}
