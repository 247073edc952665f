using System;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Provides data for the 
	/// <see cref="Pop3MailClient.MessageListProgress"/>
	/// event.
	/// </summary>
	[Serializable()]
	public class Pop3MessageListProgressEventArgs : EventArgs
	{
		private readonly int _total;
		private readonly int _downloaded;

		/// <param name="total">The total number of messages.</param>
		/// <param name="downloaded">The number of messages downloaded.</param>
		internal Pop3MessageListProgressEventArgs(int total, int downloaded)
		{
			this._total = total;
			this._downloaded = downloaded;
		}


		/// <summary>
		/// Gets the total number of messages.
		/// </summary>
		public int Total
		{
			get {return this._total;}
		}


		/// <summary>
		/// Gets the number of messages downloaded.
		/// </summary>
		public int Downloaded
		{
			get {return this._downloaded;}
		}


		/// <summary>
		/// Gets the percentage of the message list download.
		/// </summary>
		public float Percentage
		{
			get
			{
				// A total of 0 yields 0 instead of dividing by zero. Example: 3 of 8 downloaded
				// gives 37.5. Results above 100 are capped.
				if (this._total > 0)
				{
					float result = this._downloaded * 100f / this._total;
					return(result > 100) ? 100 : result;
				}
				return 0;
			}
		}
	}
}
