using System;
using System.Collections;
using System.Globalization;
using System.Security.Permissions;
using System.Text;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Represents an IMAP search criterion that is used in various IMAP operations like searching for messages or doing selective
	/// fetching of messages from the IMAP server.
	/// </summary>
	public class ImapCriterion
	{
		// Search criteria are persisted in string array.
		private readonly object[] _query;

		// Internal constructor that should be used to create this object.
		private ImapCriterion(Array args)
		{
			// Each argument becomes exactly one token, so the token count always equals the
			// argument count. A null stays null, a DateTime becomes IMAP date text, and a
			// CustomString is kept as an object so it is sent as one atomic token. Anything else
			// becomes its string, so a long 99 becomes "99".
			_query = new object[args.Length];
			for (int loop = 0; loop < args.Length; loop++)
			{
				// Translate all arguments to some useful form.
				object temp;
				object arg = args.GetValue(loop);
				if (arg == null)
				{
					temp = null;
				}
				else if (arg is DateTime)
				{
					// DateTime objects have to be changed into a format understandable by IMAP server.
					var date = (DateTime) arg;
					// Only the calendar day survives the format; the time of day and the
					// DateTimeKind are dropped.
					temp = DateFormat(date);
				}
				else if (arg is CustomString)
				{
					// This is an internal type that is send to the IMAP server as an "atomic" token.
					temp = arg;
				}
				else
				{
					// Numbers such as the sizes from SizeBetween reach the server as this text, so
					// ValidateEncoding sees them as ordinary strings.
					temp = arg.ToString();
				}
				_query[loop] = temp;
			}
		}

		/// <summary>
		/// Bitwise or operator.
		/// </summary>
		/// <param name="a">First ImapCritarion operand.</param>
		/// <param name="b">Second ImapCritarion operand.</param>
		/// <returns>Resulting ImapCriteria.</returns>
		public static ImapCriterion operator |(ImapCriterion a, ImapCriterion b)
		{
			// Or drops null operands, so a | null returns a itself. Two null operands throw
			// ArgumentException because nothing is left.
			return Or(a, b);
		}

		/// <summary>
		/// Bitwise and operator.
		/// </summary>
		/// <param name="a">First ImapCritarion operand.</param>
		/// <param name="b">Second ImapCritarion operand.</param>
		/// <returns>Resulting ImapCriteria.</returns>
		public static ImapCriterion operator &(ImapCriterion a, ImapCriterion b)
		{
			// Null handling is the same as for the | operator.
			return And(a, b);
		}

		/// <summary>
		/// Plus (addition) operator.
		/// </summary>
		/// <param name="a">First ImapCritarion operand.</param>
		/// <param name="b">Second ImapCritarion operand.</param>
		/// <returns>Resulting ImapCriteria.</returns>
		public static ImapCriterion operator +(ImapCriterion a, ImapCriterion b)
		{
			// Same as the & operator, so a + b and a & b build the same query.
			return And(a, b);
		}

		/// <summary>
		/// Creates a new search criteria that is a logical and of all criterias in the specified array.
		/// </summary>
		/// <param name="parameters">Array of ImapCriterias that are matched with AND operator.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		internal static ImapCriterion And(params ImapCriterion[] parameters)
		{
			// IMAP SEARCH treats a plain run of keys as a logical AND, so no operator token is
			// needed here. The operands' tokens are simply laid end to end.
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			// Null entries are filtered out before counting, so an array of only nulls fails the
			// empty check below rather than the null check.
			if (Array.IndexOf(parameters, null) >= 0)
			{
				var list = new ArrayList();
				foreach (ImapCriterion item in parameters)
				{
					if (item != null)
					{
						list.Add(item);
					}
				}
				parameters = (ImapCriterion[]) list.ToArray(typeof (ImapCriterion));
			}

			if (parameters.Length == 0)
			{
				throw new ArgumentException("At least one search parameter must be specified.", "parameters");
			}

			if (parameters.Length == 1)
			{
				// A single operand is returned as the same instance, not a copy.
				return parameters[0];
			}

			// The result array is sized to the exact token total. For example, FROM x (2 tokens)
			// and SEEN (1 token) give a 3-token array.
			int length = 0;
			int loop;
			for (loop = 0; loop < parameters.Length; loop++)
			{
				length += parameters[loop].Length;
			}
			var expr = new object[length];

			int index = 0;
			for (loop = 0; loop < parameters.Length; loop++)
			{
				// OptionsCopyTo returns how many tokens it wrote, which moves the write position
				// past them.
				index += parameters[loop].OptionsCopyTo(expr, index);
			}
			return new ImapCriterion(expr);
		}

		/// <summary>
		/// Creates a new arriving in specified date criterion for searches.
		/// </summary>
		/// <param name="on">Date message was received on.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion ArrivedOn(DateTime on)
		{
			// Dates before 1970 are rejected here and in every other date factory.
			if (on.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("on", on, "Argument is out of range of valid values.");
			}
			return CreateNewQuery("ON", on);
		}

		/// <summary>
		/// Creates a new criterion that mathches all the messages that arrived in a one-day interval
		/// between the specified since and before dates.
		/// </summary>
		/// <param name="since">Date messages should arrive since.</param>
		/// <param name="before">Date messages should arrive before.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		// ReSharper disable PossibleUnintendedLinearSearchInSet
		public static ImapCriterion ArrivedBetween(DateTime since, DateTime before)
		{
			// Both bounds are cut to midnight so that the checks and the query work on whole days.
			since = since.Date;
			before = before.Date;

			// Ordering is checked on the truncated days, so two times on the same day count as
			// equal and never fail here.
			if (since > before)
			{
				throw new ArgumentException("Lower bound is greater that upper bound.", "since");
			}

			if (since.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("since", since, "Argument is out of range of valid values.");
			}

			if (before.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("before", before, "Argument is out of range of valid values.");
			}

			// In IMAP, SINCE includes its day while BEFORE excludes its day, so SINCE d BEFORE d
			// would match nothing. A single day is therefore asked for with ON.
			if (since == before)
			{
				return ArrivedOn(since);
			}

			if (since > DateTime.MinValue)
			{
				if (before < DateTime.MaxValue)
				{
					// This matches messages from the since day up to, but not including, the
					// before day.
					return CreateNewQuery("SINCE", since, "BEFORE", before);
				}
			
				return CreateNewQuery("SINCE", since);
			}

			if (before < DateTime.MaxValue)
			{
				return CreateNewQuery("BEFORE", before);
			}

			return All;
		}

		// ReSharper restore PossibleUnintendedLinearSearchInSet
		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages that were explicitly addressed to a recipient
		/// with the specified bcc address.
		/// </summary>
		/// <param name="address">Address to look for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion Bcc(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("BCC", address);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages, that contain the specified sequence
		/// of characters in the mail body.
		/// </summary>
		/// <param name="queryTerm"></param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion BodyContains(string queryTerm)
		{
			if (queryTerm == null)
			{
				throw new ArgumentNullException("queryTerm");
			}
			if (queryTerm.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "queryTerm");
			}

			return CreateNewQuery("BODY", queryTerm);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages that were explicitly addressed to a recipient
		/// with the specified cc address.
		/// </summary>
		/// <param name="address">Address to look for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion Cc(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("CC", address);
		}

		// ReSharper restore RedundantNameQualifier

		// Internal method that is able to verify whether a string can be converted to some encoding without losses.
		// Used by ImapClient.Search to determine whether search can be performed using "CHARSET UTF-8" properly;
		//
		//	MSDN documentation:
		//
		// Return Value:
		//	 true if both strings match after they are converted to byte arrays and then back to strings using the
		//		specified encoding; otherwise, false.
		//
		// Exceptions:
		//	 EncoderFallbackException
		//		 A fallback occurred (see Character Encoding in the .NET Framework for complete explanation)-and-
		//		 System.Text.Encoding.EncoderFallback is set to System.Text.EncoderExceptionFallback.
		//
		// Remarks:
		//	 Use method only when a strictly correct transcoding is necessary. To perform a transcoding operation that
		//	 silently substitutes invalid characters with the replacement fallback, the application should call the
		//	 GetBytes and GetString methods instead, and pass them the appropriate parameters.
		//
		internal bool ValidateEncoding(Encoding encoding, ref bool ascii)
		{
			// Only string tokens are checked; null and CustomString tokens are skipped. ascii is
			// only ever cleared, never set, so the caller starts it at true and can carry it
			// across calls. Once it is false, the per-character scan is skipped.
			for (int loop = 0; loop < _query.Length; loop++)
			{
				var item = _query[loop] as string;
				if (item != null)
				{
					if (ascii)
					{
						for (int sub = 0; sub < item.Length; sub++)
						{
							char ch = item[sub];
							if (ch > 127)
							{
								ascii = false;
								break;
							}
						}
					}

					// A string passes only if encoding and then decoding gives it back unchanged.
					// The first failing token returns false, and later tokens are then not scanned
					// for ascii either.
					byte[] bytes = encoding.GetBytes(item);
					string testString = encoding.GetString(bytes, 0, bytes.Length);
					if (item != testString)
					{
						return false;
					}
				}
			}
			return true;
		}

		// Copy options of this object to the specified array.
		internal int OptionsCopyTo(object[] array, int index)
		{
			// The caller must leave room for Length items from index onward. The return value lets
			// the caller advance its own index.
			_query.CopyTo(array, index);
			return _query.Length;
		}

		// Month abbreviations used in IMAP4 dates.
		private static readonly string[] Months =
		{
			"Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
		};

		// IMAP4 compatible date format.
		private static string DateFormat(DateTime date)
		{
			// Month runs from 1 to 12, hence the -1 into Months. The invariant culture keeps the
			// digits ASCII, so day 5 of month 3 starts "05-Mar-" followed by the four-digit year.
			return string.Format(CultureInfo.InvariantCulture, "{0:00}-{1}-{2:0000}", date.Day, Months[date.Month - 1], date.Year);
		}

		/// <summary>
		/// Craetes a new criterion that matches all messages, that have the specified string in their "From" field.
		/// </summary>
		/// <param name="address">Sequence of characters to look for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion From(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("FROM", address);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages, that contain the specified text
		/// in either their RFC-2822 header or mail body.
		/// </summary>
		/// <param name="queryTerm">Term to search for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion BodyOrHeadersContains(string queryTerm)
		{
			if (queryTerm == null)
			{
				throw new ArgumentNullException("queryTerm");
			}
			if (queryTerm.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "queryTerm");
			}

			return CreateNewQuery("TEXT", queryTerm);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages, that have a specific combination of flags set.
		/// </summary>
		/// <param name="flags">Combination of flags to look for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion HasFlags(ImapMessageFlags flags)
		{
			// Each requested flag adds its own key, and the keys are ANDed. So Seen | Flagged
			// yields FLAGGED SEEN and matches only messages that have both flags. With none of the
			// six flags set, the result is ALL.
			var list = new ArrayList();
			if ((flags & ImapMessageFlags.Answered) != 0)
			{
				list.Add("ANSWERED");
			}
			if ((flags & ImapMessageFlags.Deleted) != 0)
			{
				list.Add("DELETED");
			}
			if ((flags & ImapMessageFlags.Draft) != 0)
			{
				list.Add("DRAFT");
			}
			if ((flags & ImapMessageFlags.Flagged) != 0)
			{
				list.Add("FLAGGED");
			}
			if ((flags & ImapMessageFlags.Seen) != 0)
			{
				list.Add("SEEN");
			}
			if ((flags & ImapMessageFlags.Recent) != 0)
			{
				list.Add("RECENT");
			}

			// ReSharper disable RedundantNameQualifier
			return list.Count == 0 ? All : CreateNewQuery(list.ToArray());
			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Creates a new criterion that matches all messages, that doesn't have a specific combination of flags set.
		/// </summary>
		/// <param name="flags">Combination of flags NOT to look for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion DontHaveFlags(ImapMessageFlags flags)
		{
			// Each flag maps to its negative key, and the keys are ANDed. So Seen | Deleted yields
			// UNDELETED UNSEEN and matches only messages that have neither flag. IMAP has no
			// UNRECENT key, so Recent maps to OLD.
			var list = new ArrayList();
			if ((flags & ImapMessageFlags.Answered) != 0)
			{
				list.Add("UNANSWERED");
			}
			if ((flags & ImapMessageFlags.Deleted) != 0)
			{
				list.Add("UNDELETED");
			}
			if ((flags & ImapMessageFlags.Draft) != 0)
			{
				list.Add("UNDRAFT");
			}
			if ((flags & ImapMessageFlags.Flagged) != 0)
			{
				list.Add("UNFLAGGED");
			}
			if ((flags & ImapMessageFlags.Seen) != 0)
			{
				list.Add("UNSEEN");
			}
			if ((flags & ImapMessageFlags.Recent) != 0)
			{
				list.Add("OLD");
			}

			// ReSharper disable RedundantNameQualifier
			return list.Count == 0 ? All : CreateNewQuery(list.ToArray());
			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Creates a new criterion that matches all messages, that contain the specified string in specified header.
		/// </summary>
		/// <param name="headerName">Name of header that should be used.</param>
		/// <param name="queryTerm">String that should be found in the specified header.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion HeaderContains(string headerName, string queryTerm)
		{
			if (headerName == null)
			{
				headerName = "";
			}
			if (queryTerm == null)
			{
				throw new ArgumentNullException("queryTerm");
			}
			if (queryTerm.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "queryTerm");
			}

			// Header names are limited to ASCII letters, digits and hyphens, so the name can
			// travel as a plain token.
			for (int loop = 0; loop < headerName.Length; loop++)
			{
				char ch = headerName[loop];
				if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9') && ch != '-')
				{
					throw new ArgumentException("Header name is invalid.", "headerName");
				}
			}
			return CreateNewQuery("HEADER", headerName, queryTerm);
		}

		/// <summary>
		/// Creates new criterion that is a negation of other Bcc criterion.
		/// </summary>
		/// <param name="address">Sequence of characters to look for and to exclude from result.</param>
		/// <returns>New ImapCriteria instance.</returns>
		public static ImapCriterion NotBcc(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			// NOT negates only the key right after it, so these three tokens form one negated key
			// that combines like any other.
			return CreateNewQuery("NOT", "BCC", address);
		}

		/// <summary>
		/// Creates new criterion that is a negation of other Cc criterion.
		/// </summary>
		/// <param name="address">Sequence of characters to look for and to exclude from result.</param>
		/// <returns>New ImapCriteria instance.</returns>
		public static ImapCriterion NotCc(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("NOT", "CC", address);
		}

		/// <summary>
		/// Creates new criterion that is a negation of other From criterion.
		/// </summary>
		/// <param name="address">Sequence of characters to look for and to exclude from result.</param>
		/// <returns>New ImapCriteria instance.</returns>
		public static ImapCriterion NotFrom(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("NOT", "FROM", address);
		}

		/// <summary>
		/// Creates new criterion that is a negation of other To criterion.
		/// </summary>
		/// <param name="address">Sequence of characters to look for and to exclude from result.</param>
		/// <returns>New ImapCriteria instance.</returns>
		public static ImapCriterion NotTo(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("NOT", "TO", address);
		}

		/// <summary>
		/// Creates a new search criteria that is a logical or of all criterias in the specified array.
		/// </summary>
		/// <param name="parameters">Array of ImapCriterias that are matched with OR operator.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		internal static ImapCriterion Or(params ImapCriterion[] parameters)
		{
			// IMAP OR takes exactly two keys, so longer lists are split in half and joined as a
			// nested tree. Five criteria a to e nest as OR(OR(a, b), OR(c, OR(d, e))).
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			// Nulls are removed exactly as in And, so null operands never reach IntOr.
			if (Array.IndexOf(parameters, null) >= 0)
			{
				var list = new ArrayList();
				foreach (ImapCriterion item in parameters)
				{
					if (item != null)
					{
						list.Add(item);
					}
				}
				parameters = (ImapCriterion[]) list.ToArray(typeof (ImapCriterion));
			}

			if (parameters.Length == 0)
			{
				throw new ArgumentException("At least one search parameter must be specified.", "parameters");
			}

			if (parameters.Length == 1)
			{
				return parameters[0];
			}
			
			if (parameters.Length == 2)
			{
				return IntOr(parameters[0], parameters[1]);
			}

			// When the count is odd, the left half gets the smaller share. Halving keeps the
			// nesting depth near log2 of the count instead of adding one level per operand.
			var arrayLeft = new ImapCriterion[parameters.Length / 2];
			var arrayRight = new ImapCriterion[parameters.Length - arrayLeft.Length];
			Array.Copy(parameters, 0, arrayLeft, 0, arrayLeft.Length);
			Array.Copy(parameters, arrayLeft.Length, arrayRight, 0, arrayRight.Length);

			return IntOr(Or(arrayLeft), Or(arrayRight));
		}

		private static ImapCriterion IntOr(ImapCriterion parameterOne, ImapCriterion parameterTwo)
		{
			// Five fixed tokens are added: OR, plus an Lb and an Rb around each operand. For
			// operands of 2 and 1 tokens this gives 8.
			int length = 3 + parameterOne.Length + parameterTwo.Length;
			length += 2;

			var expr = new object[length];
			int index = 0;

			expr[index++] = "OR";
			expr[index++] = CustomString.Lb;
			index += parameterOne.OptionsCopyTo(expr, index);
			expr[index++] = CustomString.Rb;
			expr[index++] = CustomString.Lb;
			index += parameterTwo.OptionsCopyTo(expr, index);
			// This is the last slot, so the index is not advanced.
			expr[index] = CustomString.Rb;

			return new ImapCriterion(expr);
		}

		/// <summary>
		/// Creates a new ImapCriterion object from the specified parameters;
		/// </summary>
		/// <param name="args">Parameters.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		private static ImapCriterion CreateNewQuery(params object[] args)
		{
			return new ImapCriterion(args);
		}

		/// <summary>
		/// Creates a new criteria that matches all messages, that were sent on the specified date.
		/// </summary>
		/// <param name="on">Date message was sent on.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion SentOn(DateTime on)
		{
			if (on.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("on", on, "Argument is out of range of valid values.");
			}
			return CreateNewQuery("SENTON", on);
		}

		/// <summary>
		/// Creates a new criterion that mathches all the messages, that were sent in a one-day interval
		/// between the specified since and before dates.
		/// </summary>
		/// <param name="since">Date messages should be sent since.</param>
		/// <param name="before">Date messages should be sent before.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		// ReSharper disable PossibleUnintendedLinearSearchInSet
		public static ImapCriterion SentBetween(DateTime since, DateTime before)
		{
			// This works like ArrivedBetween, but the SENT keys test the message's Date header
			// rather than its arrival.
			since = since.Date;
			before = before.Date;

			if (since > before)
			{
				throw new ArgumentException("Lower bound is greater that upper bound.", "since");
			}

			if (since.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("since", since, "Argument is out of range of valid values.");
			}

			if (before.Year < 1970)
			{
				throw new ArgumentOutOfRangeException("before", before, "Argument is out of range of valid values.");
			}

			// Equal days fall back to SENTON for the same reason as in ArrivedBetween.
			if (since == before)
			{
				return SentOn(since);
			}

			if (since > DateTime.MinValue)
			{
				if (before < DateTime.MaxValue)
				{
					return CreateNewQuery("SENTSINCE", since, "SENTBEFORE", before);
				}
			
				return CreateNewQuery("SENTSINCE", since);
			}

			if (before < DateTime.MaxValue)
			{
				return CreateNewQuery("SENTBEFORE", before);
			}

			return All;
		}

		// ReSharper restore PossibleUnintendedLinearSearchInSet
		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages, that have sizes between the specified sizes.
		/// </summary>
		/// <param name="min">Lower bound for message's RFC-2822 size.</param>
		/// <param name="max">Upper bound for message's RFC-2822 size.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		public static ImapCriterion SizeBetween(long min, long max)
		{
			if (min < 0)
			{
				throw new ArgumentOutOfRangeException("min", min, "Argument is out of range of valid values.");
			}
			if (max < 0)
			{
				throw new ArgumentOutOfRangeException("max", max, "Argument is out of range of valid values.");
			}
			if (min > max)
			{
				throw new ArgumentException("Lower bound is greater that upper bound.", "min");
			}

			// IMAP LARGER and SMALLER are strict, so each bound is widened by one to make the
			// range inclusive. min 100 and max 200 become LARGER 99 SMALLER 201, which matches
			// sizes 100 to 200.
			min--;
			// long.MaxValue is left as is so the increment cannot overflow; it then means there is
			// no upper bound.
			if (max < long.MaxValue)
			{
				max++;
			}

			// ReSharper disable RedundantNameQualifier
			if (min > 0)
			{
				if (max < long.MaxValue)
				{
					return CreateNewQuery("LARGER", min, "SMALLER", max);
				}
			
				return CreateNewQuery("LARGER", min);
			}

			// This is reached when the widened lower bound is 0 or less, as happens for min 0 or
			// 1, so only the upper bound is sent. min 0 with max long.MaxValue gives ALL.
			if (max < long.MaxValue)
			{
				return CreateNewQuery("SMALLER", max);
			}

			return All;
			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Creates a new criterion that matches all messages, that contain the specified string in their subject field.
		/// </summary>
		/// <param name="queryTerm">String to search for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion SubjectHas(string queryTerm)
		{
			if (queryTerm == null)
			{
				throw new ArgumentNullException("queryTerm");
			}
			if (queryTerm.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "queryTerm");
			}

			return CreateNewQuery("SUBJECT", queryTerm);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Creates a new criterion that matches all messages, that contains the specified string in their recipient ("To") field.
		/// </summary>
		/// <param name="address">Address to search for.</param>
		/// <returns>Created ImapCriteria instance.</returns>
		// ReSharper disable RedundantNameQualifier
		public static ImapCriterion To(string address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (address.Length == 0)
			{
				throw new ArgumentException("String cannot have zero length.", "address");
			}

			return CreateNewQuery("TO", address);
		}

		// ReSharper restore RedundantNameQualifier

		/// <summary>
		/// Gets a value that is a criterion that is used to match all messages.
		/// </summary>
		private static ImapCriterion All
		{
			// ReSharper disable RedundantNameQualifier
			get { return CreateNewQuery("ALL"); }

			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Gets a criterion that matches on all messages that are marked with the \Deleted flag.
		/// This data is cached when a call to SelectFolder is made.
		/// </summary>
		public static ImapCriterion Deleted
		{
			// ReSharper disable RedundantNameQualifier
			get { return CreateNewQuery("DELETED"); }

			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Gets the value of the _query field.
		/// </summary>
		internal int Length
		{
			// This is a count of tokens, not characters; And and IntOr size their arrays from it.
			get { return _query.Length; }
		}

		/// <summary>
		/// Gets a criterion that matches on all messages that are marked with \Recent but not marked with \Seen.
		/// (Recent messages However those that arrive after the Recent criterion is created). 
		/// This data is cached when a call to SelectFolder is made.
		/// </summary>
		public static ImapCriterion New
		{
			// ReSharper disable RedundantNameQualifier
			get { return CreateNewQuery("NEW"); }

			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Gets a criterion that matches on all messages that are not marked with \Recent (the opposite of Recent).
		/// However those that arrive after the Recent criterion is created). This data is cached when a call to SelectFolder is made.
		/// </summary>
		public static ImapCriterion NotRecent
		{
			// ReSharper disable RedundantNameQualifier
			get { return CreateNewQuery("OLD"); }

			// ReSharper restore RedundantNameQualifier
		}

		/// <summary>
		/// Gets a criterion that matches on all messages that are marked with the \Recent flag.
		/// (Recent messages will not appear in this search if they arrive after the search criterion is created).
		/// This data is cached when a call to SelectFolder is made.
		/// </summary>
		public static ImapCriterion Recent
		{
			// ReSharper disable RedundantNameQualifier
			get { return CreateNewQuery("RECENT"); }

			// ReSharper restore RedundantNameQualifier
		}
	}
}
