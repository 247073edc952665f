using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Net.Sockets;

using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// An exception that is thrown when a POP3 error occurs.
	/// </summary>
	[Serializable()]
	public class Pop3Exception : Exception
	{
		/// <summary>
		/// Returns the status of the mail client exception.
		/// </summary>
		private readonly MailClientExceptionStatus _status;

		/// <overloads>
		///     Initializes a new instance of the 
		///     
		///     <see cref="Pop3Exception" />
		/// class.
		/// </overloads>
		/// <summary>
		/// Initializes a new instance of the 
		/// 
		/// <see cref="Pop3Exception" />
		/// class with a default message.
		/// </summary>
		internal Pop3Exception()
			: this("Unclassifiable POP3 error.", null, MailClientExceptionStatus.UnknownError)
		{
		}


		/// <param name="e">A copy of another exception.</param>
		internal Pop3Exception(Pop3Exception e)
			: base(e.Message, e)
		{
			// The copy takes over the original's status and message, and wraps the original as its
			// inner exception.
			this._status = e.Status;
		}

		/// <param name="message">A message describing the condition that caused the excepion.</param>
		internal Pop3Exception(string message)
			: this(message, null, MailClientExceptionStatus.UnknownError)
		{
		}

		/// <param name="innerException">The inner exception.</param>
		/// <param name="status">The status of the exception.</param>
		internal Pop3Exception(SocketException innerException, MailClientExceptionStatus status)
			: this(ProxySocketException.GetSocketExceptionMessage(innerException), innerException, status)
		{
		}

		/// <summary>
		/// Initializes a new instance of the 
		/// 
		/// <see cref="Pop3Exception" />
		/// class with serialized data.
		/// </summary>
		/// <param name="info">
		/// The 
		/// <see cref="SerializationInfo" />
		/// that holds the serialized object data about the exception being thrown.
		/// </param>
		/// <param name="context">
		/// The 
		/// <see cref="StreamingContext" />
		/// that contains contextual information about the source or destination.
		/// </param>
		protected Pop3Exception(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// The "status" key must match the one written in GetObjectData, or the status cannot
			// be read back on deserialization.
			this._status = (MailClientExceptionStatus)info.GetValue("status", typeof(MailClientExceptionStatus));
		}

		/// <param name="message">The message that describes the exception.</param>
		/// <param name="status">The status of the exception.</param>
		internal Pop3Exception(string message, MailClientExceptionStatus status)
			: this(message, null, status)
		{
		}

		/// <param name="message">The message that describes the exception.</param>
		/// <param name="innerException">The inner exception that caused this exception to be thrown.</param>
		internal Pop3Exception(string message, Exception innerException)
			: this(message, innerException, MailClientExceptionStatus.UnknownError)
		{
		}

		/// <param name="message">The message that describes the exception.</param>
		/// <param name="innerException">The inner exception that caused this exception to be thrown.</param>
		/// <param name="status">The status of the exception.</param>
		internal Pop3Exception(string message, Exception innerException, MailClientExceptionStatus status)
			: base(message, innerException)
		{
			// Every constructor except the copy and deserialization ones ends here. Overloads
			// without a status use UnknownError.
			this._status = status;
		}

		/// <summary>
		/// Gets streaming context for the exception.
		/// </summary>
		/// <param name="info">A serializable object containing the exception data.</param>
		/// <param name="context">A reference to the source and destination of the serialized stream.</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// Add our serialized members to the collection.
			base.GetObjectData(info, context);
			// The base data is added first. The status goes in as an extra entry under "status",
			// which the serialization constructor reads back.
			info.AddValue("status", this._status);
		}

		/// <summary>
		/// Classifies the failure. It is fixed at construction and survives serialization.
		/// </summary>
		public MailClientExceptionStatus Status
		{
			get {return this._status;}
		}
	}
}
