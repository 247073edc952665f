/*
 * Implements the wire level of an IMAP client. IntSendCommandToServer and IntSendALine build and
 * write commands. ReadResponse reads replies line by line and uses ProcessALineLiterals to pull
 * server literals into a side list. HandleImapResponse then turns untagged data into mailbox
 * updates and queued notifications before it checks the final status. A state field moves between
 * Idle, Sending and Reading: commands are only sent from Idle, and responses, except when polling,
 * are only read from Reading. TransferImapBuf and the literal reader move large payloads in
 * chunks, resetting the timeout start, checking the abort flag and raising progress between
 * chunks, while AsyncBeginLck and BeginAsync use one lock to keep operations from overlapping.
 */
namespace NorraTix.Net.Mail
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net.Mime;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using NorraTix;
    using NorraTix.Diagnostics;
    using NorraTix.Net;
    using NorraTix.Net.Mime;
    using NorraTix.Net.Mime.Headers;

    /// <summary>
    ///     Provides members for connecting to an IMAP4 server, searching, downloading,
    ///     uploading e-mail messages. In addition to managing e-mail messages, it also
    ///     allows you to manage IMAP mailbox easily.
    /// </summary>
    public partial class ImapClient : Component
    {
        /// <summary>
        /// Takes the single operation lock for a synchronous call, under _objSync so it cannot race
        /// BeginAsync. While an async operation is recorded, only the thread stored in it may
        /// continue, and it continues without setting _asyncLocked again; any other thread gets
        /// NotFinished. With no async operation, a set _asyncLocked also gives NotFinished and a
        /// disposed client throws ObjectDisposedException. Otherwise the flag is set, and this
        /// method never clears it.
        /// </summary>
        private void AsyncBeginLck()
        {
            lock (_objSync)
            {
                if (null != _objAsync)
                {
                    if (_objAsync.AsyncThread != Thread.CurrentThread)
                    {
                        TraceLog(TraceEventType.Error, LogCategory.Info, "Previous operation has not finished yet.");
                        throw new ImapException("Previous operation has not finished yet.", MailClientExceptionStatus.NotFinished);
                    }
                }
                else if (_asyncLocked)
                {
                    TraceLog(TraceEventType.Error, LogCategory.Info, "Previous operation has not finished yet.");
                    throw new ImapException("Previous operation has not finished yet.", MailClientExceptionStatus.NotFinished);
                }
                else if (_imapState == MailClientState.Disposed)
                {
                    throw new ObjectDisposedException(Name, "Imap object was disposed.");
                }
                else
                {
                    _asyncLocked = true;
                }
            }
        }

        /// <summary>
        /// The three overloads forward to XTrace with this client, its _id and the category name;
        /// the buffer overload also passes a byte range.
        /// </summary>
        internal void TraceLog(TraceEventType level, LogCategory category, string message)
        {
            XTrace.WriteLine(null, this, level, _id, message, category.ToString());
        }

        internal void TraceLog(TraceEventType level, LogCategory category, string format, params object[] args)
        {
            XTrace.WriteLine(null, this, level, category.ToString(), _id, format, args);
        }

        internal void TraceLog(TraceEventType level, LogCategory category, string message, byte[] buffer, int offset, int count)
        {
            XTrace.WriteLine(null, this, level, _id, message, category.ToString(), buffer, offset, count);
        }

        /// <summary>
        /// Picks the authentication routine for the method. Kerberos GSSAPI and NTLM share
        /// LoginSspi, the only routine given the info argument, and External sends only the user
        /// name. _isAuthenticated is set only after the chosen routine returns, so a routine that
        /// throws leaves it unchanged. An enum value not listed throws ArgumentException before any
        /// routine runs.
        /// </summary>
        private void ActualLogin(string userName, string password,
            MailClientAuthenticationMethod method, Sspi.GssApiAuthenticationInfo info)
        {
            switch (method)
            {
                case MailClientAuthenticationMethod.SaslPlain:
                    PlainAuth(userName, password);
                    break;

                case MailClientAuthenticationMethod.SaslDigestMd5:
                    Md5DigestAuth(userName, password);
                    break;

                case MailClientAuthenticationMethod.SaslCramMd5:
                    Md5CramAuth(userName, password);
                    break;

                case MailClientAuthenticationMethod.SaslLogin:
                    LoginAuth(userName, password);
                    break;

                case MailClientAuthenticationMethod.RegularClearText:
                    ClearTextAuth(userName, password);
                    break;

                case MailClientAuthenticationMethod.SaslKerberosGssApi:
                case MailClientAuthenticationMethod.SaslNtlm:
                    LoginSspi(method, userName, password, info);
                    break;

                case MailClientAuthenticationMethod.External:
                    LoginExternal(userName);
                    break;

                default:
                    throw new ArgumentException("Unknown authentication method.", "method");
            }

            _isAuthenticated = true;
        }

        /// <summary>
        /// Copies every FETCH line of a reply into the message collection. Each FETCH must parse
        /// into exactly two nodes: a sequence number of at least 1 and a list of alternating name
        /// and value nodes; any other shape throws InvalidResponse. Each name is upper-cased and
        /// filtered against the fields mask, so only data selected by the mask is stored at that
        /// number. validity is combined with each UID to form the stored id, and a partialOffset of
        /// 0 or more lets a partial body reply be stored as a whole body.
        /// </summary>
        private static void ProcessImapMessageCollection(ImapMessageCollection list,
            ImapResponse reply, int fields, uint validity, Encoding encoding, long partialOffset)
        {
            foreach (ImapResponseLine line in reply.IntGetAllLines())
            {
                if (line.ResponseCode == "FETCH")
                {
                    ImapItem item;
                    item = ImapItem.ConvertFrom(line.Parameters, reply, encoding);
                    if (item.ChildNodes != 2)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }
                    int index;
                    // A missing or non-numeric number gives -1, which the check below rejects
                    // along with 0.
                    index = ImapComUtil.ConvertToInt32(item.GetStrNode(0), -1);
                    if (1 > index)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }
                    item = item.GetObjNode(1) as ImapItem;
                    if (null == item)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }

                    list.SetParameter(index, null, null, fields);        // renew all parameters

                    // Steps two nodes at a time over name/value pairs; the ChildNodes - 1 bound
                    // drops a trailing name that has no value, e.g. five nodes give pairs at 0 and
                    // 2 only.
                    for (int i = 0; i < item.ChildNodes - 1; i += 2)
                    {
                        string key;
                        key = item.GetStrNode(i);
                        if (null != key)
                        {
                            key = key.ToUpper(CultureInfo.InvariantCulture);
                            // Partial body names carry their origin in angle brackets, so with
                            // partialOffset 100 a key such as BODY[]<100> becomes BODY[] and falls
                            // into the whole-body case below. A key whose origin differs from
                            // partialOffset stays unchanged and is dropped by the default case.
                            if (0L <= partialOffset)
                            {
                                if (key.StartsWith("BODY[") || key.StartsWith("BODY.PEEK[]<")
                                  || key.StartsWith("RFC822"))
                                {
                                    if (key.EndsWith("<" + partialOffset + ">"))
                                    {
                                        key = "BODY[]";
                                    }
                                }
                            }

                            object temp;
                            temp = item.GetObjNode(i + 1);
                            switch (key)
                            {
                                // A UID of 0, or one that does not parse, is rejected; a valid one
                                // is replaced by the string id built from validity and the UID,
                                // and that id is what gets stored.
                                case "UID":
                                    {
                                        uint val;
                                        val = ImapComUtil.ConvertToUInt32(
                                            ImapItem.ToString(temp, Encoding.ASCII), 0);
                                        if (0 == val)
                                        {
                                            throw new ImapException("Unable to parse server response.",
                                                MailClientExceptionStatus.InvalidResponse);
                                        }
                                        temp = ImapMessageIdSet.IntGetUniqueId(validity, val);
                                    }
                                    break;

                                // Each case below keeps its value only when the fields mask has
                                // the bits it tests; continue skips storing and moves to the next
                                // pair. RFC822.SIZE, FLAGS and INTERNALDATE each need one bit, 4,
                                // 8 and 16 in that order.
                                case "RFC822.SIZE":
                                    if (0 == (fields & 4))
                                    {
                                        continue;
                                    }
                                    break;

                                case "FLAGS":
                                    if (0 == (fields & 8))
                                    {
                                        continue;
                                    }
                                    break;

                                case "INTERNALDATE":
                                    if (0 == (fields & 16))
                                    {
                                        continue;
                                    }
                                    break;

                                case "BODY[HEADER]":
                                case "BODY.PEEK[HEADER]":
                                case "RFC822.HEADER":
                                    // Header data is kept when all bits of 0x31F are set, or when
                                    // fields is exactly 0x20000000; e.g. 0x31F | 0x400 keeps it,
                                    // while 0x11F does not.
                                    if ((0x31F == (fields & 0x31F))
                                        || (0x20000000 == fields))
                                    {
                                        break;
                                    }
                                    continue;

                                case "ENVELOPE":
                                    // ENVELOPE needs all bits of 0x11F, which is a subset of
                                    // 0x31F, so a mask that keeps headers also keeps envelopes.
                                    if (0x11F == (fields & 0x11F))
                                    {
                                        break;
                                    }
                                    continue;

                                case "BODY":
                                    // The BODY structure is kept when either 0x400 or 0x800 is
                                    // set.
                                    if ((0 != (fields & 0x400)) || (0 != (fields & 0x800)))
                                    {
                                        break;
                                    }
                                    continue;

                                case "BODY[]":
                                case "BODY.PEEK[]":
                                case "RFC822":
                                    // The full body is kept only when fields equals 0x10000000
                                    // exactly, not when that bit is combined with others.
                                    if (0x10000000 == fields)
                                    {
                                        break;
                                    }
                                    continue;
                                default:
                                    continue;
                            }

                            list.SetParameter(index, key, temp, fields);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the content of one MIME part, fetched as BODY[section], to a message. The FETCH
        /// shape checks match ProcessImapMessageCollection, but here the sequence number is only
        /// validated, not used to pick a message, and every matching pair in every FETCH line is
        /// applied to the same info. Names are compared case-insensitively, and each value goes
        /// through part.ProcessMessage. A non-null stream is stored under BODY. plus the
        /// upper-cased subtype, e.g. section 1.2 with subtype plain matches BODY[1.2] and stores
        /// BODY.PLAIN.
        /// </summary>
        private static void ProcessImapMessageWithViews(ImapMessage info,
            MessagePart part, ImapResponse reply, Encoding encoding)
        {
            string key;
            key = "BODY[" + part.Section + "]";
            foreach (ImapResponseLine line in reply.IntGetAllLines())
            {
                if (line.ResponseCode == "FETCH")
                {
                    ImapItem item;
                    item = ImapItem.ConvertFrom(line.Parameters, reply, encoding);
                    if (item.ChildNodes != 2)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }

                    int index;
                    index = ImapComUtil.ConvertToInt32(item.GetStrNode(0), -1);
                    if (1 > index)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }
                    item = item.GetObjNode(1) as ImapItem;
                    if (null == item)
                    {
                        throw new ImapException("Unable to parse server response.",
                            MailClientExceptionStatus.InvalidResponse);
                    }

                    for (int i = 0; i < item.ChildNodes - 1; i += 2)
                    {
                        string name;
                        name = item.GetStrNode(i);
                        if (null != name)
                        {
                            if (0 == String.Compare(name, key, true, CultureInfo.InvariantCulture))
                            {
                                object temp;
                                temp = item.GetObjNode(i + 1);
                                Stream v;
                                v = part.ProcessMessage(temp);
                                if (null != v)
                                {
                                    info.ApplyParam("BODY." + part.Subtype.ToUpper(
                                        CultureInfo.InvariantCulture), v, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs any failure. It throws only when the client was disposed during the operation and
        /// the failure is not already an ObjectDisposedException, keeping the original as the inner
        /// exception. In every other case it returns normally, leaving the caller to decide what
        /// happens next.
        /// </summary>
        private void HandleImapException(Exception x)
        {
            TraceLog(TraceEventType.Error, LogCategory.Info, x.ToString());
            if (_imapState == MailClientState.Disposed)
            {
                if (!(x is ObjectDisposedException))
                {
                    throw new ImapException("ImapClient object was disposed while an operation was "
                        + "in progress.", x, MailClientExceptionStatus.OperationFailed);
                }
            }
        }

        /// <summary>
        /// The two-argument form throws on NO and BAD.
        /// </summary>
        private void HandleImapResponse(string command, ImapResponse response)
        {
            HandleImapResponse(command, response, true);
        }

        /// <summary>
        /// Walks every line of a response in order, turning untagged status data into mailbox
        /// updates and queued notifications, then checks the overall result code. Notifications are
        /// only queued here; InvokeNotificationReceivedEvent delivers them later.
        /// </summary>
        private void HandleImapResponse(string command, ImapResponse response, bool throwOnError)
        {
            if (null == response)
            {
                throw new ArgumentNullException("response");
            }

            ImapResponseLine[] lines;
            lines = response.IntGetAllLines();

            for (int i = 0; i < lines.Length; i++)
            {
                ImapResponseLine line;
                line = lines[i];
                string v;
                v = line.ResponseCode;

                // An OK line whose optional code is one of the four below is handled as if that
                // code were the response itself, so OK [UIDNEXT 42] updates the folder like an
                // untagged UIDNEXT. Other optional codes leave v as OK, which matches no case.
                if ("OK" == v)
                {
                    switch (line.OptionalResponseCode)
                    {
                        case "PERMANENTFLAGS":
                        // This should generally be present when SELECTing or EXAMINEing folder.
                        // Technically, its absence means a client can assume that all flags are
                        // settable.
                        case "UNSEEN":
                        // UNSEEN response has to be handled here not sent as untagged response,
                        // because an optional response code "UNSEEN" is part of a tagged response
                        // OK for SELECT or EXAMINE.
                        case "UIDVALIDITY":
                        // UIDVALIDITY has to be handled here not sent as untagged response as it's
                        // a tagged response (though it may be untagged).
                        case "UIDNEXT":
                            // UIDNEXT has to be handled here not sent as untagged response as it's
                            // a tagged response (though it may be untagged).
                            v = line.OptionalResponseCode;
                            break;
                    }
                }

                // Reset for each line, so one line's update does not carry into the next.
                bool updateFolder;
                updateFolder = false;

                switch (v)
                {
                    // UNTAGGED + (0 || 1 || .. || N) EXPUNGE
                    // This wasn't sent as part of FETCH, STORE, SEARCH response. Such a response is
                    // unexpected unless client implementation has the capability to interpret it.
                    case "EXPUNGE":
                        // EXPUNGE is rejected during FETCH, STORE and SEARCH, and when command is
                        // null, which is how data read before a command is sent gets handled.
                        // Elsewhere it queues a removal notice whose last argument is true only
                        // when the running command is EXPUNGE.
                        if ("FETCH" == command || "STORE" == command
                            || "SEARCH" == command || null == command)
                        {
                            throw new ImapException("Unexpected IMAP EXPUNGE response.",
                                MailClientExceptionStatus.InvalidResponse);
                        }
                        _queueNoti.Enqueue(new ImapUpdateEventArgs(ImapUpdateEvent.MessageRemoved,
                            response, i, "EXPUNGE" == command));
                        updateFolder = true;
                        break;

                    // UNTAGGED + FLAGS <name/value list>
                    // This wasn't sent as part of a response to an explicit FETCH.
                    case "FLAGS":
                    // UNTAGGED + PERMANENTFLAGS <name/value list>
                    case "PERMANENTFLAGS":
                        // Folder flags are only updated when a mailbox is selected. The parameters
                        // must parse to one node that is itself a list; otherwise the line is
                        // skipped without error. The Recent flag is stripped first, and v is
                        // passed on so FLAGS and PERMANENTFLAGS can be told apart.
                        if (null != _workingMailbox)
                        {
                            ImapItem param;
                            param = ImapItem.ConvertFrom(line.Parameters,
                                response, _selectedEncoding);
                            if (1 != param.ChildNodes)
                            {
                                break;
                            }
                            param = param.GetObjNode(0) as ImapItem;
                            if (null == param)
                            {
                                break;
                            }
                            ImapMessageFlags flags;
                            flags = ImapComUtil.ProcessFlags(param) & ~ImapMessageFlags.Recent;
                            _workingMailbox.UpdateFolderFlags(v, flags);
                        }
                        break;

                    // UNTAGGED + (0 || 1 || .. || N) RECENT
                    case "RECENT":
                        // The last argument is true when the RECENT count came with SELECT or
                        // EXAMINE.
                        _queueNoti.Enqueue(new ImapUpdateEventArgs(ImapUpdateEvent.RecentMessagesReceived,
                            response, i, command == "SELECT" || command == "EXAMINE"));
                        updateFolder = true;
                        break;

                    // TAGGED + NO ...
                    case "NO":
                        // Each NO line queues an Error notification whatever throwOnError is.
                        _queueNoti.Enqueue(new ImapUpdateEventArgs(ImapUpdateEvent.Error, response, i, false));
                        break;

                    // UNTAGGED + (0 || 1 || .. || N) EXISTS
                    case "EXISTS":
                    // UNTAGGED + UNSEEN
                    case "UNSEEN":
                    // UNTAGGED + UIDVALIDITY
                    case "UIDVALIDITY":
                    // UNTAGGED + UIDNEXT
                    case "UIDNEXT":
                        updateFolder = true;
                        break;
                }

                // With no selected mailbox, counts and ids are dropped, while notifications
                // already queued above stay queued.
                if (updateFolder && null != _workingMailbox)
                {
                    _workingMailbox.UpdateFolderParameter(v, line.Parameters, command);
                }
            }

            // The overall code decides the outcome. OK needs a known response type, and a
            // continuation code is accepted only when a continuation was what got read. NO and BAD
            // throw unless throwOnError is false, and any other value throws ProtocolError with
            // the raw code. Unsolicited is matched by its own case even though it is listed after
            // default.
            switch (response.ResponseCode)
            {
                case ImapResponseCode.Ok:
                    if (ImapResponseType.Unknown == response.ResponseType)
                    {
                        throw new ImapException("Server response ended prematurely.",
                            MailClientExceptionStatus.InvalidResponse);
                    }
                    break;

                case ImapResponseCode.ContinuationRequest:
                    if (ImapResponseType.Continuation != response.ResponseType)
                    {
                        throw new ImapException("Unexpected continuation request received "
                            + "from the server.", MailClientExceptionStatus.InvalidResponse);
                    }
                    break;

                case ImapResponseCode.No:
                case ImapResponseCode.Bad:
                    if (throwOnError)
                    {
                        throw new ImapException(response);
                    }
                    break;

                default:
                    throw new ImapException(string.Format(CultureInfo.InvariantCulture,
                        "IMAP response code '{0}' is unknown.", response.RawCode),
                        MailClientExceptionStatus.ProtocolError);

                case ImapResponseCode.Unsolicited:
                    break;
            }
        }

        /// <summary>
        /// Reads one line from the socket, marking the client as Reading and restarting the timeout
        /// start first so the timeout counts from this read. The line is raised to listeners before
        /// it is returned. A ConnectionClosed ImapException closes the connection and is rethrown,
        /// and a SocketException closes it and is wrapped as SocketError; other exceptions pass
        /// through unchanged.
        /// </summary>
        private string ProcessALine()
        {
            try
            {
                ChangeImapConnState(MailClientState.Reading);
                ZeroTimeoutCounting();
                int realMessageLength;
                string line;
                line = _ptrSocket.ReceiveLine(out realMessageLength);
                InvokeResponseReadEvent(line);
                return line;
            }
            catch (ImapException x)
            {
                if (x.Status == MailClientExceptionStatus.ConnectionClosed)
                {
                    CloseConn();
                }
                throw;
            }
            catch (SocketException x)
            {
                CloseConn();
                throw new ImapException(x.Message, x, MailClientExceptionStatus.SocketError);
            }
        }

        /// <summary>
        /// Reads one logical response line, which may span several socket lines when it holds
        /// literals. A line ending in } announces a literal of that many bytes. The bytes are read
        /// into a new array added to literals, and the {n} text is replaced by {index} into that
        /// list. The next socket line continues the same logical line, and this repeats while it
        /// also ends in }. E.g. * 3 FETCH (BODY[] {342}, then 342 bytes, then ) yields * 3 FETCH
        /// (BODY[] {0}) when literals starts empty.
        /// </summary>
        private string ProcessALineLiterals(string command, ArrayList literals)
        {
            string line;
            line = ProcessALine();
            // An empty line is never valid, so it throws before any literal check.
            if (1 > line.Length)
            {
                throw new ImapException("Invalid IMAP response.", MailClientExceptionStatus.InvalidResponse);
            }
            if (!line.EndsWith("}"))
            {
                return line;
            }

            StringBuilder sb;
            sb = new StringBuilder();

            do
            {
                int length;
                int begin;
                // Searches back from the character before the final }, so the opening brace is the
                // last { on the line. The first } after it must then be the final character, so a
                // line such as x{12}y} or one with no { is rejected.
                begin = line.LastIndexOf('{', (line.Length - 2));
                if (0 > begin)
                {
                    throw new ImapException("Server response contains invalid literal.",
                        MailClientExceptionStatus.InvalidResponse);
                }
                if (line.IndexOf('}', begin + 1) != (line.Length - 1))
                {
                    throw new ImapException("Server response contains invalid literal.",
                        MailClientExceptionStatus.InvalidResponse);
                }

                try
                {
                    // The text between the braces is parsed as a decimal count. Text that does not
                    // parse, or overflows an int, gives 0, so that literal is recorded as an empty
                    // array and nothing is read for it.
                    length = int.Parse(line.Substring(begin + 1, (line.Length - begin) - 2),
                        CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    length = 0;
                }
                catch (FormatException)
                {
                    length = 0;
                }

                // A minus sign parses, so {-5} reaches this check and is rejected.
                if (0 > length)
                {
                    throw new ImapException("Server response contains invalid literal.",
                        MailClientExceptionStatus.InvalidResponse);
                }

                byte[] bytes;
                // The buffer starts at no more than 65536 bytes and grows inside the loop, so a
                // large announced length does not allocate everything up front.
                bytes = new byte[Math.Min(length, ushort.MaxValue + 1)];
                if (0 < length)
                {
                    bool reportProgress;
                    reportProgress = false;

                    switch (command)
                    {
                        case "FETCH":
                        case "UID FETCH":
                            // Progress is reported only for FETCH and UID FETCH literals over 128
                            // bytes. The transfer state becomes Downloading before the loop and is
                            // reset in the finally block, even when the read fails or is aborted.
                            if (128 < length)
                            {
                                reportProgress = true;
                            }
                            break;
                    }

                    int bytesHad;
                    bytesHad = 0;

                    if (reportProgress)
                    {
                        ChangeImapTranState(null, null, MailClientTransferState.Downloading, length);
                    }

                    try
                    {
                        while (bytesHad < length)
                        {
                            // The abort flag is checked before each chunk, so an abort stops the
                            // read between chunks with OperationCancelled.
                            if (_isAborting)
                            {
                                throw new ImapException("The operation was aborted.",
                                    MailClientExceptionStatus.OperationCancelled);
                            }

                            ZeroTimeoutCounting();

                            int bytesWanted;
                            // Each read asks for at most 65536 bytes. When that does not fit, the
                            // buffer grows to the larger of double its size and what is needed,
                            // capped at length; for length 200000 and full reads it goes 65536,
                            // 131072, then 200000.
                            bytesWanted = Math.Min(ushort.MaxValue + 1, length - bytesHad);
                            if (bytes.Length - bytesHad < bytesWanted)
                            {
                                // grow the buffer as data actually arrives
                                Array.Resize(ref bytes, (int) Math.Min((long) length,
                                    Math.Max(2L * bytes.Length, (long) bytesHad + bytesWanted)));
                            }

                            int bytesBatch;
                            // The loop advances by the count ReceiveData reports and keeps reading
                            // until length bytes are in.
                            bytesBatch = _ptrSocket.ReceiveData(bytes, bytesHad, bytesWanted);
                            bytesHad += bytesBatch;

                            if (reportProgress)
                            {
                                OnProgress(new ImapProgressEventArgs(_imapTransferState,
                                    bytesHad, bytesBatch, length, null, null));
                            }
                        }
                    }
                    finally
                    {
                        if (reportProgress)
                        {
                            ChangeImapTranState(null, null, MailClientTransferState.None, 0);
                        }
                    }

                    // Listeners get a text built from the length instead of the literal bytes.
                    InvokeResponseReadEvent(length);
                }

                // The index is literals.Count before the add, and ReadResponse passes one list for
                // a whole response, so indexes count from 0 across all its lines.
                line = (line.Substring(0, begin)) + '{' + literals.Count + '}';
                sb.Append(line);
                literals.Add(bytes);

                line = ProcessALine();
            }
            while (line.EndsWith("}"));

            sb.Append(line);

            return sb.ToString();
        }

        /// <summary>
        /// Reads one response. With kind Available it first polls the socket and returns null when
        /// nothing is waiting; otherwise the client must already be Reading. Untagged * lines are
        /// collected until a line starting with tag ends the command, a + line asks for
        /// continuation, or, for Available, the socket has no more data. Literal bytes from all
        /// lines go into one shared list. With a null tag, a tagged line fails the untagged check
        /// and throws.
        /// </summary>
        ImapResponse ReadResponse(string command, ImapResponseType kind, string tag, bool idle)
        {
            if (ImapResponseType.Available == kind)
            {
                if (false == _ptrSocket.DataPoll(1))
                {
                    return null;
                }
                ChangeImapConnState(MailClientState.Reading);
            }
            else
            {
                switch (_imapState)
                {
                    case MailClientState.Reading:
                        break;

                    case MailClientState.Disposed:
                        throw new ObjectDisposedException(Name);

                    default:
                        throw new InvalidOperationException("Cannot read response from the "
                            + "server because the no command was sent previously.");
                }
            }

            // +, * or initial of a tag
            ArrayList lines;
            lines = new ArrayList();
            ArrayList literals;
            literals = new ArrayList();
            ImapListProcessingType processing;
            processing = ImapListProcessingType.MessageList;
            bool notifyList;
            notifyList = false;

            // FETCH, UID FETCH, LIST and LSUB raise a list-processing event for each untagged line
            // with a 1-based count; other commands raise none.
            switch (command)
            {
                case "UID FETCH":
                case "FETCH":
                    processing = ImapListProcessingType.MessageList;
                    notifyList = true;
                    break;

                case "LIST":
                case "LSUB":
                    processing = ImapListProcessingType.FolderList;
                    notifyList = true;
                    break;
            }

            int lineIndex;
            lineIndex = 0;

            do
            {
                string line;
                line = ProcessALineLiterals(command, literals);

                // A tagged line ends the response and returns the client to Idle, and
                // CommandOrContinuation becomes Command. The tag must be followed by a space, and
                // both are cut off, e.g. tag A7 with line A7 OK done leaves OK done.
                if ((null != tag) && (line.StartsWith(tag)))
                {
                    if (ImapResponseType.CommandOrContinuation == kind)
                    {
                        kind = ImapResponseType.Command;
                    }

                    ChangeImapConnState(MailClientState.Idle);

                    if ((line.Length <= tag.Length) || (' ' != line[tag.Length]))
                    {
                        throw new ImapException("Invalid IMAP response.", MailClientExceptionStatus.InvalidResponse);
                    }

                    line = line.Substring(tag.Length + 1);
                    return new ImapResponse(lines, line, kind, literals);
                }

                // A continuation request also ends reading. The state becomes Sending so the
                // caller can write the rest of the command, except in idle mode, where the state
                // is left as it is.
                if ((line.StartsWith("+ ")) || ("+" == line))
                {
                    if (ImapResponseType.CommandOrContinuation == kind)
                    {
                        kind = ImapResponseType.Continuation;
                    }

                    if (false == idle)
                    {
                        ChangeImapConnState(MailClientState.Sending);
                    }
                    return new ImapResponse(lines, line, kind, literals);
                }

                // Anything else must be an untagged line with content after the asterisk; a bare
                // two-character * line fails the length check.
                if (false == line.StartsWith("* "))
                {
                    throw new ImapException("Invalid IMAP response.", MailClientExceptionStatus.InvalidResponse);
                }

                if ((line.Length < 3))
                {
                    throw new ImapException("Invalid IMAP response.", MailClientExceptionStatus.InvalidResponse);
                }

                lines.Add(line);
                if (notifyList)
                {
                    OnListProcessing(new ImapListProcessingEventArgs(command, line, processing, ++lineIndex));
                }
            }
            while ((ImapResponseType.Available != kind) || _ptrSocket.DataPoll(1));

            // Reached only for Available, once the socket has no more data, so the response has no
            // tag line.
            return new ImapResponse(lines, null, kind, literals);
        }

        /// <summary>
        /// Logs and raises the command event with a text built from length, used after literal data
        /// is sent in place of the bytes.
        /// </summary>
        private void InvokeCommandResponseEvent(int length)
        {
            string binaryDataFormat;
            binaryDataFormat = ImapComUtil.ConstructBinaryDataFormat((int) length);
            InvokeCommandResponseEvent(binaryDataFormat);
        }

        private void InvokeCommandResponseEvent(string command)
        {
            TraceLog(TraceEventType.Information, LogCategory.Command, command);
            OnCommandResponse(new CommandResponseEventArgs(command, null));
        }

        /// <summary>
        /// Delivers queued notifications to the handler in queue order, reading the handler once
        /// into a local. The finally block clears the queue, so with no handler attached the
        /// notifications are discarded, and when a handler throws, those not yet delivered are
        /// discarded as the exception propagates.
        /// </summary>
        private void InvokeNotificationReceivedEvent()
        {
            try
            {
                ImapUpdateEventHandler handler;
                handler = _notificationReceived;
                if (null != handler)
                {
                    while (0 < _queueNoti.Count)
                    {
                        ImapUpdateEventArgs args;
                        args = (_queueNoti.Dequeue() as ImapUpdateEventArgs);
                        handler(this, args);
                    }
                }
            }
            finally
            {
                _queueNoti.Clear();
            }
        }

        private void InvokeResponseReadEvent(int length)
        {
            string binaryDataFormat;
            binaryDataFormat = ImapComUtil.ConstructBinaryDataFormat((int) length);
            InvokeResponseReadEvent(binaryDataFormat);
        }

        private void InvokeResponseReadEvent(string line)
        {
            TraceLog(TraceEventType.Information, LogCategory.Response, line);
            OnCommandResponse(new CommandResponseEventArgs(null, line));
        }

        /// <summary>
        /// Restarts the timeout start when activity happens. Once aborting, the start no longer
        /// moves, so the timeout keeps counting from the last activity before the abort.
        /// </summary>
        private void ZeroTimeoutCounting()
        {
            if (false == _isAborting)
            {
                _timerStart = Environment.TickCount;
            }
        }

        /// <summary>
        /// Upgrades the connection with STARTTLS. The command must succeed before SecureConnection
        /// starts the handshake on the same socket. CommonName falls back to the server name both
        /// when settings are missing and when they carry no name. Capabilities are requested again
        /// over the secured connection, and _connectionSecured is set only after every step has
        /// returned.
        /// </summary>
        private void RealSecure(TlsSslSecuritySettings securitySettings)
        {
            if (null == securitySettings)
            {
                securitySettings = new TlsSslSecuritySettings();
                securitySettings.CommonName = _serverName;
            }

            RunCommand("STARTTLS", null);

            if (string.IsNullOrEmpty(securitySettings.CommonName))
            {
                securitySettings.CommonName = _serverName;
            }

            _ptrSocket.SecureConnection(securitySettings);
            Capability(null);

            _connectionSecured = true;
        }

        /// <summary>
        /// Raises a progress event with zero counts and the given total only when the state
        /// actually changes, so repeated resets to None raise nothing. The field is written under
        /// _objSync, and the event is raised after the lock is released.
        /// </summary>
        private void ChangeImapTranState(MailMessage message, Stream stream,
            MailClientTransferState newState, int bytesTotal)
        {
            if (_imapTransferState != newState)
            {
                lock (_objSync)
                {
                    _imapTransferState = newState;
                }

                OnProgress(new ImapProgressEventArgs(_imapTransferState,
                    0, 0, bytesTotal, message, stream));
            }
        }

        /// <summary>
        /// The socket field is read once into a local before it is disposed. The client is then
        /// marked not connected and any transfer state ends. On a disposed client the state stays
        /// Disposed and ZeroVars is not run.
        /// </summary>
        private void CloseConn()
        {
            PtrSocket ptrSocket;
            ptrSocket = _ptrSocket;
            if (null != ptrSocket)
            {
                ptrSocket.Dispose();
            }

            _isConnected = false;
            ChangeImapTranState(null, null, MailClientTransferState.None, 0);

            if (_imapState != MailClientState.Disposed)
            {
                ChangeImapConnState(MailClientState.Disconnected);
                ZeroVars();
            }
        }

        /// <summary>
        /// Fills a missing Date and Message-ID before saving, so the uploaded bytes contain them.
        /// The message is saved to a memory stream rewound to the start, then uploaded with the
        /// message date as the internal date.
        /// </summary>
        string InternalUploadMessage(string mailbox, MailMessage mailmessage,
            MimeMessage message, ImapMessageFlags flags)
        {
            if (null == message)
            {
                throw new ArgumentNullException("message");
            }

            if (null == message.Date)
            {
                message.Date = new MailDateTime(DateTime.Now);
            }
            if (null == message.MessageId)
            {
                message.MessageId = new MessageIdentifier();
            }

            MemoryStream ms;
            ms = new MemoryStream();
            message.Save(ms);
            ms.Position = 0;

            return InternalUploadMessage(mailbox, mailmessage, ms, flags, message.Date);
        }

        /// <summary>
        /// Sends APPEND with the mailbox name in modified UTF-7, the flag list, the internal date
        /// and the stream as a literal, and returns the new message id. The id is only read when
        /// both the server-supported and the client-enabled extension masks have bit 1; otherwise a
        /// successful append returns null. With the bit set, the APPENDUID data in the OK line must
        /// hold a UID validity and a UID, both non-zero, e.g. APPENDUID 38505 3955 gives the id
        /// built from those two numbers.
        /// </summary>
        string InternalUploadMessage(string mailbox, MailMessage mailmessage, Stream input,
            ImapMessageFlags flags, MailDateTime internalDate)
        {
            if (null == mailbox)
            {
                throw new ArgumentNullException("mailbox");
            }
            if (0 >= mailbox.Length)
            {
                throw new ArgumentException("String cannot have zero length.", "mailbox");
            }
            if (null == input)
            {
                throw new ArgumentNullException("input");
            }

            string dateTime;
            dateTime = ImapComUtil.ConvertToImapDateTime(internalDate);
            StringBuilder fstring;
            fstring = ImapComUtil.ConvertToStringBuilder(flags);
            ImapResponse resp;
            resp = RunCommand("APPEND", mailmessage,
                ImapComUtil.ToModUtf7(mailbox), fstring, dateTime, input);

            if (0 == (((int) _serverSupportedExts) & 1
                & ((int) _clientEnabledExts)))
            {
                // no "UIDPLUS" exists
                return null;
            }

            string line;
            line = resp.GetImapResponseInLine("OK", "APPENDUID").Parameters;
            if (null == line)
            {
                throw new ImapException(string.Format(CultureInfo.InvariantCulture,
                    "Missing expected '{0}' response.", "APPENDUID"), MailClientExceptionStatus.InvalidResponse);
            }

            ImapItem list;
            list = ImapItem.ConvertFrom(line, resp, _selectedEncoding);
            if (2 > list.ChildNodes)
            {
                throw new ImapException("Unable to parse server response.",
                    MailClientExceptionStatus.InvalidResponse);
            }

            uint uidValidity;
            uint uniqueId;
            uidValidity = ImapComUtil.ConvertToUInt32(list.GetStrNode(0), 0);
            uniqueId = ImapComUtil.ConvertToUInt32(list.GetStrNode(1), 0);

            if (0 == uidValidity || 0 == uniqueId)
            {
                throw new ImapException("Unable to parse server response.",
                    MailClientExceptionStatus.InvalidResponse);
            }

            return ImapMessageIdSet.IntGetUniqueId(uidValidity, uniqueId);
        }

        /// <summary>
        /// Writes length bytes from the stream to the socket, reading 4096 bytes at a time, with
        /// upload progress only when reportProgress is set. A stream that ends early throws
        /// InvalidOperationException. Each batch is written by repeated Send calls until none of it
        /// is left, checking for abort before each call, and progress counts only bytes actually
        /// sent. The transfer state is reset in finally even on failure, but the command event for
        /// the data is raised only after a full transfer.
        /// </summary>
        private void TransferImapBuf(MailMessage message, Stream stream,
            int length, bool reportProgress)
        {
            if (reportProgress)
            {
                ChangeImapTranState(message, stream, MailClientTransferState.Uploading, length);
            }

            try
            {
                int bytesTotal;
                bytesTotal = 0;

                byte[] buffer;
                buffer = new byte[4096];

                while (bytesTotal < length)
                {
                    ZeroTimeoutCounting();

                    int bytesBatch;
                    bytesBatch = stream.Read(buffer, 0,
                        Math.Min(4096, length - bytesTotal));
                    if (0 == bytesBatch)
                    {
                        throw new InvalidOperationException("Not enough data in a stream.");
                    }

                    int bytesOffset;
                    bytesOffset = 0;
                    while (0 < bytesBatch)
                    {
                        if (_isAborting)
                        {
                            throw new ImapException("The operation was aborted.",
                                MailClientExceptionStatus.OperationCancelled);
                        }

                        int sent;
                        sent = _ptrSocket.Send(buffer, bytesOffset, bytesBatch);

                        bytesOffset += sent;
                        bytesBatch -= sent;
                        bytesTotal += sent;

                        if (reportProgress)
                        {
                            OnProgress(new ImapProgressEventArgs(_imapTransferState,
                                bytesTotal, sent, (int) length, message, stream));
                        }
                    }
                }
            }
            finally
            {
                if (reportProgress)
                {
                    ChangeImapTranState(message, stream, MailClientTransferState.None, 0);
                }
            }

            InvokeCommandResponseEvent((int) length);
        }

        /// <summary>
        /// Blocks until the async operation completes, waking every 50 milliseconds so CheckTimeout
        /// can run between waits.
        /// </summary>
        internal void AsyncCompletionWait(IAsyncResult result)
        {
            while (!result.AsyncWaitHandle.WaitOne(50, true))
            {
                CheckTimeout();
            }
        }

        /// <summary>
        /// Builds and sends a tagged command and returns the tag for ReadResponse to match. The
        /// client must be Idle, and data that arrived unasked is read and handled first with a null
        /// command. Parameters are joined with spaces, and Lb and Rb mark brackets. Strings are
        /// quoted or sent as literals, while streams and byte arrays are always literals. Each
        /// literal header goes out as its own line with the payload after it, and the text after
        /// the last literal goes out in the final line.
        /// </summary>
        string IntSendCommandToServer(MailMessage message, string command, params object[] parameters)
        {
            switch (_imapState)
            {
                case MailClientState.Idle:
                    break;

                case MailClientState.Disposed:
                    throw new ObjectDisposedException(Name);

                default:
                    throw new InvalidOperationException("Cannot send command to the server "
                        + "because the response for previous one was not received.");
            }

            {
                ImapResponse response;
                // Polling only: null comes back when nothing is waiting.
                response = ReadResponse(command, ImapResponseType.Available, null, false);
                if (null != response)
                {
                    HandleImapResponse(null, response);
                }
            }

            StringBuilder sb;
            sb = new StringBuilder();
            string tag;
            tag = UniqueCommandId;
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1}", tag, command);

            // Lb sets this so no space follows the opening bracket, and Rb removes the space added
            // before it. E.g. STORE with 1, FLAGS, Lb, \Seen, Rb builds the tag followed by STORE
            // 1 FLAGS (\Seen).
            bool specialInsteadOfSpace;
            specialInsteadOfSpace = false;

            for (int i = 0; i < parameters.Length; i++)
            {
                if (false == specialInsteadOfSpace)
                {
                    sb.Append(' ');
                }
                else
                {
                    specialInsteadOfSpace = false;
                }

                object param;
                param = parameters[i];

                CustomString custom;
                custom = (param as CustomString);
                if (CustomString.Lb == custom)
                {
                    sb.Append('(');
                    specialInsteadOfSpace = true;
                }
                else if (CustomString.Rb == custom)
                {
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(')');
                }
                else
                {
                    string tstr;
                    tstr = (param as string);
                    byte[] bytes;
                    Stream stream;
                    stream = null;
                    bool reportProgress;
                    if (null != tstr)
                    {
                        reportProgress = false;
                        // Strings over 1024 characters, and shorter ones for which
                        // WithQuotesIfNeeded returns null, are sent as a literal of their bytes in
                        // the selected encoding without upload progress. Other strings are sent in
                        // the form it returns.
                        if (1024 < tstr.Length)
                        {
                            stream = new MemoryStream(_selectedEncoding.GetBytes(tstr), false);
                            tstr = null;
                        }
                        else
                        {
                            string tmp;
                            tmp = ImapComUtil.WithQuotesIfNeeded(tstr);
                            if (null == tmp)
                            {
                                stream = new MemoryStream(_selectedEncoding.GetBytes(tstr), false);
                                tstr = null;
                            }
                            else
                            {
                                tstr = tmp;
                            }
                        }
                    }
                    else
                    {
                        // For non-string values, streams are used as given, byte arrays are
                        // wrapped, and anything else is sent as its ToString text, with an empty
                        // text sent as a pair of double quotes.
                        reportProgress = true;
                        stream = (param as Stream);
                        if (null == stream)
                        {
                            bytes = (param as byte[]);
                            if (null != bytes)
                            {
                                stream = new MemoryStream(bytes, false);
                            }
                        }
                        if (null == stream)
                        {
                            tstr = param.ToString();
                            if (0 == tstr.Length)
                            {
                                tstr = "\"\"";
                            }
                        }
                    }

                    if (null == stream)
                    {
                        sb.Append(tstr);
                    }
                    else
                    {
                        long length;
                        length = stream.Length;
                        // The literal size and the transfer count are handled as int, so longer
                        // streams are refused here.
                        if (length > int.MaxValue)
                        {
                            throw new ImapException("Stream is too long.", MailClientExceptionStatus.OperationFailed);
                        }

                        sb.Append('{');
                        sb.Append(length);

                        // Unless both masks have bit 2, the synchronizing form is used: the line
                        // up to {n} is sent and the payload waits for the server's continuation. A
                        // tagged reply instead ends that wait, and a NO or BAD then throws from
                        // HandleImapResponse. After the continuation the state is set back to
                        // Sending. With bit 2, the {n+} form is sent and the payload follows at
                        // once.
                        if (0 == (((int) _serverSupportedExts) & 2
                           & ((int) _clientEnabledExts)))
                        {
                            sb.Append("}");
                            IntSendALine(sb.ToString(), null);
                            // The header line is sent and sb emptied, so the remaining parameters
                            // follow the literal bytes and end in the final line.
                            sb.Length = 0;

                            ImapResponse imapResponse;
                            imapResponse = ReadResponse(command, ImapResponseType.Continuation, tag, false);
                            HandleImapResponse(null, imapResponse);
                            ChangeImapConnState(MailClientState.Sending);
                        }
                        else
                        {
                            sb.Append("+}");
                            IntSendALine(sb.ToString(), null);
                            sb.Length = 0;
                        }

                        TransferImapBuf(message, stream, (int) length, reportProgress);
                    }
                }
            }

            // Sends what follows the last literal, or the whole command when no literal was
            // needed; when a literal came last this is just the line break.
            IntSendALine(sb.ToString(), null);

            return tag;
        }

        private void IntSendALine(string line)
        {
            IntSendALine(line, null);
        }

        /// <summary>
        /// Encodes the line plus CRLF in the selected encoding and sends it in one call. The client
        /// is Sending during the write and Reading afterwards, which ReadResponse requires. When
        /// reportLine is given, it is logged and raised in place of the sent text. Connection
        /// failures are handled as in ProcessALine.
        /// </summary>
        private void IntSendALine(string line, string reportLine)
        {
            try
            {
                ChangeImapConnState(MailClientState.Sending);
                ZeroTimeoutCounting();

                byte[] bytes;
                bytes = _selectedEncoding.GetBytes(line + "\r\n");

                _ptrSocket.SendSingleLine(bytes);

                if (null != reportLine)
                {
                    InvokeCommandResponseEvent(reportLine);
                }
                else
                {
                    InvokeCommandResponseEvent(line);
                }
                ChangeImapConnState(MailClientState.Reading);
            }
            catch (ImapException x)
            {
                if (x.Status == MailClientExceptionStatus.ConnectionClosed)
                {
                    CloseConn();
                }
                throw;
            }
            catch (SocketException x)
            {
                CloseConn();
                throw new ImapException(x.Message, x, MailClientExceptionStatus.SocketError);
            }
        }

        [UltimateEntityAttribute]
        internal static string ValidateMethods()
        {
            return MethodsValidator.Validate(typeof(ImapClientMethodList));
        }

        #region Async Init

        /// <summary>
        /// Starts a method on an AsyncResultEx and records it as the one running operation. Unlike
        /// AsyncBeginLck, a set lock or a pending operation throws even on the same thread. Start
        /// runs while _objSync is held, so an AsyncBeginLck call arriving meanwhile waits until
        /// _objAsync and _asyncLocked are both set. The returned result is the stored _objAsync.
        /// </summary>
        IAsyncResult BeginAsync(AsyncCallback callback, object state, MethodInfo method, params object[] parameters)
        {
            lock (_objSync)
            {
                if (_asyncLocked)
                {
                    throw new ImapException("Another operation is pending.", MailClientExceptionStatus.NotFinished);
                }

                if (null != _objAsync)
                {
                    throw new ImapException("Another operation is pending.", MailClientExceptionStatus.NotFinished);
                }

                if (_imapState == MailClientState.Disposed)
                {
                    throw new ObjectDisposedException(Name, "Imap object was disposed.");
                }

                AsyncResultEx ax;
                ax = new AsyncResultEx(this, method, callback, state, parameters);

                ax.Start();

                _objAsync = ax;
                _asyncLocked = true;

                return _objAsync;
            }
        }

        #endregion
    }
}
