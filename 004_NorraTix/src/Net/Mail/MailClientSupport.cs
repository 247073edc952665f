using System;
using System.Globalization;
using System.Reflection;

namespace NorraTix.Net.Mail
{
    /// <summary>
    /// Data of the CommandResponse event: a command sent to the server, or a response line received
    /// from it (the other one is null).
    /// </summary>
    public class CommandResponseEventArgs : EventArgs
    {
        private readonly string _command;
        private readonly string _response;

        internal CommandResponseEventArgs(string command, string response)
        {
            _command = command;
            _response = response;
        }

        /// <summary>Gets the command sent, or null for a response.</summary>
        public string Command
        {
            get { return _command; }
        }

        /// <summary>Gets the response line received, or null for a command.</summary>
        public string Response
        {
            get { return _response; }
        }
    }

    public delegate void CommandResponseEventHandler(object sender, CommandResponseEventArgs e);

    /// <summary>Data of the ...Completed events: the result of the finished Begin call.</summary>
    public class AsyncMethodCompletedEventArgs : EventArgs
    {
        private readonly IAsyncResult _asyncResult;

        internal AsyncMethodCompletedEventArgs(IAsyncResult asyncResult)
        {
            _asyncResult = asyncResult;
        }

        /// <summary>Gets the result to pass to the matching End method.</summary>
        public IAsyncResult AsyncResult
        {
            get { return _asyncResult; }
        }
    }

    /// <summary>Checks that every MethodInfo field of a method list was resolved.</summary>
    internal static class MethodsValidator
    {
        /// <summary>One line for each null static MethodInfo field; empty if all were found.</summary>
        public static string Validate(Type type)
        {
            string result = string.Empty;
            int index = 0;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.FieldType == typeof(MethodInfo))
                {
                    if (field.GetValue(null) == null)
                    {
                        result += string.Format(CultureInfo.InvariantCulture, "Index: {0}, Name: {1} failed; \r\n", index, field.Name);
                    }
                    index++;
                }
            }
            return result;
        }
    }

    internal static class Constants
    {
        public const char Cr = '\r';
        public const char Lf = '\n';
    }
}
