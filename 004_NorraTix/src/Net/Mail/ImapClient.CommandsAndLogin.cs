/*
 * Runs IMAP commands over a single connection. Public calls such as upload, subscribe and deselect
 * take the object lock with AsyncBeginLck, require a connected and authenticated session, and send
 * a tagged command and read its response. They pass any exception through HandleImapException and
 * release the lock with AsyncEndLck in a finally block. The private login routines carry out LOGIN
 * and the AUTHENTICATE exchanges for LOGIN, CRAM-MD5, DIGEST-MD5, PLAIN, EXTERNAL and SSPI-based
 * NTLM or GSSAPI, each alternating base64 lines with server continuations. Capability parses the
 * capability text into extension flags and usable login methods, which ParseExts later reads back
 * from the stored text, and message fetching builds a FETCH item list from a field bitmask and
 * retries missing messages once.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;

using System.Collections;
using System.Text.RegularExpressions;
using NorraTix.Security.Cryptography;
using NorraTix.Net.Sspi;
using System.Net.Sockets;
using NorraTix.Net;


namespace NorraTix.Net.Mail
{
    /// <summary>
    /// Represents an IMAP mail client.
    /// </summary>
    ///
    public partial class ImapClient : Component
    {
        /// <summary>
        /// Uploads a raw e-mail message to a specified mailbox.
        /// </summary>
        /// <param name="mailbox">Name of mailbox</param>
        /// <param name="input">Stream containing the raw e-mail message.</param>
        /// <param name="flags">Message flags</param>
        /// <param name="internalDate">Internal date of the message</param>
        ///
        public string UploadRawMessage(string mailbox, Stream input, ImapMessageFlags flags, MailDateTime internalDate)
        {
            // Arguments are checked before any lock is taken, so a bad call fails without touching
            // the connection; an empty mailbox name is rejected separately from null.
            if (mailbox == null)
            {
                throw new ArgumentNullException("mailbox");
            }
            if (mailbox.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "mailbox");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (internalDate == null)
            {
                throw new ArgumentNullException("internalDate");
            }
            // Messages longer than int.MaxValue bytes are refused before any lock is taken;
            // reading Length needs a stream that can report its length.
            if (input.Length > int.MaxValue)
            {
                throw new InvalidOperationException("Stream is too long.");
            }
            else
            {
                // This is the lock pattern the public commands share: take the lock, require a
                // logged-in session, and on failure let HandleImapException see the exception
                // before it is rethrown unchanged. The finally block releases the lock on every
                // path, including the early return.
                AsyncBeginLck();
                try
                {
                    CheckAuthenticated();
                    // No MailMessage is given here, so the upload works from the raw stream
                    // together with the given flags and internal date.
                    return InternalUploadMessage(mailbox, null, input, flags, internalDate);
                }
                catch (Exception ex)
                {
                    HandleImapException(ex);
                    throw;
                }
                finally
                {
                    AsyncEndLck();
                }
            }
        }

        /// <summary>
        /// Marks a mailbox as subscribed.
        /// </summary>
        /// <param name="mailbox">Name of mailbox</param>
        ///
        public void Subscribe(string mailbox)
        {
            if (mailbox == null)
            {
                throw new ArgumentNullException("mailbox");
            }
            if (mailbox.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "mailbox");
            }
            // The mailbox name goes through ImapComUtil.ToModUtf7 before it becomes the SUBSCRIBE
            // argument; locking and the authentication check happen inside LockAndRunCommand.
            LockAndRunCommand("SUBSCRIBE", ImapComUtil.ToModUtf7(mailbox));
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Removes the deletion mark from all messages in the selected mailbox.
        /// </summary>
        ///
        public void UndeleteMessage()
        {
            // ImapMessageIdSet.InternalAllMessageSet addresses every message in the selected
            // mailbox, and Flag is asked to remove only the Deleted flag.
            Flag(ImapMessageIdSet.InternalAllMessageSet, ImapFlagModifier.Remove, ImapMessageFlags.Deleted, null);
        }

        /// <summary>
        /// Removes the deletion mark from multiple messages.
        /// </summary>
        ///<param name="messageSet">Message set</param>
        ///
        public void UndeleteMessage(ImapMessageIdSet messageSet)
        {
            Flag(messageSet, ImapFlagModifier.Remove, ImapMessageFlags.Deleted, null);
        }

        /// <summary>
        /// Removes the deletion mark from a message.
        /// </summary>
        /// <param name="sequenceNumber">Sequence number of the message</param>
        ///
        public void UndeleteMessage(int sequenceNumber)
        {
            // The int overload addresses the message by sequence number, while the string overload
            // below builds the set from an IMAP UID, so the same number can select different
            // messages in the two.
            Flag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), ImapFlagModifier.Remove, ImapMessageFlags.Deleted, null);
        }

        /// <summary>
        /// Removes the deletion mark from a message.
        /// </summary>
        /// <param name="uniqueId">Unique id (IMAP UID) of the message</param>
        ///
        public void UndeleteMessage(string uniqueId)
        {
            Flag(ImapMessageIdSet.ConstructMessageSet(uniqueId), ImapFlagModifier.Remove, ImapMessageFlags.Deleted, null);
        }

        // Exit asynchronous operation, remove locks.
        private void AsyncEndLck()
        {
            // Notifications are raised before the lock is taken, so event handlers do not run
            // while _objSync is held.
            InvokeNotificationReceivedEvent();
            lock (_objSync)
            {
                // The flags are cleared only when no asynchronous operation object is pending;
                // otherwise they are left as they are. Ending an unlocked client throws, except
                // when the state is Disconnected.
                if (_objAsync == null)
                {
                    if (!_asyncLocked && _imapState != MailClientState.Disconnected)
                    {
                        TraceLog(TraceEventType.Error, LogCategory.Info, "ImapClient object is not locked.");
                        throw new InvalidOperationException("ImapClient object is not locked.");
                    }
                    _asyncLocked = false;
                    _isAborting = false;
                }
            }
        }

        /// <summary>
        /// Deselects the currently selected mailbox.
        /// </summary>
        ///
        public void Deselect()
        {
            Deselect(false);
        }

        /// <summary>
        /// Deselects the currently selected mailbox.
        /// </summary>
        /// <param name="purgeDeleted">Purge all messages marked as deleted in current mailbox</param>
        ///
        public void Deselect(bool purgeDeleted)
        {
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                // Deselecting when no mailbox is selected is an error rather than a no-op.
                if (_workingMailbox == null)
                {
                    throw new InvalidOperationException("No mailbox is selected.");
                }
                // Only the purge case talks to the server: CLOSE removes messages flagged Deleted
                // and closes the mailbox. Without purging, nothing is sent and only the local
                // selection is forgotten.
                if (purgeDeleted)
                {
                    RunCommand("CLOSE", null);
                }
                // This line runs only after CLOSE succeeds; if CLOSE throws, _workingMailbox keeps
                // the old mailbox.
                _workingMailbox = null;
            }
            catch (Exception ex)
            {
                HandleImapException(ex);
                throw;
            }
            finally
            {
                AsyncEndLck();
            }
        }

        /// <summary>
        /// Unsubscribes a mailbox.
        /// </summary>
        /// <param name="mailbox">Name of mailbox</param>
        ///
        public void Unsubscribe(string mailbox)
        {
            if (mailbox == null)
            {
                throw new ArgumentNullException("mailbox");
            }
            if (mailbox.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "mailbox");
            }
            LockAndRunCommand("UNSUBSCRIBE", ImapComUtil.ToModUtf7(mailbox));
        }

        private void ClearTextAuth(string userName, string password)
        {
            // The credentials are sent as the two arguments of one LOGIN command, with no
            // continuation exchange.
            RunCommand("LOGIN", null, userName, password);
        }

        private void LoginExternal(string identity)
        {
            // A null identity is sent as an empty-string argument; otherwise the given identity is
            // the argument.
            if (identity == null)
            {
                RunCommand("AUTHENTICATE", null, "EXTERNAL", "");
            }
            else
            {
                RunCommand("AUTHENTICATE", null, "EXTERNAL", identity);
            }
        }

        private void LoginAuth(string userName, string password)
        {
            // The LOGIN exchange has three steps. The server prompts with a continuation and the
            // client answers with the base64 user name. After a second continuation the client
            // sends the base64 password, and the tagged completion is then checked under the
            // AUTHENTICATE name.
            string commandString = IntSendCommandToServer(null, "AUTHENTICATE", "LOGIN");
            ImapResponse response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
            HandleImapResponse(null, response);
            // Both values are encoded with _selectedEncoding before base64, so non-ASCII names
            // depend on that encoding; for example 'bob' becomes 'Ym9i'.
            byte[] rawUserName = _selectedEncoding.GetBytes(userName);
            userName = Convert.ToBase64String(rawUserName, 0, rawUserName.Length);
            IntSendALine(userName);
            response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
            HandleImapResponse(null, response);
            byte[] rawPassword = _selectedEncoding.GetBytes(password);
            password = Convert.ToBase64String(rawPassword, 0, rawPassword.Length);
            // The second argument is a run of '*' as long as the base64 password. For example,
            // 'cGFzc3dk' gets eight asterisks, so that parameter never receives the password text.
            IntSendALine(password, "".PadRight(password.Length, '*'));
            response = ReadResponse("AUTHENTICATE", ImapResponseType.Command, commandString, false);
            HandleImapResponse("AUTHENTICATE", response);
        }

        private void Md5CramAuth(string userName, string password)
        {
            string commandString = IntSendCommandToServer(null, "AUTHENTICATE", "CRAM-MD5");
            ImapResponse response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
            HandleImapResponse(null, response);
            // The continuation text is the base64 challenge. It is decoded to bytes, turned into a
            // string with _selectedEncoding, and turned back into bytes before hashing.
            byte[] challengeRaw = Convert.FromBase64String(response.ResponseDescription);
            string challenge = _selectedEncoding.GetString(challengeRaw, 0, challengeRaw.Length);
            // The hash comes from Md5CramCrypt built from the password bytes.
            // BitConverter.ToString yields uppercase pairs joined by dashes, so bytes 0xAB, 0x01
            // give 'AB-01', which becomes 'ab01'. The line sent is base64 of the user name, a
            // space and that hex string.
            Md5CramCrypt crypto = new Md5CramCrypt(_selectedEncoding.GetBytes(password));
            byte[] rawCredentials = _selectedEncoding.GetBytes(userName + " " + BitConverter.ToString(crypto.GetHash(_selectedEncoding.GetBytes(challenge))).Replace("-", "").ToLower(CultureInfo.InvariantCulture));
            string credentials = Convert.ToBase64String(rawCredentials, 0, rawCredentials.Length);
            IntSendALine(credentials);
            // Only one client line is needed; the next reply must be the tagged completion.
            response = ReadResponse("AUTHENTICATE", ImapResponseType.Command, commandString, false);
            HandleImapResponse("AUTHENTICATE", response);
        }

        private void Md5DigestAuth(string userName, string password)
        {
            try
            {
                string commandString = IntSendCommandToServer(null, "AUTHENTICATE", "DIGEST-MD5");
                ImapResponse response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
                HandleImapResponse(null, response);
                // The first continuation holds the server's challenge. Md5DigestCrypt is built
                // from it with the string "imap" and produces the response line sent next.
                Md5DigestCrypt crypto = new Md5DigestCrypt(response.ResponseDescription, "imap");
                string hash = crypto.EncDigestMd5(userName, password);
                IntSendALine(hash);
                response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
                HandleImapResponse(null, response);
                // The server's second continuation is verified by CheckResponse; a mismatch aborts
                // with OperationFailed before the closing empty line is sent.
                if (!crypto.CheckResponse(response.ResponseDescription))
                {
                    throw new ImapException("Bad DIGEST-MD5 response was received from the server.", MailClientExceptionStatus.OperationFailed);
                }
                // An empty line answers the verified server reply, after which the tagged
                // completion is read.
                IntSendALine("");
                response = ReadResponse("AUTHENTICATE", ImapResponseType.Command, commandString, false);
                HandleImapResponse("AUTHENTICATE", response);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // A CryptographicException from the digest code is rewrapped as an ImapException
                // with status OperationFailed, keeping the original as the inner exception.
                throw new ImapException(ex.Message, ex, MailClientExceptionStatus.OperationFailed);
            }
        }

        private void LoginSspi(MailClientAuthenticationMethod method, string userName, string password, GssApiAuthenticationInfo info)
        {
            SspiAuthentication auth = null;
            try
            {
                string mechanism;
                // SaslNtlm uses the NTLM package directly, with the server name as target, native
                // data representation and no extra context requirements. Every other method goes
                // through the GSSAPI branch.
                if (method == MailClientAuthenticationMethod.SaslNtlm)
                {
                    auth = new SspiAuthentication(SspiSecurityPackage.Ntlm, SspiDataRepresentation.SecurityNativeDrep, _serverName, SspiSecurityContextRequirements.None, userName, password, null);
                    mechanism = "NTLM";
                }
                else
                {
                    // Without explicit info, a GssApiAny info is built from the user name and
                    // password with no domain; its Mechanism then picks the package below.
                    if (info == null)
                    {
                        info = GssApiAuthenticationInfo.Create(SspiAuthenticationMethod.GssApiAny, null, userName, password, null);
                    }
                    SspiSecurityPackage package;
                    // Only the exact strings 'Kerberos' and 'NTLM' select those packages; any
                    // other value, including null, falls back to Negotiate.
                    switch (info.Mechanism)
                    {
                        case "Kerberos":
                            package = SspiSecurityPackage.Kerberos;
                            break;
                        case "NTLM":
                            package = SspiSecurityPackage.Ntlm;
                            break;
                        default:
                            package = SspiSecurityPackage.Negotiate;
                            break;
                    }
                    string targetName = info.TargetName;
                    // User name, password and domain are taken from info, so they replace the
                    // method's own arguments whenever info was passed in.
                    userName = info.UserName;
                    password = info.Password;
                    string domain = info.Domain;
                    // Kerberos or Negotiate without a target get a built service name; for
                    // example, _serverName 'srv1' gives 'imap/srv1'. NTLM keeps a null target.
                    if (targetName == null && package != SspiSecurityPackage.Ntlm)
                    {
                        targetName = "imap/" + _serverName;
                    }
                    auth = new SspiAuthentication(package, SspiDataRepresentation.SecurityNetworkDrep, targetName, SspiSecurityContextRequirements.Integrity | SspiSecurityContextRequirements.Connection, userName, password, domain);
                    // The AUTHENTICATE mechanism is 'GSSAPI' for every package in this branch,
                    // including NTLM chosen through info.
                    mechanism = "GSSAPI";
                }
                string commandString = IntSendCommandToServer(null, "AUTHENTICATE", mechanism);
                ImapResponse response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
                HandleImapResponse(null, response);
                // In the token loop, the first call gets null input, and each output token is sent
                // base64-encoded, or as an empty line when there is none. While the context is not
                // final, the server must answer with a continuation whose base64 text feeds the
                // next call. Once final, a further continuation keeps the loop going, and the
                // tagged completion ends it.
                byte[] inputServer = null;
                while (true)
                {
                    bool final;
                    byte[] buffer = auth.GetNextMessage(inputServer, out final);
                    if (buffer != null)
                    {
                        IntSendALine(Convert.ToBase64String(buffer, 0, buffer.Length));
                    }
                    else
                    {
                        IntSendALine("");
                    }
                    if (!final)
                    {
                        response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
                        HandleImapResponse("AUTHENTICATE", response);
                        inputServer = Convert.FromBase64String(response.ResponseDescription);
                    }
                    else
                    {
                        response = ReadResponse("AUTHENTICATE", ImapResponseType.CommandOrContinuation, commandString, false);
                        HandleImapResponse("AUTHENTICATE", response);
                        if (response.ResponseType == ImapResponseType.Command)
                        {
                            return;
                        }
                        inputServer = Convert.FromBase64String(response.ResponseDescription);
                    }
                }
            }
            finally
            {
                // Once created, the SSPI context is disposed on every exit, including failures in
                // the middle of the exchange.
                if (auth != null)
                {
                    auth.Dispose();
                }
            }
        }

        private void PlainAuth(string userName, string password)
        {
            string commandString = IntSendCommandToServer(null, "AUTHENTICATE", "PLAIN");
            ImapResponse response = ReadResponse("AUTHENTICATE", ImapResponseType.Continuation, commandString, false);
            HandleImapResponse(null, response);
            // The PLAIN message is NUL, user name, NUL, password, with an empty authorization
            // identity before the first NUL. For example, user 'bob' and password 'pw' give the
            // seven characters \0bob\0pw before encoding and base64.
            byte[] buffer = _selectedEncoding.GetBytes(Convert.ToChar(0) + userName + Convert.ToChar(0) + password);
            string authentification = Convert.ToBase64String(buffer, 0, buffer.Length);
            // As with LOGIN, the second argument is a same-length run of '*' rather than the
            // encoded credentials.
            IntSendALine(authentification, "".PadRight(authentification.Length, '*'));
            response = ReadResponse("AUTHENTICATE", ImapResponseType.Command, commandString, false);
            HandleImapResponse("AUTHENTICATE", response);
        }

        private void Capability(string extensions)
        {
            // A null argument makes the method send CAPABILITY and use the parameters of the
            // untagged CAPABILITY line, failing with InvalidResponse if they are absent. A
            // non-null argument is used as given.
            if (extensions == null)
            {
                extensions = RunCommand("CAPABILITY", null).GetImapResponseInLine("CAPABILITY", null).Parameters;
                if (extensions == null)
                {
                    throw new ImapException(String.Format(CultureInfo.InvariantCulture, "Missing expected '{0}' response.", "CAPABILITY"), MailClientExceptionStatus.InvalidResponse);
                }
            }
            // _rawExts must be set before the ParseExts calls below, since ParseExts searches this
            // field.
            _rawExts = extensions;
            ImapExtensions exts = ImapExtensions.None;
            // ParseExts returns null only when the token is absent; a bare token such as IDLE
            // yields an empty string, so presence is tested with != null. The argument is a regex
            // fragment, which is why the plus in LITERAL+ is escaped.
            if (ParseExts("UIDPLUS") != null)
            {
                exts |= ImapExtensions.UniqueIdPlus;
            }
            if (ParseExts("IDLE") != null)
            {
                exts |= ImapExtensions.Idle;
            }
            if (ParseExts("LITERAL\\+") != null)
            {
                exts |= ImapExtensions.LiteralPlus;
            }
            if (ParseExts("XLIST") != null)
            {
                exts |= ImapExtensions.Xlist;
            }
            _serverSupportedExts = exts;

            ArrayList servAuthMethods = new ArrayList();
            // RegularClearText is offered only when LOGINDISABLED is absent, and _disableLogin
            // records the same fact.
            if (ParseExts("LOGINDISABLED") != null)
            {
                _disableLogin = true;
            }
            else
            {
                servAuthMethods.Add(MailClientAuthenticationMethod.RegularClearText);
                _disableLogin = false;
            }
            string authMethods = ParseExts("AUTH");
            if (authMethods != null)
            {
                // ParseExts joins every AUTH= value with spaces, and padding plus uppercasing lets
                // each test match whole names only. For example, 'plain cram-md5' becomes ' PLAIN
                // CRAM-MD5 ', which matches PLAIN and CRAM-MD5 but not LOGIN.
                authMethods = " " + authMethods.ToUpper(CultureInfo.InvariantCulture) + " ";
                if (authMethods.IndexOf(" CRAM-MD5 ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslCramMd5);
                }
                if (authMethods.IndexOf(" DIGEST-MD5 ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslDigestMd5);
                }
                if (authMethods.IndexOf(" PLAIN ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslPlain);
                }
                if (authMethods.IndexOf(" LOGIN ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslLogin);
                }
                if (authMethods.IndexOf(" EXTERNAL ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.External);
                }
                if (authMethods.IndexOf(" NTLM ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslNtlm);
                }
                if (authMethods.IndexOf(" GSSAPI ") >= 0)
                {
                    servAuthMethods.Add(MailClientAuthenticationMethod.SaslKerberosGssApi);
                }
            }
            // Methods appear in this fixed order whatever order the server lists them in.
            // _lstAuthTypesEx is a separate array, so changing elements of one does not change the
            // other.
            _lstAuthTypes = (MailClientAuthenticationMethod[])servAuthMethods.ToArray(typeof(MailClientAuthenticationMethod));
            _lstAuthTypesEx = (MailClientAuthenticationMethod[])_lstAuthTypes.Clone();
            // A PREAUTH token in the capability text marks the session authenticated without any
            // login command.
            if (ParseExts("PREAUTH") != null)
            {
                _isAuthenticated = true;
            }
        }

        private void CheckAuthenticated()
        {
            // Connection is checked first, so a disconnected client gets InvalidOperationException
            // and a connected but unauthenticated one gets ImapException.
            CheckConnected();
            if (!_isAuthenticated)
            {
                throw new ImapException("The operation cannot be performed before a successful login.", MailClientExceptionStatus.OperationFailed);
            }
        }

        private void CheckConnected()
        {
            if (!_isConnected)
            {
                throw new InvalidOperationException("Not connected to the server.");
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the ImapClient and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
        ///
        protected override void Dispose(bool disposing)
        {
            // The switch to Disposed happens under _objSync, and a repeated Dispose finds it
            // already set and raises no second StateChanged event. The event handler runs while
            // the lock is held.
            lock (_objSync)
            {
                if (_imapState != MailClientState.Disposed)
                {
                    MailClientState prevState = _imapState;
                    _imapState = MailClientState.Disposed;
                    OnStateChanged(new MailClientStateChangedEventArgs(prevState, MailClientState.Disposed));
                }
            }
            // Explicit disposal closes the connection; the finalizer path only resets fields
            // through ZeroVars and does not call CloseConn.
            if (disposing)
            {
                CloseConn();
            }
            else
            {
                ZeroVars();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs single IMAP command without processing IMAP item views.
        /// </summary>
        ///
        private ImapResponse RunCommand(string command, MailMessage message, params object[] parameters)
        {
            // Sends the command with its parameters, reads until the tagged completion for that
            // command string and lets HandleImapResponse judge the result.
            string commandString = IntSendCommandToServer(null, command, parameters);
            ImapResponse response = ReadResponse(command, ImapResponseType.Command, commandString, false);
            HandleImapResponse(command, response);
            return response;
        }

        private ImapResponse RunCommand(bool throwOnError, string command, params object[] parameters)
        {
            string commandString = IntSendCommandToServer(null, command, parameters);
            ImapResponse response = ReadResponse(command, ImapResponseType.Command, commandString, false);
            // Works like the other overload, except that throwOnError is handed to
            // HandleImapResponse.
            HandleImapResponse(command, response, throwOnError);
            return response;
        }

        /// <summary>
        /// Locks the object, runs single IMAP command.
        /// </summary>
        ///
        private ImapResponse LockAndRunCommand(string command, params object[] parameters)
        {
            // Wraps RunCommand in the public-command lock pattern, so simple commands such as
            // SUBSCRIBE need only validate their arguments.
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                return RunCommand(command, null, parameters);
            }
            catch (Exception ex)
            {
                HandleImapException(ex);
                throw;
            }
            finally
            {
                AsyncEndLck();
            }
        }

        // Sends a FETCH or UID FETCH command and reads the response
        private ImapResponse ProcessImapResponse(ImapMessageIdSet messageSet, int fields, uint validity, bool ignoreMissingMessages, string partial)
        {
            StringBuilder lstHeaderFields;
            // These are equality tests, not bit tests. A fields value of exactly 536870912
            // requests only the header section with BODY.PEEK, which does not set the Seen flag,
            // and UID is added when the set is addressed by UID.
            if (fields == 536870912)
            {
                lstHeaderFields = messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId ? new StringBuilder("(UID BODY.PEEK[HEADER])") : new StringBuilder("(BODY.PEEK[HEADER])");
            }
            else if (fields == 268435456)
            {
                // A fields value of exactly 268435456 fetches the whole message, and PEEK is added
                // only when _dontSetSeenFlagWhenGettingMessages is set. A partial string gives
                // origin and length; for example, '0.100' without PEEK yields '(BODY[]<0.100>)'.
                StringBuilder builder = new StringBuilder();
                builder.Append('(');
                if (messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId)
                {
                    builder.Append("UID ");
                }
                builder.Append("BODY");
                if (_dontSetSeenFlagWhenGettingMessages)
                {
                    builder.Append(".PEEK");
                }
                builder.Append("[]");
                if (partial != null)
                {
                    builder.Append('<');
                    builder.Append(partial);
                    builder.Append('>');
                }
                builder.Append(')');
                lstHeaderFields = builder;
            }
            else
            {
                // Otherwise fields is a bitmask and each item ends with a space. For fields 14
                // (bits 2, 4 and 8), the builder holds '(UID RFC822.SIZE FLAGS ' and the last
                // space is then overwritten with ')'.
                StringBuilder builder = new StringBuilder();
                builder.Append('(');
                if ((fields & 2) == 2 || messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId)
                {
                    builder.Append("UID ");
                }
                if ((fields & 4) == 4)
                {
                    builder.Append("RFC822.SIZE ");
                }
                if ((fields & 8) == 8)
                {
                    builder.Append("FLAGS ");
                }
                if ((fields & 16) == 16)
                {
                    builder.Append("INTERNALDATE ");
                }
                // 799 contains every bit of 287 plus 512, so the header test must come first. A
                // value passing it would also pass the ENVELOPE test, and only one of the two
                // items is requested.
                if ((fields & 799) == 799)
                {
                    builder.Append("BODY.PEEK[HEADER] ");
                }
                else if ((fields & 287) == 287)
                {
                    builder.Append("ENVELOPE ");
                }
                if ((fields & 1024) == 1024 || (fields & 2048) == 2048)
                {
                    builder.Append("BODY ");
                }
                // If no bit added an item, the builder holds only '('. Adding RFC822.SIZE keeps
                // the list non-empty and supplies the trailing space that the next line replaces.
                if (builder.Length == 1)
                {
                    builder.Append("RFC822.SIZE ");
                }
                builder[builder.Length - 1] = ')';
                lstHeaderFields = builder;
            }
            // The sequence is built with the mailbox's validity value, and UID FETCH is used
            // whenever the set is addressed by UID.
            StringBuilder sequence = messageSet.IntGetSequence(validity);
            string command = messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId ? "UID FETCH" : "FETCH";
            string commandString = IntSendCommandToServer(null, command, sequence, lstHeaderFields);
            ImapResponse response = ReadResponse(command, ImapResponseType.Command, commandString, false);
            bool throwErr = true;
            // With ignoreMissingMessages, a NO carrying exactly this server text is accepted
            // instead of thrown; a NO with any other wording still throws.
            if (ignoreMissingMessages)
            {
                if (response.ResponseCode == ImapResponseCode.No && response.ResponseDescription == "Some messages in the mailbox had previously been expunged and could not be returned.")
                {
                    throwErr = false;
                }
            }
            HandleImapResponse(command, response, throwErr);
            return response;
        }

        // Processes a specified message list
        private void ProcessMessageList(ImapMessageCollection list, ImapMessageIdSet messageSet, int fields, uint validity, bool ignoreMissingMessages, string partial, long partialOffset)
        {
            // The first FETCH is parsed into list, and RemoveMissingMessages returns either null
            // or a set that is fetched once more. If it returns a set again after that single
            // retry, the method throws unless ignoreMissingMessages is set.
            ImapResponse response = ProcessImapResponse(messageSet, fields, validity, ignoreMissingMessages, partial);
            ProcessImapMessageCollection(list, response, fields, validity, _selectedEncoding, partialOffset);
            messageSet = list.RemoveMissingMessages(fields);
            if (messageSet != null)
            {
                response = ProcessImapResponse(messageSet, fields, validity, ignoreMissingMessages, partial);
                ProcessImapMessageCollection(list, response, fields, validity, _selectedEncoding, partialOffset);
            }
            messageSet = list.RemoveMissingMessages(fields);
            if (messageSet != null && !ignoreMissingMessages)
            {
                throw new ImapException("One or more messages missing.", MailClientExceptionStatus.InvalidResponse);
            }
        }

        // Parses additional content for item views
        private void ProcessItemViews(ImapMessageCollection list, int fields)
        {
            // Runs only when bit 1024 of fields is set. Each part whose subtype is exactly 'plain'
            // or 'html' (case-sensitive) gets its own FETCH BODY[section] by sequence number, so a
            // message with two such parts costs two extra round trips.
            if ((fields & 1024) == 1024)
            {
                TraceLog(TraceEventType.Verbose, LogCategory.Info, "Start processing Imap items");
                StringBuilder lstHeaderFields = new StringBuilder();
                for (int i = 0; i < list.Count; i++)
                {
                    ImapMessage message = list[i];
                    int sequenceId = message.SequenceNumber;
                    TraceLog(TraceEventType.Verbose, LogCategory.Info, "Id#{0} - Msg count{1}", i, message.MessagePartCount);
                    for (int j = 0; j < message.MessagePartCount; j++)
                    {
                        MessagePart item = message.GetMessagePart(j);
                        string subType = item.Subtype;
                        if (subType == null)
                        {
                            TraceLog(TraceEventType.Verbose, LogCategory.Info, "Id#{0}:{1} - has no Subtype", i, j);
                            continue;
                        }
                        if ((subType == "plain" || subType == "html"))
                        {
                            TraceLog(TraceEventType.Verbose, LogCategory.Info, "Id#{0}:{1} - Loading content", i, j);
                            // The builder is reused across parts, so its length is reset before
                            // each command.
                            lstHeaderFields.Length = 0;
                            lstHeaderFields.Append("(BODY[");
                            lstHeaderFields.Append(item.Section);
                            lstHeaderFields.Append("])");
                            ImapResponse response = RunCommand("FETCH", null, sequenceId, lstHeaderFields);
                            ProcessImapMessageWithViews(message, item, response, _selectedEncoding);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This destructor will run only if the Dispose method does not get called.
        /// It gives your object a chance to finalize and clean up unmanaged resources.
        /// It cannot be called from user code, it is automatically invoked by the garbage collector.
        /// </summary>
        ///
        ~ImapClient()
        {
            // On the finalizer path, Dispose(false) resets fields but does not close the
            // connection.
            Dispose(false);
        }

        // Gets information about a single mailbox using the LIST command
        private Mailbox IntGetFolderList(string mailbox, bool throwOnError)
        {
            // Sends LIST with an empty reference and the encoded name; a reply with no LIST line,
            // or one without parameters, yields null instead of a Mailbox.
            ImapResponse response = RunCommand(throwOnError, "LIST", "", ImapComUtil.ToModUtf7(mailbox));
            ImapResponseLine line = response.GetImapResponseInLine("LIST", null);
            if (line == null || line.Parameters == null) return null;
            return Mailbox.ProcessFolder(ImapItem.ConvertFrom(line.Parameters, response, _selectedEncoding), "LIST");
        }

        private SocketException InternalCheckState()
        {
            AsyncBeginLck();
            try
            {
                CheckConnected();
                // Reports a dead connection by returning an exception rather than throwing it.
                // Plain sockets report their own state, and anything other than Connected maps to
                // ConnectionReset.
                INetworkSocket sock = _ptrSocket.NetSocket;
                ProxySocket psock = sock as ProxySocket;
                if (psock == null)
                {
                    SocketState state = sock.GetConnectionState();
                    if (state != SocketState.Connected)
                    {
                        return new SocketException((int)SocketError.ConnectionReset);
                    }
                    return null;
                }
                // For a ProxySocket, a zero-byte non-blocking send probes the underlying Socket.
                // WouldBlock counts as alive, while any other socket error closes the connection
                // and is returned. The blocking mode is restored on the paths that return null.
                Socket usock = psock.Socket;
                bool blocking = usock.Blocking;
                try
                {
                    usock.Blocking = false;
                    usock.Send(new byte[1], 0, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    SocketError code = ex.SocketErrorCode;
                    if (code != SocketError.WouldBlock)
                    {
                        CloseConn();
                        return ex;
                    }
                }
                usock.Blocking = blocking;
                return null;
            }
            catch (Exception ex)
            {
                HandleImapException(ex);
                throw;
            }
            finally
            {
                AsyncEndLck();
            }
        }

        private string ParseExts(string extension)
        {
            // The token must sit at a line start or after a space, and be followed by an end, a
            // space or '=value'; group 1 holds the value. With _rawExts 'IMAP4rev1 AUTH=PLAIN
            // AUTH=LOGIN IDLE', 'AUTH' yields 'PLAIN LOGIN' and 'IDLE' yields an empty string, and
            // AUTHX would not match AUTH.
            Match match = new Regex(string.Format(CultureInfo.InvariantCulture, "(?:^|\\x20){0}(?:$|\\x20|=([^\\x20]*))", extension), RegexOptions.IgnoreCase | RegexOptions.Multiline).Match(_rawExts);
            if (!match.Success)
            {
                return null;
            }
            StringBuilder result = new StringBuilder();
            do
            {
                if (result.Length > 0)
                {
                    result.Append(' ');
                }
                // Every match is collected, so repeated tokens such as several AUTH= entries are
                // joined with single spaces.
                result.Append(match.Groups[1].Value);
                match = match.NextMatch();
            }
            while (match.Success);
            return result.ToString();
        }

        // Downloads a specified message from server, by sequence number.
        private byte[] DownloadMessage(int sequenceNumber, int fields, long partialOffset, int partialCount)
        {
            ImapMessageIdSet set = ImapMessageIdSet.ConstructMessageSet(sequenceNumber);
            TraceLog(TraceEventType.Verbose, LogCategory.Info, "Downloading message with sequence Id #{0}", sequenceNumber);
            // The fetch is not told to ignore missing messages, and Find still guards against a
            // reply that lacks this sequence number.
            ImapMessage message = IntProcessMessageList(set, fields, false, partialOffset, partialCount).Find(sequenceNumber);
            if (message == null)
            {
                throw new ImapException("Message not found.", MailClientExceptionStatus.OperationFailed);
            }
            // The header-only field value returns RawHeaders and any other value returns the full
            // raw data; null data in either case is an error.
            byte[] rawData = (fields == 536870912) ? message.RawHeaders : message.RawMessageData;
            if (rawData == null)
            {
                throw new ImapException("No message data found in response.", MailClientExceptionStatus.OperationFailed);
            }
            return rawData;
        }
        // Downloads a specified message from server, by Unique ID.
        private byte[] DownloadMessage(string uniqueId, int fields, long partialOffset, int partialCount)
        {
            ImapMessageIdSet set = ImapMessageIdSet.ConstructMessageSet(uniqueId);
            TraceLog(TraceEventType.Verbose, LogCategory.Info, "Downloading message with unique Id #{0}", uniqueId);
            // Works like the sequence-number overload, except that the set and the lookup use the
            // UID string.
            ImapMessage message = IntProcessMessageList(set, fields, false, partialOffset, partialCount).Find(uniqueId);
            if (message == null)
            {
                throw new ImapException("Message not found.", MailClientExceptionStatus.OperationFailed);
            }
            byte[] rawData = (fields == 536870912) ? message.RawHeaders : message.RawMessageData;
            if (rawData == null)
            {
                throw new ImapException("No message data found in response.", MailClientExceptionStatus.OperationFailed);
            }
            return rawData;
        }

        // Parses a specified message set to a collection.
        private ImapMessageCollection IntProcessMessageList(ImapMessageIdSet messageSet, int fields, bool ignoreMissingMessages, long partialOffset, int partialCount)
        {
            // Argument checks and the empty-set shortcut run before locking, so an empty set
            // returns an empty collection even when not connected.
            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            if (messageSet == null)
            {
                throw new ArgumentNullException("messageSet");
            }
            if (messageSet.Count == 0)
            {
                return new ImapMessageCollection();
            }
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                if (_workingMailbox == null)
                {
                    throw new InvalidOperationException("No mailbox is selected.");
                }
                // An empty mailbox returns an empty collection without sending FETCH.
                if (_workingMailbox.TotalMessages == 0)
                {
                    TraceLog(TraceEventType.Verbose, LogCategory.Info, "No messages found on currently selected mailbox: '{0}'", _workingMailbox.Name);
                    return new ImapMessageCollection();
                }
                uint validity = _workingMailbox._validityUid;
                string partialString;
                // An offset of 100 with a count of 50 gives '100.50', and a negative count gives
                // '100.2147483647'. Offset 0 with count 10 gives '0.10'. A negative offset, or
                // offset 0 with a negative count, means no partial fetch, and partialOffset
                // becomes -1.
                if (partialOffset > 0 || (partialCount >= 0 && partialOffset >= 0))
                {
                    if (partialCount < 0)
                    {
                        partialString = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", partialOffset, int.MaxValue);
                    }
                    else
                    {
                        partialString = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", partialOffset, partialCount);
                    }
                }
                else
                {
                    partialOffset = -1L;
                    partialString = null;
                }
                ImapMessageCollection result = new ImapMessageCollection();
                // The main fetch runs first, then the per-part fetches for item views, both under
                // the lock taken above.
                ProcessMessageList(result, messageSet, fields, validity, ignoreMissingMessages, partialString, partialOffset);
                ProcessItemViews(result, fields);
                return result;
            }
            catch (Exception ex)
            {
                HandleImapException(ex);
                throw;
            }
            finally
            {
                AsyncEndLck();
            }
        }

        private string UniqueCommandId
        {
            get
            {
                // Tags are 'R' plus at least five uppercase hex digits of a post-incremented
                // counter: 1 gives 'R00001' and 26 gives 'R0001A'. ZeroVars resets the counter to
                // 1.
                return string.Format(CultureInfo.InvariantCulture, "{0}{1:X5}", "R", _thisInT++);
            }
        }

        // Resets all connection state variables
        private void ZeroVars()
        {
            // Resets all connection fields under _objSync, the same lock AsyncEndLck and Dispose
            // use for their state checks.
            lock (_objSync)
            {
                _ptrSocket = null;
                _objAsync = null;
                _asyncLocked = false;
                _isAborting = false;
                _timerStart = 0;
                _isConnected = false;
                _isAuthenticated = false;
                _rawExts = null;
                _lstAuthTypes = new MailClientAuthenticationMethod[0];
                // After the reset, both authentication lists refer to the same empty array.
                _lstAuthTypesEx = _lstAuthTypes;
                _serverSupportedExts = ImapExtensions.None;
                _disableLogin = false;
                _workingMailbox = null;
                _queueNoti = new Queue();
                _thisInT = 1;
                _imapItemTag = null;
                _executingCommand = null;
                _messageWelcome = null;
                _serverName = null;
                _connectionSecured = false;
            }
        }
    }
}
