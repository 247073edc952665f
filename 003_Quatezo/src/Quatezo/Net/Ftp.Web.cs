namespace Quatezo.Net
{
	public partial class Ftp
	{
		/// <summary>
		/// Connects with the behaviour switches of an <see cref="FtpWebRequest"/>.
		/// </summary>
		internal void Connect(string serverName, int serverPort, FtpOptions options, SecurityMode security)
		{
			config = options;
			Connect(serverName, serverPort, security);
		}
	}
}
