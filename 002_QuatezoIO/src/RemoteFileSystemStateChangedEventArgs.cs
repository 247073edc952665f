using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Information associated with the 
	/// <see cref="FileSystem.RemoteFileSystemStateChanged"/> event.
	/// </summary>
    [Serializable]
	public class RemoteFileSystemStateChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the value of the property State.
		/// </summary>
		readonly RemoteFileSystemState _state;

		/// <summary>
		/// Holds the value of the property OldState.
		/// </summary>
		readonly RemoteFileSystemState _oldstate;

		/// <summary>
		/// Both states are stored as given; nothing here requires them to differ. Only this
		/// assembly can create instances.
		/// </summary>
		internal RemoteFileSystemStateChangedEventArgs(RemoteFileSystemState oldState,
			RemoteFileSystemState state)
		{
			_oldstate = oldState;
			_state = state;
		}

		/// <summary>
		/// Gets the new state of the FileSystem that is connecting,
		/// disconnecting, uploading or downloading.
		/// </summary>
		public RemoteFileSystemState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Gets the previous state of the FileSystem.
		/// </summary>
		public RemoteFileSystemState OldState
		{
			get { return _oldstate; }
		}
	}
}
