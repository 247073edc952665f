namespace Quatezo.IO
{
	/// <summary>
	/// A file system reached through a connection (FTP, SFTP). Transfers use it to connect and
	/// log in copies of the file system on worker threads.
	/// </summary>
	public interface IRemoteFileSystem : IFileSystem
	{
		/// <summary>Gets a value indicating whether the file system is connected.</summary>
		bool IsConnected { get; }

		/// <summary>Connects with the given parameters.</summary>
		void Connect(object[] parameters);

		/// <summary>Returns the parameters of the last connection.</summary>
		object[] GetConnectionParameters();

		/// <summary>Logs in with the given parameters.</summary>
		void Authenticate(object[] parameters);

		/// <summary>Returns the parameters of the last login.</summary>
		object[] GetAuthenticationParameters();

		/// <summary>Closes the connection.</summary>
		void Disconnect();
	}
}
