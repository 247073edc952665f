using System;
using System.Net;

namespace Quatezo.Net
{
	/// <summary>
	/// Implements <see cref="IWebRequestCreate"/> interface for <see cref="FtpWebRequest"/> instances.
	/// </summary>
	public class FtpWebRequestCreator : IWebRequestCreate
	{
		#region FtpWebRequestCreator ------------------------------------------------------------

		/// <summary>
		/// Creates FtpWebRequestCreator object.
		/// </summary>
		public FtpWebRequestCreator()
		{
		}

		#endregion

		#region IWebRequestCreate ---------------------------------------------------------------

		/// <summary>
		/// Creates FtpWebRequest instance.
		/// </summary>
		public WebRequest Create(Uri uri)
		{
			// Each call returns a new request. A null uri throws ArgumentNullException.
			return new FtpWebRequest(uri);
		}

		#endregion
	}
}
