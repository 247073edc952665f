using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Runtime.Serialization;

using NorraTix.Collections;
using NorraTix.Net.Mime;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mail
{
	/// <summary>Represents a message.</summary>
	[Serializable]
	public sealed class ImapMessage
	{
		private readonly ArrayList _msgParts = new ArrayList();
		private int _numOfAttachments;
		private Exception _messageBodyExc;
		private string _msgBodyHtml;
		private string _msgBodyText;
		private MailDateTime _date;
		private ImapMessageListOption _options;
		private ImapMessageFlags _messageflags;
		private MimeMessage _mimeHeaders;
		private Exception _mimeHeadersExc;
		private string[] _arrKeywords;
		private long _msgSize;
		private int _seqNumber;
		private byte[] _messageRawHeaders;
		private byte[] _messageRawMessage;
		private bool _enveloped;
		private string _msgUid;

#region constructor

		internal ImapMessage(int number, ImapMessageListOption fields)
		{
			_seqNumber = number;
			_messageflags = ImapMessageFlags.None;
			_mimeHeaders = new MimeMessage();
			_options = fields;
		}
#endregion

		/// <summary>
		/// Clears the identifiers the caller did not ask for. The collection clears its lookup
		/// tables in step with this, in ApplyFields.
		/// </summary>
		internal void SetOptions(ImapMessageListOption fields)
		{
			if ((fields & ImapMessageListOption.MessageId) != ImapMessageListOption.MessageId)
			{
				_msgUid = null;
			}
			if ((fields & ImapMessageListOption.SequenceNumber) != ImapMessageListOption.SequenceNumber)
			{
				_seqNumber = 0;
			}
			// When no body text was obtained, the body flags are dropped so the options do not
			// claim a body is present.
			if ((_msgBodyText == null) && (_msgBodyHtml == null))
			{
				_options &= ~(ImapMessageListOption.Body | ImapMessageListOption.TextBody | ImapMessageListOption.HtmlBody);
			}
		}

		/// <summary>Gets the keywords of this message.</summary>
		public string[] Keywords
		{
			get
			{
				if (_arrKeywords == null)
				{
					return new string[0];
				}
				return _arrKeywords;
			}
		}

		internal MessagePart GetMessagePart(int index)
		{
			return ((MessagePart) _msgParts[index]);
		}

		/// <summary>
		/// Each address is a list of at least four items: personal name, an item that is not read,
		/// mailbox, host. Entries with fewer items or no host are skipped.
		/// </summary>
		private static MailAddressCollection ProcessAddressList(object node)
		{
			MailAddressCollection retAddresses = new MailAddressCollection();

			ImapItem addressList = node as ImapItem;
			if (addressList != null)
			{
				for (int i=0; i < addressList.ChildNodes; i++)
				{
					ImapItem mailBox = addressList.GetObjNode(i) as ImapItem;
					if (mailBox == null || mailBox.ChildNodes < 4)
					{
						continue;
					}
					string personal = mailBox.GetStrNode(0);
					string mailbox = mailBox.GetStrNode(2);
					string hostname = mailBox.GetStrNode(3);
					if (hostname == null)
					{
						continue;
					}
					if (personal != null)
					{
						// The name goes through a header parse, which decodes any encoded words it
						// contains. Subject is used only as a free-text header name.
						personal = (new MailHeader("Subject", personal).Value).ToString();
					}
					MailAddress add;
					if (!string.IsNullOrEmpty(mailbox) && !string.IsNullOrEmpty(hostname))
					{
						add = new MailAddress(mailbox + '@' + hostname, personal);
					}
					else
					{
						// A host with an empty mailbox still produces an entry that carries only
						// the display name.
						add = new MailAddress((string)null, personal);
					}
					retAddresses.Add(add);
				}
			}

			return retAddresses;
		}

		/// <summary>
		/// Walks a BODYSTRUCTURE tree. It records the text parts as fetchable sections, counts the
		/// other parts as attachments, and sets the enveloped flag for signed and S/MIME content.
		/// The section is a dotted prefix with a trailing dot, such as "1.2.".
		/// </summary>
		private void ApplyViews(ImapItem node, string section)
		{
			if (node.ChildNodes >= 2)
			{
				// body extension
				string mtype = node.GetStrNode(0);
				// A null first item means a multipart. Its last item is taken as the subtype and
				// the ones before it as the child parts.
				if (mtype == null)
				{
					// multipart
					string mmulti = node.GetStrNode(node.ChildNodes - 1);
					
					if (mmulti != null)
					{
						ImapItem n;

						// Assume signed message is enveloped
						if (String.Compare(mmulti, "signed", true, CultureInfo.InvariantCulture) == 0)
						{
							_enveloped = true;
							n = node.GetObjNode(0) as ImapItem;
							if (n != null)
							{
								// Only the first child of a signed multipart is inspected; the
								// signature part is neither counted nor recorded.
								ApplyViews(n, section + "1.");
							}
						}
						else if (String.Compare(mmulti, "alternative", true, CultureInfo.InvariantCulture) == 0)
						{
							for (int i = 0; i < node.ChildNodes - 1; i ++)
							{
								n = node.GetObjNode(i) as ImapItem;
								if (n != null)
								{
									ApplyViews(n, section + (i + 1) + ".");
								}
							}
						}
						else
						{
							// Mixed and other subtypes count as one attachment and only their
							// first child is examined. Later children add nothing to the count.
							_numOfAttachments ++;
							n = node.GetObjNode(0) as ImapItem;
							if (n != null)
							{
								ApplyViews(n, section + "1.");
							}
						}
					}
					return;
				}
				else if (node.ChildNodes >= 6)
				{
					string msub = node.GetStrNode(1);
					if (String.Compare(mtype, "application", true, CultureInfo.InvariantCulture) == 0 && msub != null)
					{
						// mask the .p7m security smime thing...
						if (String.Compare(msub, "pkcs7-mime", true, CultureInfo.InvariantCulture) == 0)
						{
							_enveloped = true;
							return;
						}
						else if (String.Compare(msub, "x-pkcs7-mime", true, CultureInfo.InvariantCulture) == 0)
						{
							_enveloped = true;
							return;
						}
					}
					if (String.Compare(mtype, "multipart", true, CultureInfo.InvariantCulture) == 0 && msub != null)
					{
						if (String.Compare(msub, "signed", true, CultureInfo.InvariantCulture) == 0)
						{
							_enveloped = true;
							return;
						}
					}
					if (String.Compare(mtype, "text", true, CultureInfo.InvariantCulture) == 0)
					{
						if (msub != null)
						{
							msub = msub.ToLower(CultureInfo.InvariantCulture);
							string msubEnc = node.GetStrNode(5);
							// A missing transfer encoding defaults to 7bit, and a charset missing
							// from the parameter pairs defaults to us-ascii.
							msubEnc = (msubEnc == null)?"7bit":msubEnc.ToLower(CultureInfo.InvariantCulture);
							ImapItem lp = node.GetObjNode(2) as ImapItem;
							string charset = "us-ascii";
							if (lp != null)
							{
								// Parameters come as alternating key and value items. An unpaired
								// trailing key is ignored.
								for (int i = 0; i < lp.ChildNodes - 1; i += 2)
								{
									string lKey = lp.GetStrNode(i);
									string lVal = lp.GetStrNode(i+1);
									if (String.Compare(lKey, "charset", true, CultureInfo.InvariantCulture) == 0)
									{
										charset = lVal;
										break;
									}
								}
							}
							// Drops the trailing dot, so "1.2." becomes "1.2". A single-part
							// message at the top level uses TEXT.
							section = section.Length == 0?"TEXT":section.Substring(0, section.Length - 1);
							_msgParts.Add(new MessagePart(msub, charset, msubEnc, section));
						}
					}
					else
					{
						_numOfAttachments ++;
					}
				}
			}
		}

		/// <summary>
		/// Always closes the input, even when the MIME parse fails. On failure the body flags are
		/// cleared and the exception is kept for BodyProblem.
		/// </summary>
		private void ApplyViewsFromTextStream(String name, Stream input)
		{
			// Load it into a MimeBodyPart and get the first text
			try
			{
				MimeMessage msg = new MimeMessage();
				msg.Settings = MimeEntitySettings.IgnoreUnparsableHeaders;
				msg.Load(input);

				string txt = msg.ContentText;
				if (name == "BODY.HTML")
				{
					_msgBodyHtml = txt;
				}
				else if (name == "BODY.PLAIN")
				{
					_msgBodyText = txt;
				}
			}
			catch (MimeException mse)
			{
				_options &= ~(ImapMessageListOption.Body | ImapMessageListOption.TextBody | ImapMessageListOption.HtmlBody);
				_messageBodyExc = mse;
			}
			finally
			{
				input.Close();
			}
		}

		/// <summary>
		/// ENVELOPE has ten items in a fixed order: date, subject, from, sender, reply-to, to, cc,
		/// bcc, in-reply-to, message-id.
		/// </summary>
		private void ApplyEnvelope(ImapItem env)
		{
			try
			{
				if (env.ChildNodes < 10)
				{
					throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
				}

				MimeMessage msg = new MimeMessage();

				string date = env.GetStrNode(0);
				if (date != null)
				{
					msg.Headers.Add("Date", date);
				}
				string subject = env.GetStrNode(1);
				if (subject != null)
				{
					msg.Headers.Add("Subject", subject);
				}
				msg.Headers.Add(new MailHeader("From", ProcessAddressList(env.GetObjNode(2))));
				MailAddressCollection sender = ProcessAddressList(env.GetObjNode(3));
				// Only the first sender address becomes the Sender header.
				if(sender.Count>0)
				{
					msg.Headers.Add(new MailHeader("Sender", sender[0]));
				}
				msg.Headers.Add(new MailHeader("Reply-To", ProcessAddressList(env.GetObjNode(4))));
				msg.Headers.Add(new MailHeader("To", ProcessAddressList(env.GetObjNode(5))));
				msg.Headers.Add(new MailHeader("Cc", ProcessAddressList(env.GetObjNode(6))));
				msg.Headers.Add(new MailHeader("Bcc", ProcessAddressList(env.GetObjNode(7))));
				string inReplyTo = env.GetStrNode(8);
				if (inReplyTo != null)
				{
					msg.Headers.Add("In-Reply-To", inReplyTo);
				}
				string msgId = env.GetStrNode(9);
				if (msgId != null)
				{
					msg.Headers.Add("Message-ID", msgId);
				}
				_mimeHeaders = msg;
			}
			catch (ImapException ie)
			{
				_options &= ~(ImapMessageListOption.Envelope);
				_mimeHeadersExc = ie;
				_mimeHeaders = new MimeMessage();
				_mimeHeaders.Subject = "Unparsable envelope.";
			}
			catch (MimeException entExc)
			{
				_options &= ~(ImapMessageListOption.Envelope);
				_mimeHeadersExc = entExc;
				_mimeHeaders = new MimeMessage();
				_mimeHeaders.Subject = "Unparsable envelope.";
			}
		}

		private void ProcessRawHeaders(byte[] headers)
		{
			try
			{
				MemoryStream ms = new MemoryStream(headers, false);
				MimeMessage msg = new MimeMessage();
				msg.Settings = MimeEntitySettings.IgnoreUnparsableHeaders;
				msg.Load(ms);
				_mimeHeaders = msg;
			}
			catch (MimeException entExc)
			{
				// Keeps only the Fast options bits, dropping the others.
				_options &= ImapMessageListOption.Fast;
				_mimeHeadersExc = entExc;
				_mimeHeaders = new MimeMessage();
				_mimeHeaders.Subject = "Unparsable headers.";
			}
		}

		/// <summary>
		/// Applies one FETCH item. The parse argument is false for raw fetches, which keep the full
		/// message bytes and skip header parsing.
		/// </summary>
		internal void ApplyParam(string name, object val, bool parse)
		{
			ImapItem listVal = val as ImapItem;
			byte[] bytesVal = val as byte[];
			switch (name)
			{
				case null:
					break;
				case "BODY[]":
				case "BODY.PEEK[]":
				case "RFC822":
					if ((bytesVal != null) && (parse == false))
					{
						_messageRawMessage = (byte[])val;
					}
					break;
                case "RFC822.SIZE":
					// A missing or non-numeric size gives 0.
					_msgSize = ImapComUtil.ConvertToInt64(ImapItem.ToString(val, Encoding.ASCII), 0L);
					break;
				case "INTERNALDATE":
				{
					string textDate = ImapItem.ToString(val, Encoding.ASCII);
					if (textDate != null)
					{
						_date = new MailHeader("Date", textDate).Value as MailDateTime;
					}
					break;
				}
				case "RFC822.HEADER":
				case "BODY.PEEK[HEADER]":
				case "BODY[HEADER]":
					if (bytesVal != null)
					{
						_messageRawHeaders = bytesVal;
						if (parse)
						{
							ProcessRawHeaders(bytesVal);
						}
					}
					break;
				case "ENVELOPE":
					if (listVal != null)
					{
						ApplyEnvelope(listVal);
					}
					break;
				case "BODY":
					if (listVal != null)
					{
						ApplyViews(listVal, "");
					}
					break;
				case "BODY.PLAIN":
				case "BODY.HTML":
				{
					// The value is expected to be a Stream here; ApplyViewsFromTextStream closes
					// it.
					Stream ms = val as Stream;
					ApplyViewsFromTextStream(name, ms);
					break;
				}
				case "FLAGS":
					if (listVal != null)
					{
						_messageflags = ImapComUtil.ProcessFlags(listVal);
						_arrKeywords = ImapComUtil.ProcessKeywords(listVal);
						// A null keyword list clears the Keywords flag, so Flags and Keywords stay
						// consistent.
						if (_arrKeywords == null)
						{
							_messageflags &= ~(ImapMessageFlags.Keywords);
						}
						else
						{
							_messageflags |= ImapMessageFlags.Keywords;
						}
					}
					break;
				case "UID":
					_msgUid = val as string;
					break;
			}
		}

		/// <summary>Gets the list of blind-carbon-copy recipients.</summary>
		public MailAddressCollection Bcc
		{
			get
			{
				return _mimeHeaders.Bcc;
			}
		}

		/// <summary>Gets the HTML body of this message.</summary>
		public string BodyHtml
		{
			get
			{
				return _msgBodyHtml??string.Empty;
			}
		}

		/// <summary>Gets the Exception associated with the MessageTextPart.</summary>
		public Exception BodyProblem
		{
			get
			{
				return _messageBodyExc;
			}
		}

		/// <summary>Gets the text body of this message.</summary>
		public string BodyText
		{
			get
			{
				if (_msgBodyText == null)
				{
					return "";
				}
				return _msgBodyText;
			}
		}

		/// <summary>Gets the list of carbon-copy-recipients.</summary>
		public MailAddressCollection Cc
		{
			get
			{
				return _mimeHeaders.Cc;
			}
		}

		/// <summary>Gets the date specified in the message.</summary>
		public MailDateTime Date
		{
			get
			{
				// This is the Date header from the message; ReceivedDate holds the server's
				// INTERNALDATE.
				return _mimeHeaders.Date;
			}
		}

		/// <summary>Gets the flags of this message.</summary>
		public ImapMessageFlags Flags
		{
			get
			{
				return _messageflags;
			}
		}

		/// <summary>Gets the sender of this message.</summary>
		public MailAddressCollection From
		{
			get
			{
				return _mimeHeaders.From;
			}
		}

		/// <summary>Gets a value indicating whether the message has an attachment.</summary>
		public bool HasAttachment
		{
			get
			{
				if (_numOfAttachments <= 0)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>Gets a value indicating whether the message has an HTML body.</summary>
		public bool HasBodyHtml
		{
			get
			{
				return (_msgBodyHtml != null);
			}
		}

		/// <summary>Gets a value indicating whether the message has a text body.</summary>
		public bool HasBodyText
		{
			get
			{
				return (_msgBodyText != null);
			}
		}

		/// <summary>Gets the header fields of this message.</summary>
		public MailHeaderCollection Headers
		{
			get
			{
				return _mimeHeaders.Headers;
			}
		}

		/// <summary>Gets the Exception associated with the headers.</summary>
		public Exception HeadersProblem
		{
			get
			{
				return _mimeHeadersExc;
			}
		}

		/// <summary>Gets a value indicating whether the message has been answered.</summary>
		public bool Answered
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Answered) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message has been deleted.</summary>
		public bool Deleted
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Deleted) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message is tagged as draft.</summary>
		public bool Draft
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Draft) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message is tagged as flagged.</summary>
		public bool Flagged
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Flagged) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message is new.</summary>
		public bool Recent
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Recent) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message has been seen before.</summary>
		public bool Seen
		{
			get
			{
				return ((_messageflags & ImapMessageFlags.Seen) != 0);
			}
		}

		/// <summary>Gets a value indicating whether the message is enveloped.</summary>
		public bool Enveloped
		{
			get
			{
				return _enveloped;
			}
		}

		/// <summary>Gets the size of the this message in bytes.</summary>
		public long Size
		{
			get
			{
				return _msgSize;
			}
		}

		/// <summary>Gets the unique identifier of this message.</summary>
		public string MessageId
		{
			get
			{
				MessageIdentifier msgId = _mimeHeaders.MessageId;
				if (msgId == null)
				{
					return null;
				}
				return msgId.Id;
			}
		}

		internal int MessagePartCount
		{
			get
			{
				return _msgParts.Count;
			}
		}

		/// <summary>Gets the raw headers received from the server.</summary>
		public byte[] RawHeaders
		{
			get
			{
				return _messageRawHeaders;
			}
		}

		/// <summary>Gets the RFC822 message received from the server.</summary>
		public byte[] RawMessageData
		{
			get
			{
				return _messageRawMessage;
			}
		}
		/// <summary>Gets the date this message was received.</summary>
		public MailDateTime ReceivedDate
		{
			get
			{
				return _date;
			}
		}

		/// <summary>Gets the recipients to reply to.</summary>
		public MailAddressCollection ReplyTo
		{
			get
			{
				return _mimeHeaders.ReplyTo;
			}
		}

		/// <summary>Gets the sender of this message.</summary>
		public MailAddress Sender
		{
			// Falls back to the first From address when there is no Sender header.
			get
			{
				MailAddress sender = _mimeHeaders.Sender;
				if (sender != null)
				{
					return sender;
				}
				if (_mimeHeaders.From.Count > 0)
				{
					return _mimeHeaders.From[0];
				}
				return null;
			}
		}

		/// <summary>Gets the sequence number (local to the folder).</summary>
		public int SequenceNumber
		{
			get
			{
				return _seqNumber;
			}
		}

		/// <summary>Gets the subject of this message</summary>
		public string Subject
		{
			get
			{
				return _mimeHeaders.Subject;
			}
		}

		/// <summary>Gets the list of (primary) recipients.</summary>
		public MailAddressCollection To
		{
			get
			{
				return _mimeHeaders.To;
			}
		}

		/// <summary>Gets the unique identifier of this message.</summary>
		public string UniqueId
		{
			get
			{
				return _msgUid;
			}
		}
	}

	/// <summary>Provides a custom method for comparing two instances of the <see cref="ImapMessage" /> class for date/time sorting.</summary>
	public class ImapMessageDateTimeComparer : IComparer<ImapMessage>
	{
		/// <summary>Compares two instances of <see cref="ImapMessage" /> for date/time sorting (oldest first).</summary>
		public int Compare(ImapMessage x, ImapMessage y)
		{
			// Orders by ReceivedDate, the server's INTERNALDATE, not by the Date header.
			if (x.ReceivedDate > y.ReceivedDate)
			{
				return 1;
			}
			if (x.ReceivedDate < y.ReceivedDate)
			{
				return -1;
			}
			return 0;
		}
	}

	/// <summary>Provides a custom method for comparing two instances of the <see cref="ImapMessage" /> class for descending date/time sorting.</summary>
	public class ImapMessageDateTimeDescComparer : IComparer<ImapMessage>
	{
		/// <summary>Compares two instances of <see cref="ImapMessage" /> for descending date/time sorting (newest first).</summary>
		public int Compare(ImapMessage x, ImapMessage y)
		{
			if (x.ReceivedDate > y.ReceivedDate)
			{
				return -1;
			}
			if (x.ReceivedDate < y.ReceivedDate)
			{
				return 1;
			}
			return 0;
		}
	}

	/// <summary>Provides a custom method for comparing two instances of the <see cref="ImapMessage" /> class for <c>From</c> sorting.</summary>
	public class ImapMessageFromComparer : IComparer<ImapMessage>
	{
		/// <summary>Compares two instances of <see cref="ImapMessage" /> for <c>From</c> sorting.</summary>
		public int Compare(ImapMessage x, ImapMessage y)
		{
			string fromX = x.From.ToString();
			string fromY = y.From.ToString();
			return fromX.CompareTo(fromY);
		}
	}

	/// <summary>Represents an message collection.</summary>
	[Serializable]
	public sealed class ImapMessageCollection : ICollection, ICollection<ImapMessage>, ISerializable
	{
		private readonly List<ImapMessage> _list;
		private readonly Hashtable _numTable;
		private readonly Hashtable _uidTable;

		/// <summary>Construct an empty message collection.</summary>
		public ImapMessageCollection()
			: this(new List<ImapMessage>(), new Hashtable(), new Hashtable())
		{
		}

		/// <summary>
		/// Only the list is serialized, and the tables are rebuilt from it on load. If two messages
		/// share a key, the first one in the list wins.
		/// </summary>
		private ImapMessageCollection(SerializationInfo info, StreamingContext context)
		{
			_uidTable = new Hashtable();
			_numTable = new Hashtable();
			_list = (List<ImapMessage>)info.GetValue("list", typeof(List<ImapMessage>));
			FillTables();
		}

		private ImapMessageCollection(List<ImapMessage> itemList, Hashtable uidTable, Hashtable numTable)
		{
			_uidTable = uidTable;
			_numTable = numTable;
			_list = itemList;
		}

		/// <summary>Adds a message to the collection.</summary>
		public void Add(ImapMessage item)
		{
			lock (_list)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				// Both duplicate checks run before the list is changed. A sequence-number clash
				// after a UID was added still leaves that UID in the table.
				if (item.UniqueId != null)
				{
					if (_uidTable.Contains(item.UniqueId))
					{
						throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "ImapMessageCollection already contains message with message ID '{0}'.", item.UniqueId), "item");
					}
					_uidTable.Add(item.UniqueId, item);
				}

				if (item.SequenceNumber != 0)
				{
					if (_numTable.Contains(item.SequenceNumber))
					{
						throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "ImapMessageCollection already contains message with sequence number '{0}'.", item.SequenceNumber), "item");
					}
					_numTable.Add(item.SequenceNumber, item);
				}
				_list.Add(item);
			}
		}

		internal void ApplyFields(ImapMessageListOption fields)
		{
			foreach (ImapMessage msg in _list)
			{
				msg.SetOptions(fields);
			}
			if ((fields & ImapMessageListOption.MessageId) != ImapMessageListOption.MessageId)
			{
				_uidTable.Clear();
			}
			if ((fields & ImapMessageListOption.SequenceNumber) != ImapMessageListOption.SequenceNumber)
			{
				_numTable.Clear();
			}
		}

		/// <summary>Creates a clone of the message collection.</summary>
		public ImapMessageCollection Clone()
		{
			List<ImapMessage> itemList = new List<ImapMessage>(_list);
			return new ImapMessageCollection(itemList, (Hashtable)_uidTable.Clone(), (Hashtable)_numTable.Clone());
		}

		private void FillTables()
		{
			for (int i = 0; i < _list.Count; i++)
			{
				ImapMessage msg = _list[i];
				if ((msg.UniqueId != null) && !_uidTable.Contains(msg.UniqueId))
				{
					_uidTable.Add(msg.UniqueId, msg);
				}
				if ((msg.SequenceNumber != 0) && !_numTable.Contains(msg.SequenceNumber))
				{
					_numTable.Add(msg.SequenceNumber, msg);
				}
			}
		}

		/// <summary>Searches for the message with the specified sequence number.</summary>
		public ImapMessage Find(int sequenceNumber)
		{
			return (ImapMessage)_numTable[sequenceNumber];
		}

		/// <summary>Searches for the message with the specified unique identifier.</summary>
		public ImapMessage Find(string uniqueId)
		{
			return (ImapMessage)_uidTable[uniqueId];
		}

		IEnumerator<ImapMessage> IEnumerable<ImapMessage>.GetEnumerator()
		{
			return EnumHelper.ToEnumerator<ImapMessage>(GetEnumerator());
		}

		/// <summary>Returns an enumerator that iterates through the message collection.</summary>
		public IEnumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>Removes a message from the collection.</summary>
		public bool Remove(ImapMessage item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			bool ret;
			lock (_list)
			{
				if (!_list.Contains(item))
				{
					return false;
				}

				_list.Remove(item);

				if (item.UniqueId != null)
				{
					_uidTable.Remove(item.UniqueId);
				}
				if (item.SequenceNumber != 0)
				{
					_numTable.Remove(item.SequenceNumber);
				}
				ret = true;
			}
			return ret;
		}

		/// <summary>Removes the message at the specified index from a message collection.</summary>
		public void RemoveAt(int index)
		{
			lock (_list)
			{
				if ((index < 0) || (index >= _list.Count))
				{
					throw new ArgumentOutOfRangeException("index", index, "Index is out of the bounds of an array.");
				}
				ImapMessage msg = _list[index];
				_list.RemoveAt(index);
				if (msg.UniqueId != null)
				{
					_uidTable.Remove(msg.UniqueId);
				}
				if (msg.SequenceNumber != 0)
				{
					_numTable.Remove(msg.SequenceNumber);
				}
			}
		}

		internal ImapMessageIdSet RemoveMissingMessages(int fields)
		{
			// Bit 2 of fields enables this. Messages without a UID are dropped and their sequence
			// numbers returned; null means nothing was removed.
			if ((fields & 2) == 2)
			{
				ImapMessageIdSet removed = new ImapMessageIdSet();
				for (int i=0; i<_list.Count; i++)
				{
					ImapMessage msg = _list[i];
					if (msg.UniqueId == null)
					{
						_list.RemoveAt(i);
						_numTable.Remove(msg.SequenceNumber);
						// Steps back so the element that shifted into slot i is checked too.
						i--;
						removed.Add(msg.SequenceNumber);
					}
				}
				if (removed.Count > 0) 
				{
					return removed;
				}
			}
			return null;
		}

		internal void SetParameter(int number, string name, object val, int fields)
		{
			// A fields value of 1<<28 or more marks a raw fetch: the message is created without
			// options and ApplyParam gets parse set to false.
			bool parse = fields < 1 << 28;
			ImapMessage m = Find(number);
			if (m == null)
			{
				m = parse?new ImapMessage(number, (ImapMessageListOption)fields):new ImapMessage(number, 0);
				_list.Add(m);
				_numTable.Add(number, m);
			}
			if (name != null)
			{
				if (name == "UID")
				{
					string strVal = (string)val;
					// The first message seen for a UID keeps the table entry; later duplicates
					// stay in the list without a UID lookup.
					if (_uidTable.Contains(strVal) == false)
					{
						_uidTable.Add((string)val, m);
					}
				}
				m.ApplyParam(name, val, parse);
			}
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("list", _list);
		}

		/// <summary>Gets the number of messages contained in the message collection.</summary>
		public int Count
		{
			get
			{
				return _list.Count;
			}
		}

		/// <summary>Gets the message collection element at a specified index.</summary>
		public ImapMessage this[int index]
		{
			get
			{
				return _list[index];
			}
		}

		/// <summary>Gets an object serving as the synchronization code for the message collection.</summary>
		public object SyncRoot
		{
			get
			{
				return _list;
			}
		}

		/// <summary>Removes all message from a collection.</summary>
		public void Clear()
		{
			_list.Clear();
			_uidTable.Clear();
			_numTable.Clear();
		}

		/// <summary>Determines whether a message is in a message collection.</summary>
		public bool Contains(ImapMessage item)
		{
			return _list.Contains(item);
		}

		/// <summary>Copies a collection's message elements to a one-dimensional message array starting at the specified destination array index.</summary>
		public void CopyTo(ImapMessage[] array, int index)
		{
			_list.CopyTo(array, index);
		}

		/// <summary>Copies the elements of the message collection to the specified array, starting at a particular index.</summary>
		public void CopyTo(Array array, int index)
		{
			// The array must be an ImapMessage[]; other array types fail at the cast.
			_list.CopyTo((ImapMessage[])array, index);
		}

		bool ICollection<ImapMessage>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		bool ICollection.IsSynchronized
		{
			get
			{
				return false;
			}
		}

		/// <summary>Sorts the messages in the message collection using the specified comparer.</summary>
		public void Sort(IComparer<ImapMessage> comparer)
		{
			// The sort reorders only the list, and the lookup tables are unaffected.
			_list.Sort(comparer);
		}
	}
}
