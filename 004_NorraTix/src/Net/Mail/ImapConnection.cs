using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using NorraTix.Net.Mime;
using NorraTix.Net.Sspi;
using NorraTix.Security.Cryptography;

namespace NorraTix.Net.Mail {
	/// <summary>
	/// Contains extensions to IMAP (internet message access protocol).
	/// <para>
	/// Extensions support can be tested with <see cref="ImapClient.Extensions">ImapClient.Extensions</see>. Some methods are only available when the corresponding extension is supported.
	/// </para>
	/// </summary>
	[Flags]
	internal enum ImapExtensions : long {
		/// <summary>
		/// Supports no extensions.
		/// </summary>
		None = 0x00,
		/// <summary>
		/// Support for non-synchronized literals.
		/// </summary>
		LiteralPlus = 0x02,
		/// <summary>
		/// Supports efficient methods for synchronizing client/server state.
		/// </summary>
		Idle = 0x04,
		/// <summary>
		/// Supports mailboxes with constant unique id values independent of message sequence numbers.
		/// </summary>
		UniqueIdPlus = 0x01,
		/// <summary>
		/// Supports reflecting special-use attributes of folders.
		/// </summary>
		Xlist = 0x08,
		/// <summary>
		/// All defined extensions.
		/// </summary>
		All = 0x0F
	}

	/// <summary>
	/// Modifier used for changing message flags.
	/// </summary>
	public enum ImapFlagModifier
	{
		/// <summary>
		/// Add specified message flags.
		/// </summary>
		Add,
		/// <summary>
		/// Remove specified message flags.
		/// </summary>
		Remove,
		/// <summary>
		/// Replace all message flags with specified flags.
		/// </summary>
		Replace
	}

	/// <summary>
	/// Ways a message can be addressed. Empty comes first and is 0, so a field of this type that
	/// was never assigned reads as Empty rather than as either identifier.
	/// </summary>
	internal enum ImapIdentificationMethod {
		Empty,
		None = Empty,
		SequenceNumber,
		MessageId
	}

	/// <summary>
	/// Event type for <see cref="ImapClient.ListProcessing">ImapClient.ListProcessing</see> event.
	/// </summary>
	public enum ImapListProcessingType {
		/// <summary>
		/// Message list is used. Argument will be <see cref="ImapMessageAttributes">ImapMessageAttributes</see>.
		/// </summary>
		MessageList,
		/// <summary>
		/// Folder list is used. Argument will be <see cref="ImapFolderAttributes">ImapFolderAttributes</see>.
		/// </summary>
		FolderList,
	}

	/// <summary>
	/// Specifies which attributes to select when obtaining message lists from the server.
	/// </summary>
	[Flags]
	public enum ImapMessageFlags {
		/// <summary>
		/// None.
		/// </summary>
		None,
		/// <summary>
		/// Message has been read.
		/// </summary>
		Seen = 0x0001,
		/// <summary>
		/// Message has been answered.
		/// </summary>
		Answered = 0x0002,
		/// <summary>
		/// Message is "flagged" for urgent/special attention.
		/// </summary>
		Flagged = 0x0004,
		/// <summary>
		/// Message is "deleted" for later mail removal.
		/// </summary>
		Deleted = 0x0008,
		/// <summary>
		/// Message has not completed composition (marked as a draft).
		/// </summary>
		Draft = 0x0010,
		/// <summary>
		/// Message is "recently" arrived in this mailbox.
		/// </summary>
		Recent = 0x0020,
		/// <summary>
		/// Client can create custum keywords (CREATE_FLAGS).
		/// </summary>
		Keywords = 0x1000,
	}

	/// <summary>
	/// Specifies which details to retrieve about the messages.
	/// </summary>
	[Flags]
	internal enum ImapMessageListOption {
		/// <summary>
		/// Sequence number.
		/// </summary>
		SequenceNumber = 0x01,
		/// <summary>
		/// Message ID.
		/// </summary>
		MessageId = 0x02,
		/// <summary>
		/// Length of message data.
		/// </summary>
		Length = 0x04,
		/// <summary>
		/// Message flags.
		/// </summary>
		Flags = 0x08,
		/// <summary>
		/// Server date/time the message was received.
		/// </summary>
		ReceivedDate = 0x10,
		/// <summary>
		/// Envelope (message summary), consistent of all savailble headers.
		/// </summary>
		Envelope = 0x01 + 0x02 + 0x04 + 0x08 + 0x10 + 0x100,
		/// <summary>
		/// Body structure summary.
		/// </summary>
		Body = 0x400,
		/// <summary>
		/// Message body structure and detailed content information.
		/// </summary>
		AttachmentInfo = 0x800,
		/// <summary>
		/// Full message headers.
		/// </summary>
		FullHeaders = 0x1f + 0x100 + 0x200,
		/// <summary>
		/// Fast essentials.
		/// </summary>
		Fast = 0x01 + 0x02 + 0x04 + 0x08 + 0x10,
		TextBody = 0x1000,
		HtmlBody = 0x2000,
		All = Envelope | FullHeaders | Body | AttachmentInfo | TextBody | HtmlBody,
	}

	/// <summary>
	/// Specifies which details to retrieve about the contents of messages.
	/// </summary>
	[Flags]
	public enum EnvelopeParts {
		/// <summary>
		/// Message flags.
		/// </summary>
		Flags = 0x01,
		/// <summary>
		/// Server date/time the message was received.
		/// </summary>
		DateReceived = 0x02,
		/// <summary>
		/// Length of message data.
		/// </summary>
		Size = 0x04,
		/// <summary>
		/// Message summary, consistent of all savailble headers.
		/// </summary>
		Envelope = 0x08,
		/// <summary>
		/// Body structure consisting of media type, message fields and description, encoding, charset, size in lines/octets and a message envelope etc.
		/// </summary>
		BodyStructure = 0x10,
		/// <summary>
		/// Prefetch IMAP message unique id (requires the server support the Unique ID extension, surrounded with signs: <em>+</em> in output). 
		/// </summary>
		UniqueId = 0x20,
		/// <summary>
		/// Sequence number (<see cref="ImapMessage.SequenceNumber">ImapMessage.SequenceNumber</see>).
		/// </summary>
		SequenceNumber = 0x40,
		/// <summary>
		/// Full message header (<see cref="ImapMessage.FullHeaders">ImapMessage.FullHeaders</see>).
		/// </summary>
		FullHeaders = 0x80,
		/// <summary>
		/// Plain UTF-8 message text body (<see cref="ImapMessage.Body">ImapMessage.Body</see>).
		/// </summary>
		Body = 0x100,
		/// <summary>
		/// All contents (except <see cref="EnvelopeParts.UniqueId">EnvelopeParts.UniqueId</see> and <see cref="EnvelopeParts.SequenceNumber">EnvelopeParts.SequenceNumber</see> types).
		/// </summary>
		All = 0xffff,
	}

	/// <summary>
	/// Defines delegate of event handler for event <see cref="ImapClient.Progress">ImapClient.Progress</see>.
	/// </summary>
	public delegate void ImapProgressEventHandler(object sender, ImapProgressEventArgs e);

	#region Event Handlers

	/// <summary>
	/// Event exposing list retrieval progress for client to take over the processing from the library.
	/// </summary>
	public delegate void ImapListProcessingEventHandler(object sender, ImapListProcessingEventArgs e);

	/// <summary>
	/// Types of update events.
	/// </summary>
	public enum ImapUpdateEvent
	{
		/// <summary>
		/// New messages were received.
		/// </summary>
		RecentMessagesReceived,

		/// <summary>
		/// Some message was removed from other client.
		/// </summary>
		MessageRemoved,
		
		/// <summary>
		/// Error in <see cref="ImapClient.Idle">ImapClient.Idle</see> state. 
		/// </summary>
		Error
	}

	/// <summary>
	/// Defines delegate of event handler for event <see cref="ImapClient.Update">ImapClient.Update</see>.
	/// </summary>
	public delegate void ImapUpdateEventHandler(object sender, ImapUpdateEventArgs e);

	#endregion

	/// <summary>
	/// Tri-state answer. No is 0, so an unassigned field reads as No; a state that has not been
	/// determined yet must be set to Unknown explicitly.
	/// </summary>
	internal enum ImapYesNoUnknowStates {
		No,
		Yes,
		Unknown
	}

	/// <summary>
	/// Classification of a server response. The values are fixed explicitly. Ok is 0 and is
	/// therefore the default of an unassigned field. Unknown is -1 so it never overlaps a
	/// recognized code.
	/// </summary>
	internal enum ImapResponseCode {
		[UltimateEntityAttribute()]
		Ok = 0,
		/// <summary>
		/// The server waits for more client data before it completes the command, as IMAP requires
		/// for synchronizing literals.
		/// </summary>
		ContinuationRequest = 1,
		[UltimateEntityAttribute()]
		Unsolicited = 2,
		[UltimateEntityAttribute()]
		No = 3,
		[UltimateEntityAttribute()]
		Bad = 4,
		[UltimateEntityAttribute()]
		Unknown = -1
	}

	/// <summary>
	/// What a response read should accept. These are plain values, not flags: CommandOrContinuation
	/// is 3, not Command | Continuation (0 | 1 = 1). Test it with equality, never with a bit mask.
	/// </summary>
	internal enum ImapResponseType {
		[UltimateEntityAttribute()]
		Command = 0,
		[UltimateEntityAttribute()]
		Continuation = 1,
		[UltimateEntityAttribute()]
		Available = 2,
		[UltimateEntityAttribute()]
		CommandOrContinuation = 3,
		Unknown = -1
	}
}
