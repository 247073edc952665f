using System;
using System.Runtime.InteropServices;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Content type names of the application media type.
    /// </summary>
    public static class ApplicationTypeNames {
        public const string Octet = "application/octet-stream";
        public const string Pdf = "application/pdf";
        public const string Rtf = "application/rtf";
        public const string Soap = "application/soap+xml";
        public const string Zip = "application/zip";
    }

    /// <summary>
    /// Specifies what is returned with a delivery status notification.
    /// </summary>
    public enum DeliveryStatusNotificationReturnMessageMethod {
        Default = 0,
        FullMessage = 1,
        HeadersOnly = 2
    }

    /// <summary>
    /// Specifies when a delivery status notification is requested.
    /// </summary>
    [Flags]
    public enum DeliveryStatusNotificationType {
        /// <summary>
        /// All (0x07) is OnSuccess | OnFailure | Delay. None is 0.
        /// </summary>
        All = 0x07,
        Delay = 0x04,
        OnFailure = 0x02,
        None = 0x00,
        OnSuccess = 0x01
    }

    /// <summary>
    /// No is 0, so an unassigned field reads as No.
    /// </summary>
    internal enum FourStates {
        No = 0,
        Yes = 1,
        Unknown = 2,
        NotSupported = 3
    }

    /// <summary>
    /// Content type names of the image media type.
    /// </summary>
    public static class ImageTypeNames {
        public const string Gif = "image/gif";
        public const string Jpeg = "image/jpeg";
        public const string Png = "image/png";
        public const string Tiff = "image/tiff";
    }

    internal enum LogCategory {
        [UltimateEntityAttribute()]
        Info = 0,
        [UltimateEntityAttribute()]
        Command = 1,
        [UltimateEntityAttribute()]
        Response = 2
    }

    /// <summary>
    /// Authentication methods of the mail clients.
    /// </summary>
    public enum MailClientAuthenticationMethod {
        /// <summary>
        /// Auto is 0 and therefore the default. The other numbers are fixed explicitly and must not
        /// change, since they are stored and compared as values.
        /// </summary>
        Auto = 0,
        SaslPlain = 9,
        SaslDigestMd5 = 8,
        SaslCramMd5 = 7,
        SaslLogin = 6,
        RegularClearText = 5,
        SaslNtlm = 4,
        External = 3,
        SaslKerberosGssApi = 2,
        Apop = 1
    }

    /// <summary>
    /// Classification of mail client exceptions.
    /// </summary>
    public enum MailClientExceptionStatus {
        ConnectionFailed = 0,
        ConnectionClosed = 1,
        SocketError = 2,
        UnknownHost = 3,
        NotFinished = 4,
        ProtocolError = 5,
        UnknownError = 6,
        InvalidResponse = 7,
        Timeout = 8,
        AsyncCallError = 9,
        OperationCancelled = 10,
        OperationFailed = 11
    }

    /// <summary>
    /// State of a mail client.
    /// </summary>
    [Flags]
    public enum MailClientState {
        /// <summary>
        /// Flags. Disconnected is 0, so it cannot be found with a bit test; compare the whole value
        /// for equality.
        /// </summary>
        Disconnected = 0x00,
        Connecting = 0x01,
        Connected = 0x02,
        Idle = 0x04,
        Sending = 0x08,
        Reading = 0x10,
        Processing = 0x20,
        Pipelining = 0x40,
        Disposed = 0x80
    }

    /// <summary>
    /// Defines delegate of event handler for mail client state changes.
    /// </summary>
    public delegate void MailClientStateChangedEventHandler(object sender, MailClientStateChangedEventArgs e);

    /// <summary>
    /// Direction of a data transfer.
    /// </summary>
    public enum MailClientTransferState {
        None = 0,
        Downloading = 1,
        Uploading = 2,
        Sending = 3,
        Ready = 4,
        Completed = 5
    }

    /// <summary>
    /// Classification of mail message exceptions.
    /// </summary>
    public enum MailExceptionStatus {
        GeneralFailure = 0,
        ReadOnlyMessage = 1,
        NotWritableStream = 2,
        CircularDependancy = 3,
        AccessingWritableContentStream = 4,
        UnableToDeterminePickupDirectory = 5
    }

    internal enum MailServerType {
        None = 0,
        Iis = 1
    }

    /// <summary>
    /// Algorithm used for message encryption.
    /// </summary>
    public enum MessageEncryptionAlgorithm {
        /// <summary>
        /// TripleDes is 0 and is the default of an unassigned field. None and Unsupported are
        /// negative so they stay apart from real algorithms.
        /// </summary>
        Des = 1,
        Gost2814789 = 3,
        None = -2,
        Rc2 = 2,
        TripleDes = 0,
        Unsupported = -1
    }

    /// <summary>
    /// Priority of a message.
    /// </summary>
    public enum MessagePriority {
        /// <summary>
        /// Normal is 0 and is the default. Numeric order runs Low &lt; Normal &lt; High.
        /// </summary>
        High = 1,
        Low = -1,
        Normal = 0
    }

    internal enum MessageReplyBody {
        None = 0,
        KeepOriginal = 1,
        Attachment = 2
    }

    /// <summary>
    /// Content type names of the message media type.
    /// </summary>
    public static class MessageTypeNames {
        public const string Partial = "message/partial";
        public const string Rfc822 = "message/rfc822";
    }

    /// <summary>
    /// Content type names of the multipart media type.
    /// </summary>
    public static class MultipartTypeNames {
        public const string Alternative = "multipart/alternative";
        public const string Digest = "multipart/digest";
        public const string Mixed = "multipart/mixed";
        public const string Parallel = "multipart/parallel";
        public const string Related = "multipart/related";
        public const string Report = "multipart/report";
        public const string Signed = "multipart/signed";
    }

    internal static class NativeMethods {
        /// <summary>
        /// Windows API. When the buffer is too small it returns an error and writes the needed size
        /// to pOutBufLen, so callers query the size first and then call again.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetNetworkParams", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetNetworkParams(IntPtr pFixedInfo, ref int pOutBufLen);
    }

    [Flags]
    internal enum SmtpExtensions : long {
        None = 0x00,
        /// <summary>
        /// 0xF000F covers bits 0x01 to 0x08 and 0x10000 to 0x80000, which is every extension
        /// defined here.
        /// </summary>
        All = 0xF000F,
        BinaryMime = 0x04,
        Chunking = 0x02,
        DeliveryStatusNotifications = 0x40000,
        EightBitMime = 0x08,
        EnhancedStatusCodes = 0x20000,
        EnhancedTurn = 0x10000,
        MessageSizeDeclaration = 0x80000,
        Pipelining = 0x01
    }

    /// <summary>
    /// Content type names of the text media type.
    /// </summary>
    public static class TextTypeNames {
        public const string Enriched = "text/enriched";
        public const string Html = "text/html";
        public const string Plain = "text/plain";
        public const string RichText = "text/richtext";
        public const string Xml = "text/xml";
    }

    /// <summary>
    /// Content transfer encoding.
    /// </summary>
    public enum TransferEncoding {
        /// <summary>
        /// QuotedPrintable is 0 and is the default of an unassigned field. Unknown is -1.
        /// </summary>
        Base64 = 1,
        Binary = 4,
        EightBit = 3,
        QuotedPrintable = 0,
        SevenBit = 2,
        Unknown = -1
    }

    internal enum YesNoUnknowStates {
        No = 0,
        Yes = 1,
        Unknown = 2
    }
}
