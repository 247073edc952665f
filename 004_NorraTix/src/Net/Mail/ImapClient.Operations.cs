namespace NorraTix.Net.Mail
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using NorraTix.Net.Mime;
    using NorraTix.Net.Mime.Headers;
    using NorraTix.Net.Sspi;

    public partial class ImapClient : Component
    {
        internal MimeMessage GetMimeMessage(int sequenceNumber)
        {
            using (MemoryStream ms = new MemoryStream(DownloadMessage(sequenceNumber, 268435456, -1L, -1)))
            {
                MimeMessage message = new MimeMessage();
                // Lenient parsing applies only when invalid MIME is accepted. Both unparsable
                // headers and unparsable signatures are then ignored.
                if (_acceptInvalidMime) message.Settings |= MimeEntitySettings.IgnoreUnparsableHeaders;
                if (_acceptInvalidMime) message.Settings |= MimeEntitySettings.IgnoreUnparsableSignatures;
                message.Load(ms);
                return message;
            }
        }

        internal MimeMessage GetMimeMessage(string uniqueId)
        {
            MemoryStream ms = new MemoryStream(DownloadMessage(uniqueId, 268435456, -1L, -1));
            MimeMessage message = new MimeMessage();
            message.Settings = _acceptInvalidMime ? MimeEntitySettings.IgnoreUnparsableHeaders : 0;
            message.Load(ms);
            return message;
        }

        ///<summary>Gets a collection of authentication methods support by the server.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public MailClientAuthenticationMethod[] SupportedAuthenticationMethods
        {
            get
            {
                MailClientAuthenticationMethod[] returnValue;
                // The array is read under the same sync object that other operations lock, and the
                // stored reference is returned as is.
                lock (_objSync)
                {
                    CheckConnected();
                    returnValue = _lstAuthTypesEx;
                }
                return returnValue;
            }
        }

        ///<summary>Authenticates the user to the server using GSSAPI with the specified SSPI method.</summary>
        ///<exception cref="ImapException">The authentication failed or server does not allow this authentication method for this user.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Authenticate(SspiAuthenticationMethod method, string userName, string password, string domainName)
        {
            // The async lock is taken before the connection check and released in finally on every
            // path.
            AsyncBeginLck();
            try
            {
                CheckConnected();
                if (_isAuthenticated) throw new InvalidOperationException("Already authenticated.");
                // This overload always runs GSSAPI, so it checks the server's list for GSSAPI
                // whatever SSPI method is passed in.
                if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslKerberosGssApi, 0, _lstAuthTypes.Length) < 0)
                    throw new ImapException(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. Consider using 'Auto' or use another method from the list returned by GetSupportedAuthenticationMethods.", MailClientAuthenticationMethod.SaslKerberosGssApi), MailClientExceptionStatus.OperationFailed);
                GssApiAuthenticationInfo info = new GssApiAuthenticationInfo(method, _serverName, userName, password, domainName);
                ActualLogin(null, null, MailClientAuthenticationMethod.SaslKerberosGssApi, info);
            }
            catch (Exception ex)
            {
                // Every public operation passes failures through HandleImapException and then
                // rethrows the original exception, so callers see the same exception type.
                HandleImapException(ex);
                throw;
            }
            finally
            {
                AsyncEndLck();
            }
        }

        ///<summary>Authenticates to the server using a method that needs no user name or password.</summary>
        ///<param name="method">An authentication method to use. The authentication will fail if you are trying to use the authentication type in the method that is not supported by the server. You can check the SupportedAuthenticationMethods to see the methods supported by the server. The best selection for common use is:
        ///<list type="table">
        ///  <listheader>
        ///    <term>Option</term>
        ///    <description>Description</description>
        ///  </listheader>
        ///  <item>
        ///    <term>'Auto'</term>
        ///    <description>This is the default option. It selects GSSAPI, NTLM or External, in this order, from the methods supported by the server.</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslNtlm'</term>
        ///    <description>This option use the Windows integrated authentication method to authenticate the current Windows user. No userName or password need to be provided when using this method.</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslKerberosGssApi'</term>
        ///    <description>This option uses GSSAPI integrated authentication.</description>
        ///  </item>
        ///  <item>
        ///    <term>External</term>
        ///    <description>This option is used for authentication by 3rd party. This is also used for authentication by using a client certificate that has been already provided to the Imap Server in case TLS has been established.</description>
        ///  </item></list></param>
        ///<exception cref="ImapException">The authentication failed or server does not allow this authentication method for this user.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Authenticate(MailClientAuthenticationMethod method)
        {
            // Auto is resolved here, outside the lock and before the connection check, using the
            // server's list as it currently stands. The order is GSSAPI, then NTLM, then External.
            if (method == MailClientAuthenticationMethod.Auto)
            {
                if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslKerberosGssApi, 0, _lstAuthTypes.Length) >= 0)
                    method = MailClientAuthenticationMethod.SaslKerberosGssApi;
                else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslNtlm, 0, _lstAuthTypes.Length) >= 0)
                    method = MailClientAuthenticationMethod.SaslNtlm;
                else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.External, 0, _lstAuthTypes.Length) >= 0)
                    method = MailClientAuthenticationMethod.External;
                else throw new ImapException("None of the supported authentication methods is accepted by the server. Try using TLS/SSL connection.", MailClientExceptionStatus.OperationFailed);
            }
            switch (method)
            {
                case MailClientAuthenticationMethod.SaslKerberosGssApi:
                case MailClientAuthenticationMethod.External:
                case MailClientAuthenticationMethod.SaslNtlm:
                    AsyncBeginLck();
                    try
                    {
                        CheckConnected();
                        if (_isAuthenticated) throw new InvalidOperationException("Already authenticated.");
                        if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, method, 0, _lstAuthTypes.Length) < 0)
                            throw new ImapException(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. You should use the 'Auto' method or another supported method. To get the supported methods, use the SupportedAuthenticationMethods properties.", method), MailClientExceptionStatus.OperationFailed);
                        ActualLogin(null, null, method, null);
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
                    break;
                // Any method that needs credentials, such as PLAIN or LOGIN, is refused here.
                // Those methods go through the overloads that take userName and password.
                default:
                    throw new ImapException(string.Format("You have to specify username and password for '{0}' authentication method.", method), MailClientExceptionStatus.OperationFailed);
            }
        }

        ///<summary>Authenticates the user with the server using the automatically selected authentication method.</summary>
        ///<param name="userName">Username for authentication if one of the authentication methods is using it.</param>
        ///<param name="password">Password for authentication if one of the authentication methods is using it.</param>
        ///<exception cref="ImapException">The authentication failed or server does not allow this authentication method for this user.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Authenticate(string userName, string password)
        {
            Authenticate(userName, password, MailClientAuthenticationMethod.Auto);
        }

        ///<summary>Authenticates the user with the server using the specified authentication method.</summary>
        ///<param name="userName">Username for authentication if one of the authentication methods is using it.</param>
        ///<param name="password">Password for authentication if one of the authentication methods is using it.</param>
        ///<param name="method">Authentication method to use. The authentication will fail if you are trying to use the authentication type in the method that is not supported by the server. You can check the SupportedAuthenticationMethods to see the methods supported by the server. The best selection for common use is:
        ///<list type="table">
        ///  <listheader>
        ///    <term>Option</term>
        ///    <description>Description</description>
        ///  </listheader>
        ///  <item>
        ///    <term>'Auto'</term>
        ///    <description>This is the default option. It will automatically select the first method supported by the server in this order: SaslCramMd5, SaslDigestMd5, SaslPlain, SaslLogin, RegularClearText, SaslKerberosGssApi, SaslNtlm.</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslCramMd5'</term>
        ///    <description>This option uses the challenge/response mechanism defined in RFC2195. You need to pass username and password as the arguments to the Authenticate method.</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslDigestMd5'</term>
        ///    <description>This option uses Digest authentication method that allows you to check password with a hashing method. The 'Hashing method' (MD5 hash that is result of calculations on password and server response packets) is calculated by both client and server and then compared.</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslLogin'</term>
        ///    <description>This option uses regular plain-text authentication. In most cases, SSL/TLS connection need to be enabled. Password transfer is quite risky. Don't use it, unless you really need to.</description>
        ///  </item>
        ///  <item>
        ///    <term>'RegularClearText'</term>
        ///    <description>use this option in favor of SaslLogin only if you know that the server does not support is and don't use Auto option</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslPlain'</term>
        ///    <description>This type is selected by the 'Auto' setting unless the server greeting identifies a QQMail server (SSL/TLS should be enabled).</description>
        ///  </item>
        ///  <item>
        ///    <term>'SaslKerberosGssApi'</term>
        ///    <description>This option is used as the most secure authentication method using GssAPI (credentials infrastructure). Only specialized, rare systems are using this authentication method. The most common sub-authentication method is Kerberos v5.</description>
        ///  </item>
        ///  <item>
        ///  <term>'SaslNtlm'</term>
        ///  <description>This option uses the Windows integrated authentication method to authenticate the current Windows user. NTLM is a challenge-response protocol.</description>
        ///</item>
        ///<item>
        ///    <term>'External'</term>
        ///    <description>This option is used for authentication by 3rd party. This is also used for authentication by using a client certificate that has been already provided to the Imap Server in case TLS has been established.</description>
        ///    </item></list></param>
        ///<exception cref="ImapException">The authentication failed or server does not allow this authentication method for this user.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Authenticate(string userName, string password, MailClientAuthenticationMethod method)
        {
            // The name and password are checked with Trim, so values made only of whitespace are
            // rejected as well as empty ones.
            if (userName == null) throw new ArgumentNullException("userName");
            if (userName.Trim().Length == 0) throw new ArgumentException("String cannot have zero length.", "userName");
            if (password == null) throw new ArgumentNullException("password");
            if (password.Trim().Length == 0) throw new ArgumentException("String cannot have zero length.", "password");
            AsyncBeginLck();
            try
            {
                CheckConnected();
                if (_isAuthenticated) throw new InvalidOperationException("Already authenticated.");

                // Auto tries each method in order and stops at the first one the server lists.
                // That method alone is tried; when it fails, the exception propagates and no other
                // method is attempted.
                if (method == MailClientAuthenticationMethod.Auto)
                {
                    if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslCramMd5, 0, _lstAuthTypes.Length) >= 0)
                    {
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslCramMd5, null);
                    }
                    else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslDigestMd5, 0, _lstAuthTypes.Length) >= 0)
                    {
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslDigestMd5, null);
                    }
                    else if ((Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslPlain, 0, _lstAuthTypes.Length) >= 0) &&
                        (_messageWelcome == null || _messageWelcome.IndexOf("QQMail") < 0))
                    {
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslPlain, null);
                    }
                    else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslLogin, 0, _lstAuthTypes.Length) >= 0)
                    {
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslLogin, null);
                    }
                    else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.RegularClearText, 0, _lstAuthTypes.Length) >= 0)
                    {
                        ActualLogin(userName, password, MailClientAuthenticationMethod.RegularClearText, null);
                    }
                    else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslKerberosGssApi, 0, _lstAuthTypes.Length) >= 0)
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslKerberosGssApi, null);
                    else if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, MailClientAuthenticationMethod.SaslNtlm, 0, _lstAuthTypes.Length) >= 0)
                        ActualLogin(userName, password, MailClientAuthenticationMethod.SaslNtlm, null);
                    else throw new ImapException("None of the supported authentication methods is accepted by the server. Try using TLS/SSL connection.", MailClientExceptionStatus.OperationFailed);
                }
                else
                {
                    // An explicitly chosen method must appear in the server's list. Otherwise the
                    // call fails before any login traffic is sent.
                    if (Array.IndexOf<MailClientAuthenticationMethod>(_lstAuthTypes, method, 0, _lstAuthTypes.Length) < 0)
                        throw new ImapException(string.Format(CultureInfo.InvariantCulture, "Authentication method '{0}' is not supported by the server. You should use the 'Auto' method or another supported method. To get the supported methods, use the SupportedAuthenticationMethods properties.", method), MailClientExceptionStatus.OperationFailed);
                    ActualLogin(userName, password, method, null);
                }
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

        ///<summary>Permanently removes all messages that have the delete flag set.</summary>
        ///<exception cref="InvalidOperationException">No mailbox is selected.</exception>
        ///<exception cref="ImapException">The server reported that expunge command failed. Mailbox might be locked by another client or read-only.</exception>
        ///<exception cref="ImapServerException">Server reported IMAP protocol violation.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Purge()
        {
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                // EXPUNGE applies to the selected mailbox, so it is refused locally when none is
                // selected.
                if (_workingMailbox == null) throw new InvalidOperationException("No mailbox is selected.");
                RunCommand("EXPUNGE", null);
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

        ///<summary>Reads unparsed server response</summary>
        public ImapResponse ReadResponse()
        {
            AsyncBeginLck();
            try
            {
                CheckConnected();
                // This reads the reply of the command last sent through SendCommand. With none
                // pending, the command and tag are null.
                ImapResponse response = ReadResponse(_executingCommand, ImapResponseType.Command, _imapItemTag, false);
                HandleImapResponse(_executingCommand, response, false);
                return response;
            }
            catch (Exception ex)
            {
                HandleImapException(ex);
                throw;
            }
            finally
            {
                // Both are cleared even when reading fails, so each SendCommand is paired with at
                // most one ReadResponse.
                _executingCommand = null;
                _imapItemTag = null;
                AsyncEndLck();
            }
        }

        ///<summary>Rename folder name.</summary>
        ///<param name="mailbox">Mailbox to rename. You could rename mailbox only to a mailbox that you have create access right.</param>
        ///<param name="newFolderName">The new folder name. It is located in the same parent as the original mailbox.</param>
        ///<exception cref="ImapException">The specified folder could be read. It might have been already renamed.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void RenameMailbox(string mailbox, string newFolderName)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");
            if (newFolderName == null) throw new ArgumentNullException("newFolderName");
            if (newFolderName.Length == 0) throw new ArgumentException("String cannot have zero length.", "newFolderName");

            // Both names are encoded to IMAP modified UTF-7 before they are sent. The empty checks
            // run before the lock is taken.
            LockAndRunCommand("RENAME", ImapComUtil.ToModUtf7(mailbox), ImapComUtil.ToModUtf7(newFolderName));
        }

        ///<summary>Lists messages in the currently selected mailbox that match the specified criteria and provides information about them.</summary>
        ///<param name="parameters">Specify search criteria.</param>
        ///<exception cref="InvalidOperationException">No mailbox is selected.</exception>
        ///<exception cref="ArgumentException">The parameters specifies criteria to get both sequence number and unique ID, which is not allowed.</exception>
        ///<exception cref="ArgumentException">One of the parameters specifies search criteria that cannot be encoded as the requested charset.</exception>
        public ImapMessageCollection ListMessages(params ImapCriterion[] parameters)
        {
            return ListMessages(ImapMessageIdSet.InternalAllMessageSet, ImapMessageListOption.Envelope, parameters);
        }

        ///<summary>Lists messages in the currently selected mailbox that match the specified criteria and provides information about them.</summary>
        ///<param name="parts">A combination of enums that specifies which information will be returned.</param>
        ///<param name="parameters">Specify search criteria.</param>
        ///<exception cref="InvalidOperationException">No mailbox is selected.</exception>
        ///<exception cref="ArgumentException">Specified (int) flag(s) are not valid.</exception>
        ///<exception cref="ArgumentException">The parameters specifies criteria to get both sequence number and unique ID, which is not allowed.</exception>
        ///<exception cref="ArgumentException">One of the parameters specifies search criteria that cannot be encoded as the requested charset</exception>
        public ImapMessageCollection ListMessages(EnvelopeParts parts, params ImapCriterion[] parameters)
        {
            return ListMessages(ToListOptions(parts), parameters);
        }

        [UltimateEntity()]
        internal ImapMessageCollection ListMessages(ImapMessageListOption fields, params ImapCriterion[] parameters)
        {
            return ListMessages(ImapMessageIdSet.InternalAllMessageSet, fields, parameters);
        }

        ///<summary>Lists messages in the currently selected mailbox that match the specified criteria and provides information about them.</summary>
        ///<param name="messageSet">Message set that restricts the search.</param>
        ///<param name="parts">A combination of enums that specifies which information will be returned.</param>
        ///<param name="parameters">Specify search criteria.</param>
        ///<exception cref="ArgumentNullException">The messageSet parameter is null.</exception>
        ///<exception cref="InvalidOperationException">No mailbox is selected.</exception>
        ///<exception cref="ArgumentException">Specified (int) flag(s) are not valid.</exception>
        ///<exception cref="ArgumentException">The parameters specifies criteria to get both sequence number and unique ID, which is not allowed.</exception>
        ///<exception cref="ArgumentException">One of the parameters specifies search criteria that cannot be encoded as the requested charset.</exception>
        public ImapMessageCollection ListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, params ImapCriterion[] parameters)
        {
            return ListMessages(messageSet, ToListOptions(parts), parameters);
        }

        [UltimateEntity()]
        internal ImapMessageCollection ListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, params ImapCriterion[] parameters)
        {
            if (messageSet == null) throw new ArgumentNullException("messageSet");
            if (parameters == null) throw new ArgumentNullException("parameters");
            // With no fields requested there is nothing to return, so this is treated as a caller
            // error rather than as an empty result.
            if (fields == 0) throw new ArgumentException("No fields specified.", "fields");
            // An empty set returns at once, before the lock is taken and before any check of
            // connection or selected mailbox.
            if (messageSet.Count == 0) return new ImapMessageCollection();

            // A MessageId bit in the fields switches the whole search to UID SEARCH, so the
            // numbers in the reply are unique IDs; otherwise they are sequence numbers.
            ImapIdentificationMethod idMethod = ((fields & ImapMessageListOption.MessageId) == ImapMessageListOption.MessageId) ? ImapIdentificationMethod.MessageId : ImapIdentificationMethod.SequenceNumber;
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                if (_workingMailbox == null) throw new InvalidOperationException("No mailbox is selected.");
                // The UID validity is read once, so every ID set and every message built from this
                // search refers to the same mailbox generation.
                uint uidValidity = _workingMailbox._validityUid;
                bool isAscii = true;
                int paramCount = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] != null)
                    {
                        paramCount += parameters[i].Length;
                        if (!parameters[i].ValidateEncoding(_selectedEncoding, ref isAscii))
                            throw new ArgumentException("The specified criteria contains characters that cannot be encoded using the current encoding.", "parameters");
                    }
                }
                // When every criterion is null or has no tokens, the search uses ALL so that every
                // message in the set is matched.
                bool searchAll = paramCount == 0;
                if (searchAll) paramCount++;
                // A non-ASCII criterion needs two extra tokens in front of the criteria, the word
                // CHARSET and the encoding name.
                if (!isAscii) paramCount += 2;
                // A restricting set adds one token for the sequence itself, and a second one for
                // the UID keyword when the set holds unique IDs. For example, criteria of 3 tokens
                // that are non-ASCII, searched within a UID set, need 3 + 2 + 2 = 7 slots.
                if (!messageSet.IsAllMessageSet)
                {
                    paramCount++;
                    if (messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId) paramCount++;
                }
                int currPos = 0;
                // The array is sized exactly from the counts above. OptionsCopyTo returns how many
                // slots it filled, so each criterion must write exactly the Length it reported.
                object[] c = new object[paramCount];
                if (!isAscii)
                {
                    c[currPos++] = "CHARSET";
                    c[currPos++] = _selectedEncoding.WebName.ToUpper(CultureInfo.InvariantCulture);
                }
                if (!messageSet.IsAllMessageSet)
                {
                    if (messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId)
                        c[currPos++] = "UID";
                    c[currPos++] = messageSet.IntGetSequence(uidValidity);
                }
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i] != null)
                        currPos += parameters[i].OptionsCopyTo(c, currPos);
                if (searchAll) c[currPos++] = "ALL";
                ImapResponse response = (idMethod == ImapIdentificationMethod.MessageId) ? RunCommand("UID SEARCH", null, c) : RunCommand("SEARCH", null, c);
                ImapMessageCollection coll = new ImapMessageCollection();
                ArrayList idSets = new ArrayList();
                ImapMessageIdSet currIdSet = new ImapMessageIdSet(idMethod, uidValidity);
                // Matching IDs are grouped so each fetch stays bounded. A group is closed once it
                // holds more than 64 IDs, so full groups hold 65. For example, 130 matches give
                // two groups of 65 and nothing left over.
                const int maxCurrSetSize = 64;
                foreach (ImapResponseLine line in response.IntGetAllLines())
                    if (line.ResponseCode == "SEARCH")
                        foreach (string s in line.Parameters.Split(' '))
                            if (s.Length != 0)
                            {
                                // Zero marks an unparsable token. Valid IMAP sequence numbers and
                                // unique IDs start at 1, so zero is rejected as a bad response.
                                uint uniqueId = ImapComUtil.ConvertToUInt32(ImapItem.ToString(s, Encoding.ASCII), 0);
                                if (uniqueId == 0) throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
                                switch (fields)
                                {
                                    case ImapMessageListOption.SequenceNumber:
                                        // Sequence numbers are stored as int, so a value above
                                        // int.MaxValue cannot be represented and is treated as a
                                        // bad response.
                                        if (uniqueId > int.MaxValue) throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
                                        coll.Add(new ImapMessage((int)uniqueId, fields));
                                        break;
                                    case ImapMessageListOption.MessageId:
                                        ImapMessage m = new ImapMessage(0, fields);
                                        // Here the sequence number is left as 0. The message is
                                        // known only by its unique ID, which is combined with the
                                        // mailbox's UID validity.
                                        m.ApplyParam("UID", ImapMessageIdSet.IntGetUniqueId(uidValidity, uniqueId), true);
                                        coll.Add(m);
                                        break;
                                    default:
                                        currIdSet.AddInternal(uniqueId);
                                        if (currIdSet.Count > maxCurrSetSize)
                                        {
                                            currIdSet.SortAndOptimize();
                                            idSets.Add(currIdSet);
                                            currIdSet = new ImapMessageIdSet(idMethod, uidValidity);
                                        }
                                        break;
                                }
                            }
                // Flushes the last group, which holds fewer than 66 IDs. Nothing is added when
                // there were no matches.
                if (currIdSet.Count > 0) { currIdSet.SortAndOptimize(); idSets.Add(currIdSet); }
                // A request for only sequence numbers or only unique IDs is fully answered by the
                // search itself. Every other field combination needs a fetch for each group.
                switch (fields)
                {
                    case ImapMessageListOption.SequenceNumber:
                    case ImapMessageListOption.MessageId:
                        coll.ApplyFields(fields);
                        break;
                    default:
                        foreach (ImapMessageIdSet s in idSets)
                            ProcessMessageList(coll, s, (int)fields, uidValidity, true, null, -1);
                        ProcessItemViews(coll, (int)fields);
                        coll.ApplyFields(fields);
                        return coll;
                }
                return coll;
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

        ///<summary>Establishes a secured SSL/TLS connection with the server.</summary>
        ///<param name="securitySettings">The security settings to use.</param>
        ///<exception cref="ImapException">The server is not connected to the client or required security settings were not acceptable.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        internal void Secure(TlsSslSecuritySettings securitySettings)
        {
            AsyncBeginLck();
            try
            {
                CheckConnected();
                RealSecure(securitySettings);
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

        ///<summary>Sets the currently selected mailbox name. Last _workingMailbox is suppressed.</summary>
        ///<param name="mailboxName">Mailbox to select.</param>
        ///<exception cref="ArgumentNullException">The mailbox is null.</exception>
        ///<exception cref="ImapException">The server did not allow to select the specified mailbox.</exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Select(string mailboxName)
        {
            Select(mailboxName, false);
        }

        ///<summary>Sets the currently selected mailbox name. Last _workingMailbox is suppressed.</summary>
        ///<param name="mailbox">Mailbox to select.</param>
        ///<param name="readOnly">Whether the mailbox should be selected as read-only. No operation on the selected mailbox will modify the state of the mailbox so expunge is not permitted.</param>
        ///<exception cref="ArgumentNullException">The mailbox is null.</exception>
        ///<exception cref="ImapException">The server did not allow to select the specified mailbox.
        ///<list type="bullet">
        ///<item><em>Mailbox does not exist on the server</em>: The server may refuse to allow you to select a mailbox if the mailbox name is invalid. This property accepts mailbox name in the hierarchy delimiter format.</item>
        ///<item><em>Another client is currently using the specified mailbox</em>: Only one client can select a mailbox.</item>
        ///<item><em>Client does not allow to access this mailbox</em>: Verify that you have to appropriate access right for the mailbox.</item>
        ///</list></exception>
        ///<exception cref="ImapServerException">The server reported a failure.</exception>
        public void Select(string mailbox, bool readOnly)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                string command, encoded = ImapComUtil.ToModUtf7(mailbox);
                StringBuilder items = new StringBuilder("(UNSEEN)");
                ImapResponse response = RunCommand("STATUS", null, encoded, items);
                // STATUS runs before the selection changes, so the unseen count comes from its own
                // reply. It is applied only if the select then succeeds.
                ImapResponseLine unseenLine = response.GetImapResponseInLine("STATUS", null);
                // The selection is cleared before SELECT or EXAMINE is sent. A refused select
                // therefore leaves no mailbox selected instead of the previous one.
                _workingMailbox = null;
                command = readOnly ? "EXAMINE" : "SELECT";
                string itemTag = IntSendCommandToServer(null, command, encoded);
                ImapResponse selectResponse = ReadResponse(command, ImapResponseType.Command, itemTag, false);
                if (selectResponse.ResponseCode == 0)
                {
                    // The server can force read-only access with a READ-ONLY response code even
                    // when SELECT was requested. The mailbox then records read-only.
                    readOnly |= selectResponse.GetImapResponseInLine("OK", "READ-ONLY") != null;
                    _workingMailbox = new Mailbox(mailbox, readOnly, true);
                    if (unseenLine != null && unseenLine.Parameters != null)
                    {
                        ImapItem stats = ImapItem.ConvertFrom(unseenLine.Parameters, response, _selectedEncoding);
                        _workingMailbox.SetUnseenCount(stats);
                    }
                }
                // This runs after the mailbox is recorded, so a failure reported here throws with
                // the selection already set to null.
                HandleImapResponse(command, selectResponse);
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

        ///<summary>Sends the specified command to the IMAP server. Parameters are formatted according to the IMAP specification</summary>
        ///<param name="command">IMAP command to be executed.</param>
        ///<param name="parameters">An array of objects that contain byte arrays and strings.</param>
        ///<exception cref="ArgumentNullException">The parameters parameter is null.</exception>
        ///<exception cref="ArgumentException">The command parameter is a null reference or has zero length.</exception>
        ///<exception cref="ArgumentException">An element of the parameters array is null or has an invalid object type.</exception>
        public void SendCommand(string command, params object[] parameters)
        {
            if (command == null) throw new ArgumentNullException("command");
            if (command.Length == 0) throw new ArgumentException("Command has zero length.", "command");
            if (parameters == null) throw new ArgumentNullException("parameters");
            AsyncBeginLck();
            try
            {
                CheckConnected();
                // When the command is just UID, the first string parameter becomes part of the
                // command name. For example, SendCommand("UID", "FETCH", "1:*") sends "UID FETCH"
                // with the single parameter "1:*".
                bool command_is_uid = string.Compare(command, "UID", true, CultureInfo.InvariantCulture) == 0;
                int orig = 0;
                if (command_is_uid && parameters.Length > 0 && parameters[0] is string)
                {
                    command += " " + parameters[0];
                    orig = 1;
                }
                // Only byte arrays and strings are accepted. Strings are wrapped in StringBuilder
                // before they are passed on to be sent.
                object[] new_par = new object[parameters.Length - orig];
                for (int i = 0; i < new_par.Length; i++)
                {
                    object p = parameters[i + orig];
                    if (p == null) throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Parameter at index '{0}' is null.", i + orig), "parameters");
                    else if (p is byte[]) new_par[i] = p;
                    else if (p is string) new_par[i] = new StringBuilder(p.ToString());
                    else throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unsupported parameters type '{0}' at index '{1}'.", p.GetType().ToString(), i + orig), "parameters");
                }
                // The tag and the upper-cased command name are kept so that a later call to
                // ReadResponse() can match the reply to this command.
                _imapItemTag = IntSendCommandToServer(null, command, new_par);
                _executingCommand = command.ToUpper(CultureInfo.InvariantCulture);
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

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="messageSet">Message set to change the flags to. Use ImapMessageIdSet.AllMessagesSet if you want to change flags for all messages.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<exception cref="ArgumentNullException">The messageSet parameter is null.</exception>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags)
        {
            Flag(messageSet, action, flags, (string[])null);
        }

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="sequenceNumber">Message sequence number of the message.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags)
        {
            Flag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), action, flags, (string[])null);
        }

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="uniqueId">Unique id of the message.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags)
        {
            Flag(ImapMessageIdSet.ConstructMessageSet(uniqueId), action, flags, (string[])null);
        }

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="messageSet">Message set to change the flags to. Use ImapMessageIdSet.AllMessagesSet if you want to change flags for all messages.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<param name="keywords">A collection of keywords to change. Each keyword must be a valid token as defined in RFC 3501. For more information, see ImapFolderInfo.PermanentFlags.</param>
        ///<exception cref="ArgumentNullException">The messageSet parameter is null.</exception>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags, params string[] keywords)
        {
            if (messageSet == null) throw new ArgumentNullException("messageSet");
            // Recent is rejected before anything is sent, because only the server assigns and
            // clears it.
            if ((flags & ImapMessageFlags.Recent) != 0) throw new ArgumentException("The 'Recent' flag cannot be set by the client, it is assigned and cleared automatically by the server.", "flags");
            // Keywords are validated before the empty-set shortcut, so invalid keywords throw even
            // when no messages are given.
            ImapComUtil.ValidateCustomKeywords(keywords);
            // An empty set changes nothing and returns without taking the lock or contacting the
            // server.
            if (messageSet.Count == 0) return;
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                if (_workingMailbox == null) throw new InvalidOperationException("No mailbox is selected.");
                StringBuilder sign = new StringBuilder("FLAGS");
                // Remove sends -FLAGS, Replace sends plain FLAGS, and any other action adds with
                // +FLAGS.
                switch (action)
                {
                    case ImapFlagModifier.Remove: sign.Insert(0, "-"); break;
                    case ImapFlagModifier.Replace: break;
                    default: sign.Insert(0, "+"); break;
                }

                StringBuilder fl = ImapComUtil.ConvertToStringBuilder(flags, keywords);
                uint uidValidity = _workingMailbox._validityUid;
                StringBuilder seq = messageSet.IntGetSequence(uidValidity);
                // Unique-ID sets must go through UID STORE. Sending them with plain STORE would be
                // read as sequence numbers.
                if (messageSet.IdentificationMethod == ImapIdentificationMethod.MessageId)
                    RunCommand("UID STORE", null, seq, sign, fl);
                else
                    RunCommand("STORE", null, seq, sign, fl);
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

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="sequenceNumber">Message sequence number of the message.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<param name="keywords">A collection of keywords to change. Each keyword must be a valid token as defined in RFC 3501. For more information, see ImapFolderInfo.PermanentFlags.</param>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags, params string[] keywords)
        {
            Flag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), action, flags, keywords);
        }

        ///<summary>Sets, removes or replaces message flags to a specified set of messages.</summary>
        ///<param name="uniqueId">Unique id of the message.</param>
        ///<param name="action">Action to change flags. You can remove, replace or appened flags.</param>
        ///<param name="flags">A combination of message flags to change. Some message flags might not be settable and are managed by the server.</param>
        ///<param name="keywords">A collection of keywords to change. Each keyword must be a valid token as defined in RFC 3501. For more information, see ImapFolderInfo.PermanentFlags.</param>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public void Flag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags, params string[] keywords)
        {
            Flag(ImapMessageIdSet.ConstructMessageSet(uniqueId), action, flags, keywords);
        }

        /// <summary>
        /// This is the connection state machine. From Disconnected, only Connecting or Disposed are
        /// allowed. Disposed rejects every change. From any other state, every change except
        /// Connecting is allowed. StateChanged is raised only when the state actually changes.
        /// </summary>
        void ChangeImapConnState(MailClientState newState)
        {
            if (_imapState != newState)
            {
                MailClientState oldState = _imapState;
                switch (_imapState)
                {
                    case MailClientState.Disconnected: switch (newState)
                        {
                            case MailClientState.Connecting: break;
                            case MailClientState.Disposed: break;
                            default: throw new InvalidOperationException("Not connected to the server.");
                        }
                        _imapState = newState; OnStateChanged(new MailClientStateChangedEventArgs(oldState, newState)); return;
                    // Any attempt to leave Disposed throws, including a move to Disconnected.
                    case MailClientState.Disposed: throw new ObjectDisposedException(Name);
                    default: if (newState == MailClientState.Connecting) throw new InvalidOperationException("Already connected to the server.");
                        _imapState = newState; OnStateChanged(new MailClientStateChangedEventArgs(oldState, newState)); return;
                }
            }
        }

        ///<summary>Uploads a message to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="message">Message to upload.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">the mailbox parameter is null</exception>
        ///<exception cref="ArgumentException">the mailbox parameter has zero length.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        public string UploadMessage(string mailbox, MailMessage message)
        {
            return UploadMessage(mailbox, message, ImapMessageFlags.None);
        }

        internal string UploadMessage(string mailbox, MimeMessage message)
        {
            return UploadMessage(mailbox, message, ImapMessageFlags.None);
        }

        ///<summary>Uploads a message to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="input">Stream to load the message from. The format of the contents of the stream must be in accordance with RFC 822 [RFC-822]. While the stream is supposed to be ASCII, ISO-8859-1 (Latin-1) should be used for uploading a message with 8-bit characters.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">The mailbox parameter or the input parameter is null.</exception>
        ///<exception cref="ArgumentException">The mailbox parameter has zero length.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        public string UploadMessage(string mailbox, Stream input)
        {
            return UploadMessage(mailbox, input, ImapMessageFlags.None);
        }

        ///<summary>Uploads a message (that is on the harddisk) to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="path">Path to load the message from. The format of the content in the file must be in accordance with RFC 822 [RFC-822]. While the file content is supposed to be ASCII, ISO-8859-1 (Latin-1) should be used for uploading a message with 8-bit characters.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">The mailbox parameter or the path parameter is null.</exception>
        ///<exception cref="ArgumentException">The mailbox parameter has zero length.</exception>
        ///<exception cref="ArgumentException">The file specified in the path parameter has zero lenght.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        ///<exception cref="FileNotFoundException">The file specifed in path was not found.</exception>
        ///<exception cref="DirectoryNotFoundException">The file specifed in path is invalid, such as being on an unmapped drive or containing invalid characters.</exception>
        ///<exception cref="ArgumentNullException">The mailbox is null.</exception>
        ///<exception cref="ArgumentException">The mailbox has zero length.</exception>
        ///<exception cref="ArgumentException">The message has zero length.</exception>
        ///<exception cref="ImapException">Cannot determine message name.</exception>
        public string UploadMessage(string mailbox, string path)
        {
            return UploadMessage(mailbox, path, ImapMessageFlags.None);
        }

        ///<summary>Uploads a message to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="message">Message to upload.</param>
        ///<param name="flags">A combination of flags to flag the message with.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">The mailbox or the message is null.</exception>
        ///<exception cref="ArgumentException">The mailbox has zero length.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        public string UploadMessage(string mailbox, MailMessage message, ImapMessageFlags flags)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");
            if (message == null) throw new ArgumentNullException("message");

            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                // The MailMessage is converted to MIME before upload. The original object is
                // passed along too.
                return InternalUploadMessage(mailbox, message, message.ToMimeMessage(), flags);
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

        internal string UploadMessage(string mailbox, MimeMessage message, ImapMessageFlags flags)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");
            if (message == null) throw new ArgumentNullException("message");

            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                // A clone is uploaded, so any changes made during upload do not reach the caller's
                // message.
                return InternalUploadMessage(mailbox, null, (MimeMessage)message.Clone(), flags);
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

        ///<summary>Uploads a message to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="input">Stream to load the message from. The format of the contents of the stream must be in accordance with RFC 822 [RFC-822]. While the stream is supposed to be ASCII, ISO-8859-1 (Latin-1) should be used for uploading a message with 8-bit characters.</param>
        ///<param name="flags">A combination of flags to flag the message with.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">The mailbox parameter or the input parameter is null.</exception>
        ///<exception cref="ArgumentException">The mailbox parameter has zero length.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public string UploadMessage(string mailbox, Stream input, ImapMessageFlags flags)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");
            if (input == null) throw new ArgumentNullException("input");

            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                MimeMessage message = new MimeMessage();
                // A stream or file is loaded without parsing its MIME tree, so its parts are kept
                // unparsed for upload.
                message.Settings = MimeEntitySettings.DoNotParseMimeTree;
                message.Load(input);
                return InternalUploadMessage(mailbox, null, message, flags);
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

        ///<summary>Uploads a message (that is on the harddisk) to a mailbox.</summary>
        ///<param name="mailbox">Mailbox name to upload the message in.</param>
        ///<param name="path">Path to load the message from. The format of the content in the file must be in accordance with RFC 822 [RFC-822]. While the file content is supposed to be ASCII, ISO-8859-1 (Latin-1) should be used for uploading a message with 8-bit characters.</param>
        ///<param name="flags">A combination of flags to flag the message with.</param>
        ///<returns>Uploaded message unique ID or null if the unique ID cannot be determine because the server does not support UID Plus extension or the uploaded message would not be visible because the flags limit.</returns>
        ///<exception cref="ArgumentNullException">The mailbox parameter or the path parameter is null.</exception>
        ///<exception cref="ArgumentException">The mailbox parameter has zero length.</exception>
        ///<exception cref="ArgumentException">The file specified in the path parameter has zero lenght.</exception>
        ///<exception cref="InvalidOperationException">The mailbox does not exists in this workspace or the name of the message could not be determined because the server does not support UID Plus extension.</exception>
        ///<exception cref="FileNotFoundException">The file specifed in path was not found.</exception>
        ///<exception cref="DirectoryNotFoundException">The file specifed in path is invalid, such as being on an unmapped drive or containing invalid characters.</exception>
        ///<exception cref="ArgumentException">The flags parameters that contains the recent flag ImapMessageFlags.Recent</exception>
        public string UploadMessage(string mailbox, string path, ImapMessageFlags flags)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");
            if (path == null) throw new ArgumentNullException("path");

            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                MimeMessage message = new MimeMessage();
                message.Settings = MimeEntitySettings.DoNotParseMimeTree;
                message.Load(path);
                return InternalUploadMessage(mailbox, null, message, flags);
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

        internal string UploadMessage(string mailbox, string from, string to, string subject, string body)
        {
            return UploadMessage(mailbox, from, to, subject, body, ImapMessageFlags.None);
        }

        internal string UploadMessage(string mailbox, string from, string to, string subject, string body, ImapMessageFlags flags)
        {
            if (mailbox == null) throw new ArgumentNullException("mailbox");
            if (mailbox.Length == 0) throw new ArgumentException("String cannot have zero length.", "mailbox");

            MimeMessage message = new MimeMessage();
            // From, To and Subject are added only when they are non-empty. A null body is sent as
            // empty content.
            if (!string.IsNullOrEmpty(from)) message.Headers.Add("From", from);
            if (!string.IsNullOrEmpty(to)) message.Headers.Add("To", to);
            // The Date header uses local time, and a new Message-ID is generated for each upload.
            message.Date = new MailDateTime(DateTime.Now);
            message.MessageId = new MessageIdentifier();
            if (!string.IsNullOrEmpty(subject)) message.Subject = subject;
            if (body == null) body = "";
            message.LoadContentFromText(body);
            AsyncBeginLck();
            try
            {
                CheckAuthenticated();
                return InternalUploadMessage(mailbox, null, message, flags);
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
}
