/*
 * Static helpers that convert values to and from the text forms used in IMAP commands and
 * responses. FromModUtf7 and ToModUtf7 translate names between .NET strings and an ASCII form in
 * which other characters are base64-encoded UTF-16 inside "&" and "-". Other helpers build
 * parenthesized flag lists, read flags and keywords out of parsed ImapItem nodes, quote strings,
 * format MailDateTime values and parse numbers with fallbacks. None of the methods keeps state
 * between calls; Months is the only shared field, and it is read-only.
 */
using System;
using System.Text;


namespace NorraTix.Net.Mail {
    internal sealed class ImapComUtil {
        /// <summary>
        /// English month abbreviations, indexed by Month - 1 in ConvertToImapDateTime, so the
        /// output does not depend on the current culture.
        /// </summary>
        private static readonly string[] Months = {
                                     "Jan", "Feb", "Mar",
                                     "Apr", "May", "Jun",
                                     "Jul", "Aug", "Sep",
                                     "Oct", "Nov", "Dec"
                                 };

        /// <summary>
        ///     Converts ModUft-7 into a Unicode string.
        ///     If the data cannot be decoded, it is returned as is without modification.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string FromModUtf7 (string data) {
            var sb = new StringBuilder ();
            // Characters other than '&' are copied through unchanged. Each '&' starts a shifted
            // run that ends at the next '-'.
            for (var index = 0; index < data.Length; index++) {
                if (data[index] != '&') {
                    sb.Append (data[index]);
                    continue;
                }
                // The search starts at the '&' itself. IndexOf returns -1 when no '-' follows, and
                // the check below catches that case.
                int endIndex = data.IndexOf ('-', index);
                // Covers a missing '-' (the result is -1). The whole input is returned, not the
                // part decoded so far.
                if (endIndex <= index) {
                    // if there is no - after &, return as is.
                    return data;
                }
                // "&-" stands for a literal '&'.
                if (endIndex == index + 1) {
                    sb.Append ('&');
                    index = endIndex;
                    continue;
                }
                // In this encoding ',' takes the place of the base64 '/', so it is swapped back
                // before decoding.
                string base64Encoded = data.Substring (index + 1, endIndex - index - 1).Replace (',', '/');
                // ((len - 1) | 3) + 1 rounds the length up to a multiple of 4. For example, len 3
                // gives 2|3 = 3, then 4, and "AOk" becomes "AOk=". len 4 stays 4, and len 6 gives
                // 7 + 1 = 8.
                base64Encoded = base64Encoded.PadRight (((base64Encoded.Length - 1) | 3) + 1, '=');
                // make it multiple of 4 with padding.
                try {
                    // The bytes are read as big-endian UTF-16. For example, "AOk=" decodes to 00
                    // E9, which gives 'é'.
                    var buffer = Convert.FromBase64String (base64Encoded);
                    sb.Append (Encoding.BigEndianUnicode.GetString (buffer, 0, buffer.Length));
                } catch {
                    // Any decoding failure returns the untouched original input instead of a
                    // partly decoded string.
                    return data;
                }
                // Puts index on the closing '-', so the loop increment resumes right after it.
                index = endIndex;
            }
            return sb.ToString ();
        }

        /// <summary>
        ///     Converts a Unicode string into ModUft-7.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ToModUtf7 (string data) {
            var sb = new StringBuilder ();
            for (var index = 0; index < data.Length;) {
                // Printable ASCII (0x20 to 0x7E) is copied as-is. Control characters and anything
                // above 0x7E fall through to be encoded.
                if (data[index] >= 0x20 && data[index] < 0x7f) {
                    sb.Append (data[index]);
                    // A literal '&' is written as "&-" so that FromModUtf7 does not read it as the
                    // start of a shifted run.
                    if (data[index] == '&') {
                        sb.Append ('-');
                    }
                    index++;
                    continue;
                }
                int shiftIndex;
                // Collects the longest run of non-printable characters, so a surrogate pair stays
                // in one group and one "&...-" block.
                for (shiftIndex = index + 1; shiftIndex < data.Length; shiftIndex++) {
                    if (data[shiftIndex] >= 0x20 && data[shiftIndex] < 0x7f) {
                        break;
                    }
                }
                var group = data.Substring (index, shiftIndex - index);
                // Example: "é" gives the bytes 00 E9, base64 "AOk=", and after the trim and swap
                // below, the output "&AOk-".
                var buffer = Encoding.BigEndianUnicode.GetBytes (group);
                //String built from byte[]
                var modifiedBase64 = Convert.ToBase64String (buffer, 0, buffer.Length);

                // The loop has no increment step. This assignment is what moves it past the
                // encoded run.
                index = shiftIndex;

                sb.Append ('&');
                modifiedBase64 = modifiedBase64.TrimEnd ('=').Replace ('/', ',');
                sb.Append (modifiedBase64);
                sb.Append ('-');
            }
            return sb.ToString ();
        }

        /// <summary>
        /// Appends each set flag name with a trailing space, always in the order Answered, Deleted,
        /// Draft, Flagged, Seen. Recent and Keywords are never written, and callers trim the last
        /// space.
        /// </summary>
        private static void SetFlags (StringBuilder flagSet, ImapMessageFlags flags) {
            if ((flags & ImapMessageFlags.Answered) != 0) {
                flagSet.Append ("\\Answered ");
            }
            if ((flags & ImapMessageFlags.Deleted) != 0) {
                flagSet.Append ("\\Deleted ");
            }
            if ((flags & ImapMessageFlags.Draft) != 0) {
                flagSet.Append ("\\Draft ");
            }
            if ((flags & ImapMessageFlags.Flagged) != 0) {
                flagSet.Append ("\\Flagged ");
            }
            if ((flags & ImapMessageFlags.Seen) != 0) {
                flagSet.Append ("\\Seen ");
            }
        }

        /// <summary>
        /// A null array is accepted. Each keyword is rejected if it contains a space, a control
        /// character or anything from 0x7F up, or if it starts with a backslash; an empty keyword
        /// passes.
        /// </summary>
        public static void ValidateCustomKeywords (string[] keywords) {
            if (keywords != null) {
                foreach (string keyword in keywords) {
                    for (var i = 0; i < keyword.Length; i++) {
                        if (keyword[i] <= ' ' || keyword[i] >= 0x7f || (keyword[i] == '\\' && i == 0)) {
                            throw new ArgumentException (string.Format ("Invalid keyword '{0}'", keyword), "keywords");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For example, a length of 42 gives "...42 bytes...", formatted with the invariant
        /// culture.
        /// </summary>
        internal static string ConstructBinaryDataFormat (int length) {
            return string.Format (System.Globalization.CultureInfo.InvariantCulture, "...{0} bytes...", length);
        }

        /// <summary>
        /// Builds a flag set from the node's string children. The match ignores case through
        /// invariant upper-casing, null children and unknown names are skipped, and "\*" maps to
        /// Keywords.
        /// </summary>
        internal static ImapMessageFlags ProcessFlags (ImapItem n) {
            var messageFlag = ImapMessageFlags.None;
            for (var index = 0; index < n.ChildNodes; index++) {
                var flag = n.GetStrNode (index);
                if (flag == null) {
                    continue;
                }
                switch (flag.ToUpper (System.Globalization.CultureInfo.InvariantCulture)) {
                    case "\\ANSWERED":
                        messageFlag |= ImapMessageFlags.Answered;
                        break;
                    case "\\FLAGGED":
                        messageFlag |= ImapMessageFlags.Flagged;
                        break;
                    case "\\DELETED":
                        messageFlag |= ImapMessageFlags.Deleted;
                        break;
                    case "\\SEEN":
                        messageFlag |= ImapMessageFlags.Seen;
                        break;
                    case "\\DRAFT":
                        messageFlag |= ImapMessageFlags.Draft;
                        break;
                    case "\\RECENT":
                        messageFlag |= ImapMessageFlags.Recent;
                        break;
                    case "\\*":
                        messageFlag |= ImapMessageFlags.Keywords;
                        break;
                }
            }
            return messageFlag;
        }

        /// <summary>
        /// Collects every non-null child that does not start with a backslash, so system flags are
        /// excluded. The result is null, not an empty array, when there are none.
        /// </summary>
        internal static string[] ProcessKeywords (ImapItem n) {
            System.Collections.ArrayList result = null;
            for (var index = 0; index < n.ChildNodes; index++) {
                var flag = n.GetStrNode (index);
                if (flag == null) {
                    continue;
                }
                if (flag.StartsWith ("\\")) {
                    continue;
                }
                if (result == null) {
                    result = new System.Collections.ArrayList ();
                }
                result.Add (flag);
            }

            if (result == null) {
                return null;
            }
            return (string[]) result.ToArray (typeof (string));
        }

        /// <summary>
        /// Wraps the text in double quotes and escapes each '"' or '\' with a backslash. For
        /// example, a"b becomes "a\"b".
        /// </summary>
        public static string WithQuotes (string data) {
            var sb = new StringBuilder ();
            sb.Append ('\"');
            for (var index = 0; index < data.Length; index++) {
                char letter = data[index];
                switch (letter) {
                    case '"':
                    case '\\':
                        sb.Append ('\\');
                        break;
                }
                sb.Append (letter);
            }
            sb.Append ('\"');
            return sb.ToString ();
        }

        /// <summary>
        /// Returns null as soon as any character is a control character or 127 and up, even if
        /// quoting was already found necessary. An empty string or any special character triggers
        /// quoting, so "Sent Items" comes back quoted.
        /// </summary>
        public static string WithQuotesIfNeeded (string param) {
            var quotesNeeded = false;
            for (var i = 0; i < param.Length; i++) {
                if (param[i] == ' ' || "(){%*\"\\]".IndexOf (param[i]) >= 0) {
                    quotesNeeded = true;
                }
                if (param[i] < ' ' || param[i] >= 127) {
                    return null;
                }
            }
            if (quotesNeeded || param.Length == 0) {
                param = WithQuotes (param);
            }
            return param;
        }

        /// <summary>
        /// Adds the zone offset to the UTC time to get local wall-clock time, then appends the
        /// offset as a sign plus hhmm. An offset of -1:30 has negative Ticks and absolute parts 1
        /// and 30, which gives "-0130".
        /// </summary>
        public static string ConvertToImapDateTime (MailDateTime d) {
            TimeSpan timeZoneSpan = d.TimeZone;
            DateTime time = d.UniversalTime + timeZoneSpan;
            var prefix = '+';
            if (timeZoneSpan.Ticks < 0) {
                prefix = '-';
            }
            int hours = Math.Abs (timeZoneSpan.Hours);
            int minutes = Math.Abs (timeZoneSpan.Minutes);
            return string.Format (System.Globalization.CultureInfo.InvariantCulture, "{0:dd}-{1}-{0:yyyy HH:mm:ss} {2}{3:00}{4:00}",time, Months[time.Month - 1], prefix, hours, minutes);
        }

        /// <summary>
        /// Uses the default integer style, so surrounding whitespace and a sign are accepted. Bad
        /// or overflowing text yields the default, while a null argument is not caught.
        /// </summary>
        internal static int ConvertToInt32 (string number, int defaultNumber) {
            try {
                return int.Parse (number, System.Globalization.CultureInfo.InvariantCulture);
            } catch (FormatException) {
                return defaultNumber;
            } catch (OverflowException) {
                return defaultNumber;
            }
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "-1" or " 5" returns the default instead of a
        /// value.
        /// </summary>
        internal static long ConvertToInt64 (string number, long defaultNumber) {
            try {
                return long.Parse (number, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            } catch (FormatException) {
                return defaultNumber;
            } catch (OverflowException) {
                return defaultNumber;
            }
        }

        /// <summary>
        /// Length &gt; 1 means at least one flag name was added, so the trailing space is removed.
        /// For example, Seen | Deleted gives "(\Deleted \Seen)", and no flags gives "()".
        /// </summary>
        internal static StringBuilder ConvertToStringBuilder (ImapMessageFlags flags) {
            var flagSet = new StringBuilder ("(");
            SetFlags (flagSet, flags);
            if (flagSet.Length > 1) {
                flagSet.Length--;
            }
            flagSet.Append (')');
            return flagSet;
        }

        /// <summary>
        /// Keywords are appended after the system flags exactly as given, with no check here;
        /// ValidateCustomKeywords is separate.
        /// </summary>
        internal static StringBuilder ConvertToStringBuilder (ImapMessageFlags flags, string[] keywords) {
            var flagSet = new StringBuilder ("(");
            SetFlags (flagSet, flags);
            if (keywords != null) {
                for (var index = 0; index < keywords.Length; index++) {

                    flagSet.AppendFormat (System.Globalization.CultureInfo.InvariantCulture, "{0} ", keywords[index]);
                }
            }
            if (flagSet.Length > 1) {
                flagSet.Length--;
            }
            flagSet.Append (')');
            return flagSet;
        }

        /// <summary>
        /// Digits only, as in ConvertToInt64, and the default is returned for a sign, whitespace or
        /// values above uint.MaxValue.
        /// </summary>
        internal static uint ConvertToUInt32 (string number, uint defaultNumber) {
            try {
                return uint.Parse (number, System.Globalization.NumberStyles.None,
                                   System.Globalization.CultureInfo.InvariantCulture);
            } catch (FormatException) {
                return defaultNumber;
            } catch (OverflowException) {
                return defaultNumber;
            }
        }
    }
}
