/*
 * Starts the IMAP client's operations in the Begin/End asynchronous pattern, as part of the
 * ImapClient class. The overload of each operation that takes an AsyncCallback runs its argument
 * checks on the calling thread, so bad input throws before any work starts. It then calls
 * BeginAsync with the callback, the state, an ImapClientMethodList identifier for the operation,
 * and an object array of the arguments in a fixed order. Shorter overloads supply the matching
 * On*Completed handler as the callback and null as the state. Most public overloads that take
 * EnvelopeParts convert it with ToListOptions and call internal ImapMessageListOption overloads.
 * EndNoop finishes a handle through EndAsync and unboxes its result.
 */
using NorraTix.Net.Sspi;
using System;
using System.IO;

namespace NorraTix.Net.Mail
{
    partial class ImapClient
    {
        /// <summary>
        /// Starts fetching information about one message by sequence number. CheckMessageSet runs
        /// first, so it rejects a bad number before fields is tested. Any exception it raises
        /// reaches the caller at once, and nothing is queued.
        /// </summary>
        internal IAsyncResult BeginDownloadMailMessage(int sequenceNumber, ImapMessageListOption fields, AsyncCallback callback, object state)
        {
            ImapMessageIdSet.CheckMessageSet(sequenceNumber);

            // An empty flag set (value 0) is refused here. This test runs after any
            // EnvelopeParts-to-options conversion, so a parts value that converts to no options
            // fails at this point.
            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            // The number and the fields are boxed into the argument array in that order, under the
            // GetMessageInfo identifier.
            return BeginAsync(callback, state, ImapClientMethodList.GetMessageInfo, new object[] { sequenceNumber, fields });
        }
        /// <summary>
        /// This overload has no callback parameter, so OnDownloadMailMessageCompleted is passed as
        /// the callback. Completion then goes to the class's own handler, which receives the
        /// caller's state.
        /// </summary>
        public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts, object state)
        {
            return BeginDownloadMailMessage(sequenceNumber, parts, OnDownloadMailMessageCompleted, state);
        }
        internal IAsyncResult BeginDownloadMailMessage(int sequenceNumber, ImapMessageListOption fields, object state)
        {
            return BeginDownloadMailMessage(sequenceNumber, fields, OnDownloadMailMessageCompleted, state);
        }
        public IAsyncResult BeginDownloadMailMessage(int sequenceNumber, EnvelopeParts parts)
        {
            return BeginDownloadMailMessage(sequenceNumber, parts, OnDownloadMailMessageCompleted, null);
        }
        internal IAsyncResult BeginDownloadMailMessage(int sequenceNumber, ImapMessageListOption fields)
        {
            return BeginDownloadMailMessage(sequenceNumber, fields, OnDownloadMailMessageCompleted, null);
        }
        /// <summary>
        /// Converts parts with ToListOptions before the internal overload checks them. A parts
        /// value that maps to no list options is therefore rejected by the fields == 0 test there.
        /// </summary>
        public IAsyncResult BeginDownloadMailMessage(string uniqueId, EnvelopeParts parts, AsyncCallback callback, object state)
        {
            return BeginDownloadMailMessage(uniqueId, ToListOptions(parts), callback, state);
        }
        internal IAsyncResult BeginDownloadMailMessage(string uniqueId, ImapMessageListOption fields, AsyncCallback callback, object state)
        {
            // These are the same checks as the sequence-number form. The string id is then queued
            // under GetMessageInfo1 rather than GetMessageInfo, so each kind of id has its own
            // operation identifier.
            ImapMessageIdSet.CheckMessageSet(uniqueId);

            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            return BeginAsync(callback, state, ImapClientMethodList.GetMessageInfo1, new object[] { uniqueId, fields });
        }
        public IAsyncResult BeginDownloadMailMessage(string uniqueId, EnvelopeParts parts, object state)
        {
            return BeginDownloadMailMessage(uniqueId, parts, OnDownloadMailMessageCompleted, state);
        }
        internal IAsyncResult BeginDownloadMailMessage(string uniqueId, ImapMessageListOption fields, object state)
        {
            return BeginDownloadMailMessage(uniqueId, fields, OnDownloadMailMessageCompleted, state);
        }
        public IAsyncResult BeginDownloadMailMessage(string uniqueId, EnvelopeParts parts)
        {
            return BeginDownloadMailMessage(uniqueId, parts, OnDownloadMailMessageCompleted, null);
        }
        internal IAsyncResult BeginDownloadMailMessage(string uniqueId, ImapMessageListOption fields)
        {
            return BeginDownloadMailMessage(uniqueId, fields, OnDownloadMailMessageCompleted, null);
        }
        /// <summary>
        /// Lists the messages in messageSet with the envelope parts the caller chose. parts is
        /// converted through ToListOptions before any check runs.
        /// </summary>
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, AsyncCallback callback, object state)
        {
            return BeginListMessages(messageSet, ToListOptions(parts), callback, state);
        }
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, AsyncCallback callback, object state)
        {
            // fields is tested before messageSet here. If fields is empty and the set is null, the
            // caller gets ArgumentException, not ArgumentNullException. The search overload
            // further down checks messageSet first.
            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            if (messageSet == null)
            {
                throw new ArgumentNullException("messageSet");
            }
            // The set and the fields are queued under GetMessageList, in that order.
            return BeginAsync(callback, state, ImapClientMethodList.GetMessageList, new object[] { messageSet, fields });
        }
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, object state)
        {
            // No callback is passed, so overload resolution picks the internal (messageSet,
            // fields, state) overload, and that overload supplies OnListMessagesCompleted.
            return BeginListMessages(messageSet, ToListOptions(parts), state);
        }
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, object state)
        {
            return BeginListMessages(messageSet, fields, OnListMessagesCompleted, state);
        }
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts)
        {
            return BeginListMessages(messageSet, ToListOptions(parts));
        }
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields)
        {
            return BeginListMessages(messageSet, fields, OnListMessagesCompleted, null);
        }
        public IAsyncResult BeginListMessages(EnvelopeParts parts, AsyncCallback callback, object state)
        {
            return BeginListMessages(ToListOptions(parts), callback, state);
        }
        /// <summary>
        /// Lists without a message set. Only fields goes into the argument array, under
        /// GetMessageList1 instead of GetMessageList, and only the empty-fields test applies.
        /// </summary>
        internal IAsyncResult BeginListMessages(ImapMessageListOption fields, AsyncCallback callback, object state)
        {
            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            return BeginAsync(callback, state, ImapClientMethodList.GetMessageList1, new object[] { fields });
        }
        public IAsyncResult BeginListMessages(EnvelopeParts parts, object state)
        {
            return BeginListMessages(ToListOptions(parts), state);
        }
        internal IAsyncResult BeginListMessages(ImapMessageListOption fields, object state)
        {
            return BeginListMessages(fields, OnListMessagesCompleted, state);
        }
        public IAsyncResult BeginListMessages(EnvelopeParts parts)
        {
            return BeginListMessages(ToListOptions(parts));
        }
        internal IAsyncResult BeginListMessages(ImapMessageListOption fields)
        {
            return BeginListMessages(fields, OnListMessagesCompleted, null);
        }
        public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method, AsyncCallback callback, object state)
        {
            // Only the four methods listed below may start without a user name and password. Any
            // other value, including one outside the enum's named members, falls to default. There
            // it throws ImapException with OperationFailed on the calling thread, and nothing is
            // queued.
            switch (method)
            {
                case MailClientAuthenticationMethod.Auto:
                case MailClientAuthenticationMethod.SaslKerberosGssApi:
                case MailClientAuthenticationMethod.External:
                case MailClientAuthenticationMethod.SaslNtlm:
                    // The method is the only argument passed to Login1. The credential overloads
                    // further down use the Login identifier instead.
                    return BeginAsync(callback, state, ImapClientMethodList.Login1, new object[] { method });
                default:
                    throw new ImapException(
                        string.Format("You have to specify username and password for '{0}' authentication method.",
                        method), MailClientExceptionStatus.OperationFailed);
            }
        }
        public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method, object state)
        {
            return BeginAuthenticate(method, OnAuthenticateCompleted, state);
        }
        public IAsyncResult BeginAuthenticate(MailClientAuthenticationMethod method)
        {
            return BeginAuthenticate(method, OnAuthenticateCompleted, null);
        }
        /// <summary>
        /// Starts an SSPI login under LoginGssApi. None of the four values is checked here, so a
        /// null userName, password or domainName goes into the argument array as it is. The order
        /// is method, userName, password, domainName.
        /// </summary>
        public IAsyncResult BeginAuthenticate(SspiAuthenticationMethod method, string userName, string password, string domainName, AsyncCallback callback, object state)
        {
            return BeginAsync(callback, state, ImapClientMethodList.LoginGssApi, new object[] { method, userName, password, domainName });
        }
        public IAsyncResult BeginAuthenticate(SspiAuthenticationMethod method, string userName, string password, string domainName, object state)
        {
            return BeginAuthenticate(method, userName, password, domainName, OnAuthenticateCompleted, state);
        }
        public IAsyncResult BeginAuthenticate(SspiAuthenticationMethod method, string userName, string password, string domainName)
        {
            return BeginAuthenticate(method, userName, password, domainName, OnAuthenticateCompleted, null);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method, AsyncCallback callback, object state)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            // Trim is used only for this test. A user name of only spaces, such as "   ", is
            // refused, while " bob " passes and is sent untrimmed, spaces included.
            if (userName.Trim().Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "userName");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            // The password follows the same rule. A password of only whitespace is refused, but
            // the original string, not its trimmed form, goes into the argument array.
            if (password.Trim().Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "password");
            }
            // The arguments go to Login in the order userName, password, method. The method is not
            // restricted here, unlike the credential-free overload above.
            return BeginAsync(callback, state, ImapClientMethodList.Login, new object[] { userName, password, method });
        }
        public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method, object state)
        {
            return BeginAuthenticate(userName, password, method, OnAuthenticateCompleted, state);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password, MailClientAuthenticationMethod method)
        {
            return BeginAuthenticate(userName, password, method, OnAuthenticateCompleted, null);
        }
        /// <summary>
        /// The overloads that omit a method pass MailClientAuthenticationMethod.Auto, so the server
        /// negotiation is left to the Auto handling of the Login operation.
        /// </summary>
        public IAsyncResult BeginAuthenticate(string userName, string password, AsyncCallback callback, object state)
        {
            return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, callback, state);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password, object state)
        {
            // Calls the five-argument form directly with Auto and OnAuthenticateCompleted, rather
            // than going through the shorter overloads.
            return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, OnAuthenticateCompleted, state);
        }
        public IAsyncResult BeginAuthenticate(string userName, string password)
        {
            return BeginAuthenticate(userName, password, MailClientAuthenticationMethod.Auto, OnAuthenticateCompleted, null);
        }
        public IAsyncResult BeginPurge(AsyncCallback callback, object state)
        {
            // Purge takes no arguments. An empty array is passed rather than null, so BeginAsync
            // always receives an argument array.
            return BeginAsync(callback, state, ImapClientMethodList.Purge, new object[0]);
        }
        public IAsyncResult BeginPurge(object state)
        {
            return BeginPurge(OnPurgeCompleted, state);
        }
        public IAsyncResult BeginPurge()
        {
            return BeginPurge(OnPurgeCompleted, null);
        }
        public IAsyncResult BeginReadResponse(AsyncCallback callback, object state)
        {
            // Queues ReadResponse with an empty argument array, the same as Purge. The caller's
            // callback and state are passed through unchanged.
            return BeginAsync(callback, state, ImapClientMethodList.ReadResponse, new object[0]);
        }
        public IAsyncResult BeginReadResponse(object state)
        {
            return BeginReadResponse(OnReadResponseCompleted, state);
        }
        public IAsyncResult BeginReadResponse()
        {
            return BeginReadResponse(OnReadResponseCompleted, null);
        }
        public IAsyncResult BeginRenameMailbox(string folder, string newFolderName, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            // Folder names are checked only for null and zero length, without Trim. A name made of
            // spaces passes here, unlike the credential checks in BeginAuthenticate.
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            if (newFolderName == null)
            {
                throw new ArgumentNullException("newFolderName");
            }
            if (newFolderName.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "newFolderName");
            }
            // The current name comes first and the new name second in the argument array for
            // RenameFolder.
            return BeginAsync(callback, state, ImapClientMethodList.RenameFolder, new object[] { folder, newFolderName });
        }
        public IAsyncResult BeginRenameMailbox(string folder, string newFolderName, object state)
        {
            return BeginRenameMailbox(folder, newFolderName, OnRenameMailboxCompleted, state);
        }
        public IAsyncResult BeginRenameMailbox(string folder, string newFolderName)
        {
            return BeginRenameMailbox(folder, newFolderName, OnRenameMailboxCompleted, null);
        }
        /// <summary>
        /// When no message set is given, ImapMessageIdSet.AllMessages is used, so the criteria
        /// search covers every message in the selected folder. The call then follows the same path
        /// as the overloads that take an explicit set.
        /// </summary>
        public IAsyncResult BeginListMessages(EnvelopeParts parts, ImapCriterion[] parameters, AsyncCallback callback, object state)
        {
            return BeginListMessages(ImapMessageIdSet.AllMessages, parts, parameters, callback, state);
        }
        public IAsyncResult BeginListMessages(EnvelopeParts parts, ImapCriterion[] parameters, object state)
        {
            // Calls the five-argument public overload directly with OnListMessagesCompleted,
            // skipping the overload that takes only a state.
            return BeginListMessages(ImapMessageIdSet.AllMessages, parts, parameters, OnListMessagesCompleted, state);
        }
        public IAsyncResult BeginListMessages(EnvelopeParts parts, ImapCriterion[] parameters)
        {
            return BeginListMessages(ImapMessageIdSet.AllMessages, parts, parameters, OnListMessagesCompleted, null);
        }
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, ImapCriterion[] parameters, AsyncCallback callback, object state)
        {
            return BeginListMessages(messageSet, ToListOptions(parts), parameters, callback, state);
        }
        /// <summary>
        /// The criteria array must not be null, but an empty array is accepted here. The checks run
        /// in the order messageSet, parameters, fields, so the first failing one decides which
        /// exception the caller sees.
        /// </summary>
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, ImapCriterion[] parameters, AsyncCallback callback, object state)
        {
            if (messageSet == null)
            {
                throw new ArgumentNullException("messageSet");
            }
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            if (fields == 0)
            {
                throw new ArgumentException("No fields specified.", "fields");
            }
            // The arguments are queued under FindMessages in the order messageSet, fields,
            // parameters. The criteria array is passed whole, as a single element.
            return BeginAsync(callback, state, ImapClientMethodList.FindMessages, new object[] { messageSet, fields, parameters });
        }
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, ImapCriterion[] parameters, object state)
        {
            return BeginListMessages(messageSet, ToListOptions(parts), parameters, state);
        }
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, ImapCriterion[] parameters, object state)
        {
            return BeginListMessages(messageSet, fields, parameters, OnListMessagesCompleted, state);
        }
        public IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, EnvelopeParts parts, ImapCriterion[] parameters)
        {
            return BeginListMessages(messageSet, ToListOptions(parts), parameters);
        }
        internal IAsyncResult BeginListMessages(ImapMessageIdSet messageSet, ImapMessageListOption fields, ImapCriterion[] parameters)
        {
            return BeginListMessages(messageSet, fields, parameters, OnListMessagesCompleted, null);
        }
        public IAsyncResult BeginSelect(string folder, bool readOnly, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            // readOnly is boxed into the array next to the folder for Select. The folder is
            // checked the same way as in the other operations that take a folder.
            return BeginAsync(callback, state, ImapClientMethodList.Select, new object[] { folder, readOnly });
        }
        public IAsyncResult BeginSelect(string folder, bool readOnly, object state)
        {
            return BeginSelect(folder, readOnly, OnSelectCompleted, state);
        }
        public IAsyncResult BeginSelect(string folder, bool readOnly)
        {
            return BeginSelect(folder, readOnly, OnSelectCompleted, null);
        }
        /// <summary>
        /// Sends a command the caller supplies. command must be non-empty and parameters non-null;
        /// an empty parameters array is allowed.
        /// </summary>
        public IAsyncResult BeginSendCommand(string command, object[] parameters, AsyncCallback callback, object state)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            if (command.Length == 0)
            {
                throw new ArgumentException("Command has zero length.", "command");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            // parameters is stored as one element of the outer array, next to command, not spread
            // into it.
            return BeginAsync(callback, state, ImapClientMethodList.SendCommand, new object[] { command, parameters });
        }
        public IAsyncResult BeginSendCommand(string command, object[] parameters, object state)
        {
            return BeginSendCommand(command, parameters, OnSendCommandCompleted, state);
        }
        public IAsyncResult BeginSendCommand(string command, object[] parameters)
        {
            return BeginSendCommand(command, parameters, OnSendCommandCompleted, null);
        }
        public IAsyncResult BeginFlag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            // Overloads without a keywords array pass null for keywords. ValidateCustomKeywords
            // and the Flag operation then receive null in that case.
            return BeginFlag(messageSet, action, flags, null, callback, state);
        }
        public IAsyncResult BeginFlag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags, object state)
        {
            // With OnFlagCompleted as the callback, this call resolves to the overload above,
            // which supplies the null keywords.
            return BeginFlag(messageSet, action, flags, OnFlagCompleted, state);
        }
        public IAsyncResult BeginFlag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags)
        {
            return BeginFlag(messageSet, action, flags, OnFlagCompleted, null);
        }
        public IAsyncResult BeginFlag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            // The sequence number is turned into an ImapMessageIdSet with ConstructMessageSet and
            // joins the set-based path. Changes by set, number or unique id all reach the same
            // Flag identifier.
            return BeginFlag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), action, flags, null, callback, state);
        }
        public IAsyncResult BeginFlag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags, object state)
        {
            return BeginFlag(sequenceNumber, action, flags, OnFlagCompleted, state);
        }
        public IAsyncResult BeginFlag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags)
        {
            return BeginFlag(sequenceNumber, action, flags, OnFlagCompleted, null);
        }
        public IAsyncResult BeginFlag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            return BeginFlag(ImapMessageIdSet.ConstructMessageSet(uniqueId), action, flags, null, callback, state);
        }
        public IAsyncResult BeginFlag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags, object state)
        {
            return BeginFlag(uniqueId, action, flags, OnFlagCompleted, state);
        }
        public IAsyncResult BeginFlag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags)
        {
            return BeginFlag(uniqueId, action, flags, OnFlagCompleted, null);
        }
        public IAsyncResult BeginFlag(ImapMessageIdSet messageSet, ImapFlagModifier action, ImapMessageFlags flags, string[] keywords, AsyncCallback callback, object state)
        {
            if (messageSet == null)
            {
                throw new ArgumentNullException("messageSet");
            }
            // The bitwise AND finds Recent inside any combination. For example, flags that hold
            // Recent plus another flag still give Recent after the AND, which is nonzero, so the
            // call throws whatever the action.
            if ((flags & ImapMessageFlags.Recent) != 0)
            {
                throw new ArgumentException("The 'Recent' flag cannot be set by the client, it is assigned and cleared automatically by the server.", "flags");
            }
            // Keywords are validated after the flag checks and before queueing, so any exception
            // raised for a keyword also reaches the calling thread.
            ImapComUtil.ValidateCustomKeywords(keywords);
            // The arguments are queued under Flag in the order set, action, flags, keywords.
            // keywords may be null here.
            return BeginAsync(callback, state, ImapClientMethodList.Flag, new object[] { messageSet, action, flags, keywords });
        }
        public IAsyncResult BeginFlag(int sequenceNumber, ImapFlagModifier action, ImapMessageFlags flags, string[] keywords, AsyncCallback callback, object state)
        {
            return BeginFlag(ImapMessageIdSet.ConstructMessageSet(sequenceNumber), action, flags, keywords, callback, state);
        }
        public IAsyncResult BeginFlag(string uniqueId, ImapFlagModifier action, ImapMessageFlags flags, string[] keywords, AsyncCallback callback, object state)
        {
            return BeginFlag(ImapMessageIdSet.ConstructMessageSet(uniqueId), action, flags, keywords, callback, state);
        }
        /// <summary>
        /// Uploads a MailMessage object into folder under UploadMessage1. The Stream and path forms
        /// below use UploadMessage3 and UploadMessage4, so the argument type chooses the operation
        /// identifier.
        /// </summary>
        public IAsyncResult BeginUploadMessage(string folder, MailMessage message, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            return BeginAsync(callback, state, ImapClientMethodList.UploadMessage1, new object[] { folder, message, flags });
        }
        public IAsyncResult BeginUploadMessage(string folder, MailMessage message, ImapMessageFlags flags, object state)
        {
            return BeginUploadMessage(folder, message, flags, OnUploadMessageCompleted, state);
        }
        public IAsyncResult BeginUploadMessage(string folder, MailMessage message, ImapMessageFlags flags)
        {
            return BeginUploadMessage(folder, message, flags, OnUploadMessageCompleted, null);
        }
        public IAsyncResult BeginUploadMessage(string folder, Stream input, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            // This Stream form does not read input.Length, so it places no size limit at this
            // point, unlike the form that also takes an internal date.
            return BeginAsync(callback, state, ImapClientMethodList.UploadMessage3, new object[] { folder, input, flags });
        }
        public IAsyncResult BeginUploadMessage(string folder, Stream input, ImapMessageFlags flags, object state)
        {
            return BeginUploadMessage(folder, input, flags, OnUploadMessageCompleted, state);
        }
        public IAsyncResult BeginUploadMessage(string folder, Stream input, ImapMessageFlags flags)
        {
            return BeginUploadMessage(folder, input, flags, OnUploadMessageCompleted, null);
        }
        public IAsyncResult BeginUploadMessage(string folder, string path, ImapMessageFlags flags, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            // path is tested only for null, so an empty path string is not rejected here, unlike
            // folder.
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            return BeginAsync(callback, state, ImapClientMethodList.UploadMessage4, new object[] { folder, path, flags });
        }
        public IAsyncResult BeginUploadMessage(string folder, string path, ImapMessageFlags flags, object state)
        {
            return BeginUploadMessage(folder, path, flags, OnUploadMessageCompleted, state);
        }
        public IAsyncResult BeginUploadMessage(string folder, string path, ImapMessageFlags flags)
        {
            return BeginUploadMessage(folder, path, flags, OnUploadMessageCompleted, null);
        }
        /// <summary>
        /// Folder rules match the other folder operations: null throws ArgumentNullException and ""
        /// throws ArgumentException. The name alone goes to Subscribe.
        /// </summary>
        public IAsyncResult BeginSubscribe(string folder, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            return BeginAsync(callback, state, ImapClientMethodList.Subscribe, new object[] { folder });
        }
        public IAsyncResult BeginSubscribe(string folder, object state)
        {
            return BeginSubscribe(folder, OnSubscribeCompleted, state);
        }
        public IAsyncResult BeginSubscribe(string folder)
        {
            return BeginSubscribe(folder, OnSubscribeCompleted, null);
        }
        /// <summary>
        /// Raw upload with an explicit internal date, queued under UploadRawMessage. Of the Stream
        /// uploads, only this one has the extra internalDate and length checks.
        /// </summary>
        public IAsyncResult BeginUploadMessage(string folder, Stream input, ImapMessageFlags flags, MailDateTime internalDate, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (internalDate == null)
            {
                throw new ArgumentNullException("internalDate");
            }
            // Stream.Length is a long, so a stream longer than int.MaxValue (2,147,483,647 bytes)
            // is refused. Reading Length on a stream that cannot seek throws NotSupportedException
            // from Stream itself.
            if (input.Length > int.MaxValue)
            {
                throw new InvalidOperationException("Stream is too long.");
            }
            return BeginAsync(callback, state, ImapClientMethodList.UploadRawMessage, new object[] { folder, input, flags, internalDate });
        }
        /// <summary>
        /// Undelete by set, by sequence number and by unique id each use their own identifier:
        /// UndeleteMessage, UndeleteMessage1 and UndeleteMessage2.
        /// </summary>
        public IAsyncResult BeginUndeleteMessage(ImapMessageIdSet messageSet, AsyncCallback callback, object state)
        {
            if (messageSet == null)
            {
                throw new ArgumentNullException("messageSet");
            }
            return BeginAsync(callback, state, ImapClientMethodList.UndeleteMessage, new object[] { messageSet });
        }
        public IAsyncResult BeginUndeleteMessage(ImapMessageIdSet messageSet, object state)
        {
            return BeginUndeleteMessage(messageSet, OnUndeleteMessageCompleted, state);
        }
        public IAsyncResult BeginUndeleteMessage(ImapMessageIdSet messageSet)
        {
            return BeginUndeleteMessage(messageSet, OnUndeleteMessageCompleted, null);
        }
        public IAsyncResult BeginUndeleteMessage(int sequenceNumber, AsyncCallback callback, object state)
        {
            // CheckMessageSet runs before queueing, so any exception it raises for the number is
            // thrown on the calling thread. The raw int, not a built set, is what gets passed.
            ImapMessageIdSet.CheckMessageSet(sequenceNumber);
            return BeginAsync(callback, state, ImapClientMethodList.UndeleteMessage1, new object[] { sequenceNumber });
        }
        public IAsyncResult BeginUndeleteMessage(int sequenceNumber, object state)
        {
            return BeginUndeleteMessage(sequenceNumber, OnUndeleteMessageCompleted, state);
        }
        public IAsyncResult BeginUndeleteMessage(int sequenceNumber)
        {
            return BeginUndeleteMessage(sequenceNumber, OnUndeleteMessageCompleted, null);
        }
        public IAsyncResult BeginUndeleteMessage(string uniqueId, AsyncCallback callback, object state)
        {
            // The unique-id form follows the same pattern: the string is checked, then passed as
            // it is.
            ImapMessageIdSet.CheckMessageSet(uniqueId);
            return BeginAsync(callback, state, ImapClientMethodList.UndeleteMessage2, new object[] { uniqueId });
        }
        public IAsyncResult BeginUndeleteMessage(string uniqueId, object state)
        {
            return BeginUndeleteMessage(uniqueId, OnUndeleteMessageCompleted, state);
        }
        public IAsyncResult BeginUndeleteMessage(string uniqueId)
        {
            return BeginUndeleteMessage(uniqueId, OnUndeleteMessageCompleted, null);
        }
        public IAsyncResult BeginDeselect(AsyncCallback callback, object state)
        {
            // Deselect without a purgeDeleted argument passes false. The bool overload below uses
            // the same UnselectFolder identifier.
            return BeginAsync(callback, state, ImapClientMethodList.UnselectFolder, new object[] { false });
        }
        public IAsyncResult BeginDeselect(object state)
        {
            return BeginDeselect(OnDeselectCompleted, state);
        }
        public IAsyncResult BeginDeselect()
        {
            return BeginDeselect(OnDeselectCompleted, null);
        }
        /// <summary>
        /// Only this form lets the caller choose purgeDeleted. It has no shorter overloads, so the
        /// caller must give a callback and state; a null callback is not rejected here.
        /// </summary>
        public IAsyncResult BeginDeselect(bool purgeDeleted, AsyncCallback callback, object state)
        {
            return BeginAsync(callback, state, ImapClientMethodList.UnselectFolder, new object[] { purgeDeleted });
        }
        public IAsyncResult BeginUnsubscribe(string folder, AsyncCallback callback, object state)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            if (folder.Length == 0)
            {
                throw new ArgumentException("String cannot have zero length.", "folder");
            }
            // Unsubscribe checks the folder the same way as Subscribe, and passes the folder alone
            // under Unsubscribe.
            return BeginAsync(callback, state, ImapClientMethodList.Unsubscribe, new object[] { folder });
        }
        public IAsyncResult BeginUnsubscribe(string folder, object state)
        {
            return BeginUnsubscribe(folder, OnUnsubscribeCompleted, state);
        }
        public IAsyncResult BeginUnsubscribe(string folder)
        {
            return BeginUnsubscribe(folder, OnUnsubscribeCompleted, null);
        }
        /// <summary>
        /// Completes a handle by passing it to EndAsync with the CheckForServerNotification
        /// identifier, then unboxing the result to bool. The cast throws InvalidCastException if
        /// EndAsync returns an object that is not a bool, and NullReferenceException if it returns
        /// null.
        /// </summary>
        public bool EndNoop(IAsyncResult asyncResult)
        {
            return (bool)EndAsync(asyncResult, ImapClientMethodList.CheckForServerNotification);
        }
    }
}
