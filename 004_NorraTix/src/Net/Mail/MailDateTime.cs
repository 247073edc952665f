/*
 * Holds a mail date as a UTC instant plus the offset it was written with. Parse reads header text
 * through DatePattern and ParseZone, subtracts the offset to get UTC, and reports any bad date as
 * a MimeException. ToString adds the offset back to print the RFC 5322 form. Instances never
 * change after construction, which lets Clone return the same object.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NorraTix.Net.Mime;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// An RFC 5322 date with the offset it was written with.
    /// </summary>
    [Serializable]
    public sealed class MailDateTime : IMailHeader {
        /// <summary>
        /// Not anchored, so a leading day name is skipped. Groups: 1 day, 2 first three letters of
        /// the month (the rest of the name is ignored), 3 year of two to four digits, 4 hour, 5
        /// minutes, 6 optional seconds, 7 optional zone as a signed four-digit offset or one to
        /// five letters.
        /// </summary>
        private static readonly Regex DatePattern = new Regex(
            @"(\d{1,2})\s+([A-Za-z]{3})[A-Za-z]*\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?(?:\s*([+-]\d{4}|[A-Za-z]{1,5}))?",
            RegexOptions.CultureInvariant);
        private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        private readonly DateTime _universalTime;
        private readonly TimeSpan _timeZone;

        /// <summary>
        /// Creates a mail date from a local or universal time.
        /// </summary>
        public MailDateTime(DateTime time) {
            // A Utc time is kept with offset zero. Local and Unspecified times both take the local
            // zone's offset for that date, so 10:00 at +02:00 is stored as 08:00 UTC with offset
            // +02:00.
            if (time.Kind == DateTimeKind.Utc) {
                _universalTime = time;
                _timeZone = TimeSpan.Zero;
            } else {
                _timeZone = TimeZoneInfo.Local.GetUtcOffset(time);
                _universalTime = DateTime.SpecifyKind(time - _timeZone, DateTimeKind.Utc);
            }
        }

        private MailDateTime(DateTime universalTime, TimeSpan timeZone) {
            _universalTime = universalTime;
            _timeZone = timeZone;
        }

        /// <summary>
        /// Gets the time in UTC.
        /// </summary>
        public DateTime UniversalTime {
            get { return _universalTime; }
        }

        /// <summary>
        /// Gets the offset from UTC the date was written with.
        /// </summary>
        public TimeSpan TimeZone {
            get { return _timeZone; }
        }

        IMailHeader IMailHeader.Clone() {
            return this;
        }

        void IMailHeader.Encode(TextWriter writer) {
            writer.Write(ToString());
        }

        /// <summary>
        /// Reads a date; the day name, the seconds and the zone may be missing, and old zone names
        /// (UT, GMT, EST ...) are understood.
        /// </summary>
        internal static IMailHeader Parse(MailHeaderParser reader) {
            // The whole remaining text is consumed before matching, so the reader is past the
            // value even when parsing fails.
            string text = reader.Remaining;
            reader.Position += text.Length;
            Match m = DatePattern.Match(text);
            // Array.IndexOf gives -1 for an unknown month such as "Foo", so a month of 0 covers
            // both a failed match and a bad name.
            int month = m.Success ? Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant()) + 1 : 0;
            if (month == 0) {
                throw new MimeException("Invalid date: " + text.Trim(), MimeExceptionStatus.HeaderParserError);
            }
            int year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Two-digit years below 50 become 20xx and the rest 19xx (49 gives 2049, 50 gives
            // 1950); a three-digit year is counted from 1900, so 105 gives 2005.
            if (m.Groups[3].Length <= 2) {
                year += year < 50 ? 2000 : 1900;
            } else if (m.Groups[3].Length == 3) {
                year += 1900;
            }
            TimeSpan zone = ParseZone(m.Groups[7].Value);
            // Out-of-range fields such as day 31 in a 30-day month or hour 24 make DateTime throw
            // ArgumentOutOfRangeException, which is rewrapped as a parser error.
            try {
                DateTime time = new DateTime(year, month, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture),
                    m.Groups[6].Success ? int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture) : 0, DateTimeKind.Utc);
                // The written time is taken as UTC and the offset subtracted: 10:00 with +0100
                // gives 09:00 UTC, and +01:00 is kept for output.
                return new MailDateTime(time - zone, zone);
            }
            catch (ArgumentOutOfRangeException e) {
                throw new MimeException("Invalid date: " + text.Trim(), MimeExceptionStatus.HeaderParserError, e);
            }
        }

        /// <summary>
        /// "-0430" gives -4:30. The listed names map to fixed offsets; any other text, including
        /// UT, GMT, a single letter or an empty group, gives zero.
        /// </summary>
        private static TimeSpan ParseZone(string zone) {
            if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-')) {
                int hours = int.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture);
                int minutes = int.Parse(zone.Substring(3, 2), CultureInfo.InvariantCulture);
                TimeSpan span = new TimeSpan(hours, minutes, 0);
                return zone[0] == '-' ? -span : span;
            }
            switch (zone.ToUpperInvariant()) {
                case "EDT": return TimeSpan.FromHours(-4);
                case "EST": case "CDT": return TimeSpan.FromHours(-5);
                case "CST": case "MDT": return TimeSpan.FromHours(-6);
                case "MST": case "PDT": return TimeSpan.FromHours(-7);
                case "PST": return TimeSpan.FromHours(-8);
                default: return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Formats the date as RFC 5322 does, e.g. "Tue, 01 Dec 2026 10:00:00 +0100".
        /// </summary>
        public override string ToString() {
            // The offset is added back to print the wall-clock time; Duration drops the sign,
            // which is written separately, so -04:30 prints "-0430".
            DateTime time = _universalTime + _timeZone;
            TimeSpan zone = _timeZone.Duration();
            return time.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)
                + (_timeZone < TimeSpan.Zero ? "-" : "+") + zone.Hours.ToString("00", CultureInfo.InvariantCulture) + zone.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only UTC instants are compared, so 10:00 +0100 and 09:00 +0000 are neither less nor
        /// greater. Both operands must be non-null.
        /// </summary>
        public static bool operator <(MailDateTime a, MailDateTime b) {
            return a._universalTime < b._universalTime;
        }

        public static bool operator >(MailDateTime a, MailDateTime b) {
            return a._universalTime > b._universalTime;
        }
    }
}
