using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;

namespace NorraTix.Net {
    internal static class Pop3Messages {
        public const string WrongPlatform = "This version of Ultimate POP3 does not support .NET Compact Framework. Please use the CF version.";
    }
}

namespace NorraTix.Net.Mail {
    /// <summary>
    /// APop shares bit 0x01 with All, so All covers exactly this one extension. Testing either name
    /// checks the same bit.
    /// </summary>
    [Flags]
    internal enum Pop3Extensions : long {
        None = 0x00,
        All = 0x01,
        APop = 0x01
    }

    /// <summary>
    /// Fast (0x07) is SequenceNumber | MessageId | Length. Headers (0x0F) adds bit 0x08, which has
    /// no name of its own.
    /// </summary>
    [Flags]
    internal enum Pop3MessageListOption {
        SequenceNumber = 0x01,
        MessageId = 0x02,
        Length = 0x04,
        Fast = 0x07,
        Headers = 0x0F
    }

    /// <summary>
    /// Defines delegate of event handler for message list progress events.
    /// </summary>
    public delegate void Pop3MessageListProgressEventHandler(object sender, Pop3MessageListProgressEventArgs e);

    /// <summary>
    /// Defines delegate of event handler for transfer progress events.
    /// </summary>
    public delegate void Pop3ProgressEventHandler(object sender, Pop3ProgressEventArgs e);
}
