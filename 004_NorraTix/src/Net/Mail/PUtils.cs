/*
 * Parses POP3 listing lines made of a message number, whitespace, and then a size or a unique ID.
 * It throws a Pop3Exception with InvalidResponse status when the line does not match.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorraTix.Net.Mail
{
	/// <summary>
	/// Parses POP3 server response lines.
	/// </summary>
	internal static class PUtils
	{
		/// <summary>
		/// At most 9 and 18 digits are accepted, so Convert.ToInt32 and ToInt64 cannot overflow.
		/// For example, "3 1200" gives 3 and 1200.
		/// </summary>
		static readonly Regex RegIntLong = new Regex(@"([0-9]{1,9})\s{1,8}([0-9]{1,18})");
		/// <summary>
		/// The ID part may match nothing, so the unique ID can come back as an empty string.
		/// </summary>
		static readonly Regex RegIntUid = new Regex(@"([0-9]{1,9})\s{1,8}(\S*)");

		public static void FromIntLong(string line, out int a, out long b)
		{
			Match m = RegIntLong.Match(line);
			if (!m.Success)
			{
				throw new Pop3Exception("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			a = Convert.ToInt32(m.Groups[1].Value, CultureInfo.InvariantCulture);
			b = Convert.ToInt64(m.Groups[2].Value, CultureInfo.InvariantCulture);
		}

		public static void FromIntUid(string line, out int n, out string uid)
		{
			Match m = RegIntUid.Match(line);
			if (!m.Success)
			{
				throw new Pop3Exception("Unable to parse server response.", MailClientExceptionStatus.InvalidResponse);
			}
			n = Convert.ToInt32(m.Groups[1].Value, CultureInfo.InvariantCulture);
			uid = m.Groups[2].Value;
		}
	}
}
