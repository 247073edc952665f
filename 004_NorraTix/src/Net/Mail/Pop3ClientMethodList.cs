/*
 * Holds reflection handles to Pop3Client methods, each looked up once by name and exact parameter
 * types when the class is first used. Type.GetMethod with a type array matches only public
 * methods, and gives null when no overload matches. Several field names differ from the methods
 * they point to.
 */
using System;
using System.IO;
using System.Reflection;


namespace NorraTix.Net.Mail
{
	static class Pop3ClientMethodList
	{
		/// <summary>
		/// Connect(string, int) and Connect(string, int, SecurityMode) are told apart only by their
		/// parameter type lists.
		/// </summary>
		public static readonly MethodInfo ConnectBasic = typeof(Pop3Client).GetMethod("Connect", new Type[] { typeof(string), typeof(Int32) });
        public static readonly MethodInfo ConnectSecure = typeof(Pop3Client).GetMethod("Connect", new Type[] { typeof(string), typeof(Int32), typeof(SecurityMode) });
        public static readonly MethodInfo Delete = typeof(Pop3Client).GetMethod("Delete", new Type[] { typeof(int) });
        public static readonly MethodInfo Disconnect = typeof(Pop3Client).GetMethod("Disconnect", new Type[] { typeof(bool) });
        /// <summary>
        /// An empty type array selects the overload that takes no parameters.
        /// </summary>
        public static readonly MethodInfo GetMailboxInfo = typeof(Pop3Client).GetMethod("GetMailboxInfo", new Type[] { });
        public static readonly MethodInfo DownloadMailMessage = typeof(Pop3Client).GetMethod("DownloadMailMessage", new Type[] { typeof(Int32) });
        /// <summary>
        /// Points to DownloadMessageHeaders(int, Stream), not to a method named GetMessageHeaders.
        /// </summary>
        public static readonly MethodInfo GetMessageHeaders = typeof(Pop3Client).GetMethod("DownloadMessageHeaders", new Type[] { typeof(int), typeof(Stream) });
        /// <summary>
        /// Points to the DownloadMailMessage overload that takes EnvelopeParts.
        /// </summary>
        public static readonly MethodInfo GetMessageInfo = typeof(Pop3Client).GetMethod("DownloadMailMessage", new Type[] { typeof(int), typeof(EnvelopeParts) });
        /// <summary>
        /// Points to ListMessages(EnvelopeParts).
        /// </summary>
        public static readonly MethodInfo GetMessageList = typeof(Pop3Client).GetMethod("ListMessages", new Type[] { typeof(EnvelopeParts) });
        /// <summary>
        /// GetMessagePath and GetMessageStream both point to DownloadMessage. They differ in
        /// whether the second argument is a string or a Stream.
        /// </summary>
        public static readonly MethodInfo GetMessagePath = typeof(Pop3Client).GetMethod("DownloadMessage", new Type[] { typeof(int), typeof(string) });
        public static readonly MethodInfo GetMessageStream = typeof(Pop3Client).GetMethod("DownloadMessage", new Type[] { typeof(int), typeof(Stream) });
        /// <summary>
        /// Login, LoginGssApi and Login1 are three overloads of Authenticate, told apart by their
        /// parameter types.
        /// </summary>
        public static readonly MethodInfo Login = typeof(Pop3Client).GetMethod("Authenticate", new Type[] { typeof(string), typeof(string), typeof(MailClientAuthenticationMethod) });
        public static readonly MethodInfo LoginGssApi = typeof(Pop3Client).GetMethod("Authenticate", new Type[] { typeof(string), typeof(string), typeof(string) });
        public static readonly MethodInfo Login1 = typeof(Pop3Client).GetMethod("Authenticate", new Type[] { typeof(MailClientAuthenticationMethod) });
        public static readonly MethodInfo ReadResponse = typeof(Pop3Client).GetMethod("ReadResponse", new Type[] { });
        public static readonly MethodInfo SendCommand = typeof(Pop3Client).GetMethod("SendCommand", new Type[] { typeof(string), typeof(bool) });
        public static readonly MethodInfo Undelete = typeof(Pop3Client).GetMethod("Undelete", new Type[] { });
    }
}
