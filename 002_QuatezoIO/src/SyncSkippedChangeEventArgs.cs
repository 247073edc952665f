/*
 * Event data describing a sync change that was skipped, holding the change type together with the
 * incoming file and the current file it would have affected, all fixed when the object is
 * constructed.
 */
using System;

namespace Quatezo.IO
{
    [Serializable]
    public class SyncSkippedChangeEventArgs : EventArgs
    {
        readonly SyncChangeType _changeType;
        readonly IFileInfo _newFile;
        readonly IFileInfo _currentFile;

        /// <summary>
        /// Only code in this assembly can create these arguments, and the values are stored as
        /// given without null checks.
        /// </summary>
        internal SyncSkippedChangeEventArgs(SyncChangeType changeType, IFileInfo newFile, IFileInfo currentFile)
        {
            _changeType = changeType;
            _newFile = newFile;
            _currentFile = currentFile;
        }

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
    }
}
