/*
 * Internal MIME enums for the kind of entity, exception status, signed-content layout, and the
 * severity and status of an unparsable header, plus the delegate type used for unparsable-header
 * events.
 */
namespace NorraTix.Net.Mime {
    internal enum MimeEntityType {
        Body = 0,
        Multipart = 1,
        Message = 2,
        Signed = 3,
        Enveloped = 4
    }

    internal enum MimeExceptionStatus {
        UnspecifiedError = 0,
        MessageParserError = 1,
        HeaderParserError = 2,
        OperationError = 3
    }

    internal enum MimeSignedContentType {
        None = 0,
        Detached = 1,
        Enveloped = 2
    }

    internal delegate void MimeUnparsableHeaderEventHandler(object sender, MimeUnparsableHeaderEventArgs e);

    internal enum MimeUnparsableHeaderSeverity {
        Warning = 0,
        Error = 1
    }

    internal enum MimeUnparsableHeaderStatus {
        UnableToParse = 0,
        UnknownCharset = 1
    }
}
