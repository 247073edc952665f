using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Handles the CommandResponse event of a remote file system.
	/// </summary>
	public delegate void CommandResponseEventHandler(object sender, CommandResponseEventArgs e);

	/// <summary>
	/// A command sent to the server or a response received from it; the other value is null.
	/// </summary>
	public class CommandResponseEventArgs : EventArgs
	{
		private readonly string command;
		private readonly string response;

		/// <summary>
		/// Initializes a new instance with a sent command or a received response.
		/// </summary>
		public CommandResponseEventArgs(string command, string response)
		{
			this.command = command;
			this.response = response;
		}

		/// <summary>Gets the command sent, or null for a response.</summary>
		public string Command
		{
			get { return command; }
		}

		/// <summary>Gets the response received, or null for a command.</summary>
		public string Response
		{
			get { return response; }
		}
	}
}
