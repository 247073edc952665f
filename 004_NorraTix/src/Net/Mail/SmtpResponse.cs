using System;
using System.Text.RegularExpressions;

namespace NorraTix.Net.Mail
{
    /// <summary>
    /// The class of an SMTP reply, taken from the first digit of its code (RFC 5321, 4.2.1).
    /// </summary>
    internal static class SmtpResponseGroup
    {
        /// <summary>No class: the caller inspects the reply itself.</summary>
        public const int Unknown = 0;

        /// <summary>1yz: a preliminary reply; another reply follows.</summary>
        public const int Intermediate = 1;

        /// <summary>2yz: the command was accepted.</summary>
        public const int Positive = 2;

        /// <summary>3yz: the command was accepted, more data is expected.</summary>
        public const int PositiveIntermediate = 3;

        /// <summary>4yz: the command failed, a retry may succeed.</summary>
        public const int TransientNegative = 4;

        /// <summary>5yz: the command failed for good.</summary>
        public const int PermanentNegative = 5;
    }

    /// <summary>
    /// One reply of an SMTP server, which may span several lines.
    /// </summary>
    [Serializable]
    public class SmtpResponse
    {
        private static readonly Regex EnhancedCode = new Regex(@"^[245]\.\d{1,3}\.\d{1,3} ", RegexOptions.Multiline);

        private readonly int _code;
        private string _description;
        private readonly string _raw;

        internal SmtpResponse(int code, string description, string raw)
        {
            _code = code;
            _description = description;
            _raw = raw;
        }

        /// <summary>Gets the three-digit reply code.</summary>
        public int Code
        {
            get { return _code; }
        }

        /// <summary>Gets the reply text without the codes, one line of the reply per line.</summary>
        public string Description
        {
            get { return _description; }
        }

        /// <summary>Gets the reply as the server sent it, lines separated by CRLF.</summary>
        public string RawResponse
        {
            get { return _raw; }
        }

        /// <summary>Gets the reply class (a <see cref="SmtpResponseGroup"/> value).</summary>
        public int Group
        {
            get
            {
                int group = _code / 100;
                return group >= SmtpResponseGroup.Intermediate && group <= SmtpResponseGroup.PermanentNegative ? group : SmtpResponseGroup.Unknown;
            }
        }

        /// <summary>Drops the enhanced status codes (RFC 3463) that start the lines of the text.</summary>
        internal void ProcessEncCode()
        {
            if (_description != null)
            {
                _description = EnhancedCode.Replace(_description, "");
            }
        }

        internal SmtpResponse Clone()
        {
            return (SmtpResponse)MemberwiseClone();
        }
    }
}
