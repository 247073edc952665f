/*
 * Parses one IMAP response line into a tree of nodes: a parenthesized list becomes a child
 * ImapItem, a quoted string or atom becomes a string, the atom NIL becomes null, and a {n} literal
 * becomes the n bytes taken from the response. ConvertFrom builds the top-level, ungrouped node
 * over a new ImapMailProcessor. Nested constructors share that processor, so its position moves
 * forward through the whole line. GetStrNode turns string or byte nodes back into text using the
 * node's encoding.
 */
using System;
using System.Collections;
using System.Text;

namespace NorraTix.Net.Mail
{

	internal class ImapItem
	{
		private readonly Encoding _nodeEncoding;
		private readonly ArrayList _childNodes;

		/// <summary>
		/// When group is true, the cursor must be on '(' and parsing stops after the matching ')'.
		/// Reaching the end of input inside a group throws, and so does a ')' at the top level.
		/// </summary>
		private ImapItem(ImapMailProcessor parser, ImapResponse response, bool group, Encoding encoding)
		{
			if (group)
			{
				if (parser.Current != '(')
				{
					throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
				}
				parser.Next();
			}
			parser.SkipSpaces();

			_childNodes = new ArrayList();
			_nodeEncoding = encoding;

			while (!parser.IsEof)
			{
				switch (parser.Current)
				{
					case '(':
						ImapItem subNode = new ImapItem(parser, response, true, _nodeEncoding);
						_childNodes.Add(subNode);
						break;
					case ')':
						if (!group)
						{
							throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
						}
						parser.Next();
						return;
					// For "{12}", ReadLiteral consumes the braces and returns 12; the 12 bytes
					// come from the response buffer, not from the string.
					case '{':
						int count = parser.ReadLiteral();
						byte[] data = response.GetLitBuffer(count);
						_childNodes.Add(data);
						break;
					case '"':
						string quotedStr = parser.ReadQuotedString();
						_childNodes.Add(quotedStr);
						break;
					default:
						string atomStr = parser.ReadAtomString();
						// Only an exact, case-sensitive "NIL" becomes a null node; any other atom
						// is kept as text.
						if (String.Compare(atomStr, "NIL") == 0)
						{
							_childNodes.Add(null);
							break;
						}
						_childNodes.Add(atomStr);
						break;
				}
				parser.SkipSpaces();
			}
			if (group)
			{
				throw new ImapException("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
		}

		public int ChildNodes
		{
			get
			{
				return _childNodes.Count;
			}
		}

		public object GetObjNode(int n)
		{
			return _childNodes[n];
		}

		public string GetStrNode(int n)
		{
			return ToString(_childNodes[n], _nodeEncoding);
		}

		public static ImapItem ConvertFrom(String source, ImapResponse response, Encoding encoding)
		{
			return new ImapItem(new ImapMailProcessor(source), response, false, encoding);
		}

		public static String ToString(object node, Encoding encoding)
		{
			string strNode = node as string;
			if (strNode != null)
			{
				return strNode;
			}
			byte[] byteNode = node as byte[];
			if (byteNode != null)
			{
				return encoding.GetString(byteNode, 0, byteNode.Length);
			}

			// Child ImapItem nodes and null nodes yield null.
			return null;
		}
	}
}
