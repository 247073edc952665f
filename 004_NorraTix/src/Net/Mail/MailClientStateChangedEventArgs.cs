namespace NorraTix.Net.Mail
{
	/// <summary>Specifies the values for <see cref="MailClient.StateChanged"/> event.</summary>
	[System.Serializable]
	public class MailClientStateChangedEventArgs : System.EventArgs
	{
		/// <summary>Original mail client state.</summary>
		private readonly MailClientState _oldState;

		/// <summary>New mail client state.</summary>
		private readonly MailClientState _state;


		/// <summary>Initializes a new instance of the <see cref="MailClientStateChangedEventArgs"/> class with the specified values.</summary>
		/// <param name="oldState">Original client mail state.</param>
		/// <param name="newState">New client mail state.</param>
		public MailClientStateChangedEventArgs(MailClientState oldState, MailClientState newState)
		{
			// Both states are stored as given. Nothing requires them to differ.
			_oldState = oldState;
			_state = newState;
		}


		/// <summary>Gets the new mail client state.</summary>
		public MailClientState State
		{
			get { return _state; }
		}


		/// <summary>Gets the original mail client state.</summary>
		public MailClientState OldState
		{
			get { return _oldState; }
		}
	}
}
