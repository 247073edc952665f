/*
 * Turns one line of an FTP directory listing into an FtpFileInfo, or into null when the line is
 * not a usable entry. Parse is the entry point. MLSD lines go straight to the fact parser, while
 * other lines are offered to ParseEplfLine, ParseUnixLine, ParseVmsLine, ParseDosLine,
 * ParseIbm4690Line, ParseZosLine and ParseUnknownLine in that order, and the first non-null result
 * wins. The format parsers share NextToken for splitting on whitespace, ParseInt and ParseLong,
 * which report bad input as -1, and ParseMonth. All of them except ParseZosLine build their result
 * through CreateFileInfo, and a date that cannot be built usually falls back to the current local
 * time instead of rejecting the line.
 */
using System;
using Quatezo.Net;
using System.Globalization;


#pragma warning disable 1591

sealed class FtpListingParser
{
    /// <summary>
    /// Rows of twelve, one column per month: ParseMonth maps a match at index e to e % 12 + 1, so
    /// "okt" at index 21 gives month 10. Null slots never match, because the searched text is
    /// non-null.
    /// </summary>
    private static readonly string[] s_monthNames =
    {
        "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec",
        "gen", "fév", "mär", "avr", "mai", "jui", "jui", "aou", "set", "okt", null, "déc",
        "jän", "fev", "maa", "abr", "maj", "giu", "lug", "ago", null, "out", null, "dez",
        "ene", null, null, null, "mag", null, null, "ago", null, "ott", null, "dic",
        null, null, null, null, "mei", null, null, "ag", null, null, null, "des"
    };

    // An MLSD time is 14 digits, optionally followed by a fraction of a second.
    private static readonly string[] s_mlsdTimeFormats =
    {
        "yyyyMMddHHmmss", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff",
        "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff", "yyyyMMddHHmmss.fffffff"
    };

    /// <summary>
    /// Clamps a negative size to 0, since that is how ParseLong reports a non-numeric field, and
    /// returns null for a null or empty name, so callers can pass raw parse results straight
    /// through. The constructor receives group and owner before permissions.
    /// </summary>
    private static FtpFileInfo CreateFileInfo(Ftp client, string rawLine, FtpFileOs os, string name, long size, FtpFileType type, DateTime modified,
            string symlinkTarget, string permissions, string group, string owner)
    { 
        if (size < 0)
            size = 0;


        if (string.IsNullOrEmpty(name)) 
        {
            return null;
        }

        return new FtpFileInfo(client, rawLine, os, "!", name, size, type, modified, symlinkTarget, group, owner, permissions);
    }

    /// <summary>
    /// Returns -1 for null text, for any non-digit character, and for any value int.Parse rejects,
    /// such as an empty string or one beyond int.MaxValue. Callers treat -1 as "not a number".
    /// </summary>
    private static int ParseInt(string text)
    {
        if (text == null)
            return -1;

        for (int e = 0; e < text.Length; e++)
        {
            if (!Char.IsDigit(text[e]))
                return -1;
        }

        // Char.IsDigit also accepts non-ASCII digits that int.Parse refuses; the catch turns those
        // and overflow into -1.
        try { return int.Parse(text); }
        catch { }

        return -1;
    }

    /// <summary>
    /// Same rules as ParseInt but with the long range, so sizes above int.MaxValue still parse;
    /// "12a" or "" gives -1.
    /// </summary>
    private static long ParseLong(string text)
    {
        if (text == null)
            return -1;

        for (int e = 0; e < text.Length; e++)
        {
            if (!Char.IsDigit(text[e]))
                return -1;
        }

        try { return long.Parse(text); }
        catch { }

        return -1;
    }

    /// <summary>
    /// Returns a month number from 1 to 12 for a three-letter abbreviation in any case, and 0 for
    /// anything else, including full month names. The first match in the table wins.
    /// </summary>
    private static int ParseMonth(string text)
    {
        if (text.Length == 3)
        {
            text = text.ToLower();
            for (int e = 0; e < s_monthNames.Length; e++)
            {
                if (text == s_monthNames[e])
                {
                    return e % 12 + 1;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the next run of characters that are neither space nor tab, starting at i, and leaves
    /// i on the delimiter after it or at text.Length. For "  ab cd" with i = 0 it returns "ab" and
    /// sets i to 4. At the end of the text it returns null and sets i to -1, after which every
    /// further call also returns null.
    /// </summary>
    private static string NextToken(string text, ref int i)
    {
        int e;

        if (i < 0 || i > text.Length)
        {
            i = -1;
            return null;
        }

        if (i == text.Length)
        {
            i = -1;
            return null;
        }

        // Leading blanks are skipped; reaching the end during the skip means no token is left.
        while (text[i] == ' ' || text[i] == '\t')
        {
            i++;
            if (i == text.Length)
            {
                i = -1;
                return null;
            }
        }

        e = i;
        while (text[i] != ' ' && text[i] != '\t')
        {
            i++;
            if (i == text.Length)
                break;
        }

        return text.Substring(e, i - e);
    }

    /// <summary>
    /// Returns the value of the MLSD "type" fact, lowercased and trimmed. It returns null when the
    /// line has no facts, names "." or "..", has a fact without '=', lacks a type fact, or is a
    /// pdir or cdir entry. Any value beginning "os." is reported as "file": for
    /// "Type=OS.unix=slink; x" the value after the first '=' is "OS.unix=slink", which becomes
    /// "file".
    /// </summary>
    internal static string GetMlsdType(string line)
    {
        string data;
        string x = SplitMlsdLine(line, out data);
        if (x != null)
        {
            int start = 0;
            while (start < x.Length)
            {
                // Each fact is name=value and ends at the next ';' or at the end of the string; a
                // fact with no '=' abandons the whole line.
                int equals = x.IndexOf('=', start);
                if (equals < 0)
                    return null;

                int end = x.IndexOf(';', equals);
                if (end < 0)
                    end = x.Length;

                string factName = x.Substring(start, equals - start).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                string factValue = x.Substring(equals + 1, end - equals - 1);
                start = end + 1;

                if (factName == "type")
                {
                    string typeName = factValue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                    switch (typeName)
                    {
                        case "pdir":
                        case "cdir":
                            return null;
                    }
                    if (typeName.StartsWith("os."))
                        return "file";
                    return typeName;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Chooses between last year and this year for an entry that shows a time instead of a year.
    /// Last year is used when that date lies less than 350 days before now. For example, if now is
    /// in March, a listed December lies about 90 days back in last year and gets last year, while a
    /// listed January lies about 425 days back and gets this year.
    /// </summary>
    private static int GuessYear(int month, int day)
    {
        int a;
        try
        {
            int currentYear = DateTime.Now.Year;
            int d = currentYear - 1;
            TimeSpan f = DateTime.Now - new DateTime(d, month, day);
            if (f.TotalDays < 350)
            {
                a = d;
            }
            else
            {
                a = d + 1;
            }
        }
        catch
        {
            // An impossible month or day, such as February 29 when last year has none, makes the
            // DateTime constructor throw, and the current year is used.
            a = DateTime.Now.Year;
        }
        return a;
    }

    /// <summary>
    /// Expects a month-day-year date, then a time with an optional AM or PM suffix, then either a
    /// byte count or a non-numeric directory marker, then the name.
    /// </summary>
    private static FtpFileInfo ParseDosLine(Ftp client, string line)
    {
        FtpFileType type;
        DateTime modified;
        int i = 0;
        string token = NextToken(line, ref i);
        if (token == null)
            return null;

        string[] d = token.Split('-');
        if (d.Length != 3)
            return null;

        int month = ParseInt(d[0]);
        int day = ParseInt(d[1]);
        int year = ParseInt(d[2]);

        // Two-digit years are windowed: 0 to 49 become 2000 to 2049, 50 to 99 become 1950 to 1999,
        // and four-digit years pass unchanged.
        if (year < 50)
            year += 2000;
        else if (year < 100)
            year += 1900;

        token = NextToken(line, ref i);
        if (token == null)
            return null;

        bool isPm = false;
        if (token.EndsWith("M"))
        {
            isPm = token.EndsWith("PM");
            token = token.Substring(0, token.Length - 2);
        }
        // Appending ":00" supplies seconds when only hours and minutes are given, so "10:30"
        // splits into 10, 30 and 00, while "10:30:45" gives four parts whose third is 45. Fewer
        // than three or more than four parts reject the line.
        string[] st = (token + ":00").Split(':');
        if (st.Length < 3 || st.Length > 4)
            return null;
        int h = ParseInt(st[0]);
        int m = ParseInt(st[1]);
        int s = ParseInt(st[2]);

        // 12 AM becomes hour 0 and 12 PM stays 12, while other PM hours gain 12, so "1:15PM" gives
        // hour 13.
        if (h == 12)
            h = 0;
        if (isPm) // PM
            h += 12;

        token = NextToken(line, ref i);
        if (token == null)
            return null;
        long l = ParseLong(token);

        string name;
        // A size token that is not a plain number marks a directory, and the name is then taken
        // from ten characters past the end of that token, clamped to the line length. A file's
        // name starts one character after its size token.
        if (l < 0)
        {
            l = 0;
            type = FtpFileType.Directory;
            name = line.Substring(Math.Min(i + 10, line.Length));
        }
        else
        {
            type = FtpFileType.File;
            name = line.Substring(i + 1);
        }
        // An impossible date, including one built from a -1 left by a failed ParseInt, falls back
        // to the current time instead of rejecting the line.
        try { modified = new DateTime(year, month, day, h, m, s); }
        catch { modified = DateTime.Now; }

        return CreateFileInfo(client, line, FtpFileOs.Dos, name, l, type, modified, null, null, null, null);
    }

    /// <summary>
    /// Expects '+', then comma-terminated facts, then a tab and the name. The first character of
    /// each fact selects its meaning: 'r' means a file, 's' gives the size, 'm' gives the
    /// modification time in seconds, and '/' means a directory; other facts are ignored. A line
    /// with no tab yields null.
    /// </summary>
    private static FtpFileInfo ParseEplfLine(Ftp client, string line)
    {
        if (line[0] != '+')
            return null;

        FtpFileType type = FtpFileType.File;
        long a = 0;
        DateTime modified = DateTime.Now;
        // i marks the start of the current fact and moves past each comma. For "+s120,/,\tdocs",
        // the fact "s120" sets the size to 120 and "/" makes the entry a directory before the tab
        // ends the scan with the name "docs".
        int i = 1;
        for (int e = 1; e < line.Length; e++)
        {
            if (line[e] == '\t')
            {
                string name = line.Substring(e + 1, line.Length - e - 1);
                return CreateFileInfo(client, line, FtpFileOs.EpLf, name, a, type, modified, null, null, null, null);
            }
            if (line[e] == ',')
            {
                switch (line[i])
                {
                    case 'r':
                        type = FtpFileType.File;
                        break;
                    case 's':
                        a = ParseLong(line.Substring(i + 1, e - i - 1));
                        break;
                    case 'm':
                        try
                        {
                            long l = long.Parse(line.Substring(i + 1, e - i - 1));
                            // The seconds value is offset by the constant and scaled to ticks for
                            // DateTime(long), then converted to local time. A non-numeric or
                            // out-of-range value leaves the current time in place.
                            l = (l + 62135596800) * TimeSpan.TicksPerSecond;
                            modified = new System.DateTime(l).ToLocalTime();
                        }
                        catch
                        { }
                        break;
                    case '/':
                        type = FtpFileType.Directory;
                        break;
                }
                i = e + 1;
            }
        }
        return null;
    }

    /// <summary>
    /// Expects a numeric size first, then any tokens up to a month-day-year date, then a time and
    /// the name.
    /// </summary>
    private static FtpFileInfo ParseIbm4690Line(Ftp client, string line)
    {
        int i = 0;

        string token = NextToken(line, ref i);
        if (token == null)
            return null;
        long l = ParseLong(token);
        if (l < 0)
            return null;

        FtpFileType type = FtpFileType.File;

        token = NextToken(line, ref i);
        string[] d;
        // The tokens before the date are scanned, and a "DIR" among them makes the entry a
        // directory. The first ten-character token with three dash-separated parts is taken as the
        // date, and running out of tokens rejects the line.
        while (true)
        {
            if (token == "DIR")
            {
                type = FtpFileType.Directory;
            }
            token = NextToken(line, ref i);
            if (token == null)
            {
                return null;
            }

            if (token.Length == 10)
            {
                d = token.Split('-');
                if (d.Length == 3)
                    break;
            }
        }
        int mm = ParseInt(d[0]);
        int dd = ParseInt(d[1]);
        int yyyy = ParseInt(d[2]);

        if (yyyy < 50)
            yyyy += 2000;
        else if (yyyy < 100)
            yyyy += 1900;

        token = NextToken(line, ref i);
        if (token == null)
            return null;
        // As in ParseDosLine, ":00" fills in missing seconds, and three or four parts are
        // accepted.
        string[] t = (token+":00").Split(':');
        if (t.Length < 3 || t.Length > 4)
            return null;
        int hh = ParseInt(t[0]);
        int mi = ParseInt(t[1]);
        int ss = ParseInt(t[2]);

        DateTime modified;
        try { modified = new DateTime(yyyy, mm, dd, hh, mi, ss); }
        catch { modified = DateTime.Now; }

        // The name is the rest of the line after one separator, trimmed.
        string name = line.Substring(i + 1).Trim();
        return CreateFileInfo(client, line, FtpFileOs.Ibm4690, name, l, type, modified, null, null, null, null);
    }

    public static FtpFileInfo Parse(Ftp client, string line, FtpListingCommand command)
    {
        if (line == null)
            return null;

        // MLSD output is parsed only as facts and is never passed to the LIST parsers.
        if (command == FtpListingCommand.Mlsd)
        {
            return ParseMlsdLine(client, line);
        }

        if (line.Length < 2) 
            return null;

        // Order matters: ParseUnknownLine accepts almost any line without spaces, so it runs last,
        // while the EPLF check for '+' and the Unix check on the first character run first.
        FtpFileInfo file = ParseEplfLine(client, line);
        if (file != null)
            return file;

        file = ParseUnixLine(client, line);
        if (file != null)
            return file;

        file = ParseVmsLine(client, line);
        if (file != null)
            return file;

        file = ParseDosLine(client, line);
        if (file != null)
            return file;

        file = ParseIbm4690Line(client, line);
        if (file != null)
            return file;

        file = ParseZosLine(client, line);
        if (file != null)
            return file;

        file = ParseUnknownLine(client, line);
        if (file != null)
            return file;

        return null;
    }

    /// <summary>
    /// Splits an MLSD line into its fact string, which is returned, and the name, which goes to the
    /// out parameter. The facts end at the first "; ". Without one, the first space splits the line
    /// and a ';' is appended to the facts. For "type=file;size=10; a.txt" it returns
    /// "type=file;size=10" with the name "a.txt". A line with no space, or one naming "." or "..",
    /// returns null.
    /// </summary>
    private static string SplitMlsdLine(string line, out string name)
    {
        string x;
        int i = line.IndexOf("; ");

        if (i == -1)
        {
            i = line.IndexOf(' ');
            if (i == -1)
            {
                name = null;
                return null;
            }
            x = line.Substring(0, i) + ";";
            name = line.Substring(i + 1, line.Length - i - 1);
        }
        else
        {
            x = line.Substring(0, i);
            name = line.Substring(i + 2, line.Length - i - 2);
        }

        if (name == "." || name == "..")
            return null;

        return x;
    }

    /// <summary>
    /// Builds an entry from the size, type and modify facts and ignores every other fact. A type
    /// other than file or dir, including cdir, pdir and os.* values, drops the line, as does a fact
    /// without '='. A missing size leaves 0, and a non-numeric size becomes -1, which
    /// CreateFileInfo clamps to 0.
    /// </summary>
    internal static FtpFileInfo ParseMlsdLine(Ftp client, string line)
    {
        string x = SplitMlsdLine(line, out string fileName);
        if (x == null)
        {
            return null;
        }

        long l = 0;
        FtpFileType type = FtpFileType.File;
        DateTime modified = DateTime.Now;

        int i = 0;
        while (i < x.Length)
        {
            int equals = x.IndexOf('=', i);
            if (equals < 0)
                return null;
            int end = x.IndexOf(';', equals);
            if (end < 0)
                end = x.Length;

            string name = x.Substring(i, equals - i).ToLower(System.Globalization.CultureInfo.InvariantCulture);
            string value = x.Substring(equals + 1, end - equals - 1);
            i = end + 1;
            switch (name)
            {
                case "size":
                    l = ParseLong(value);
                    break;
                case "type":
                    switch (value.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                    {
                        case "file":
                            type = FtpFileType.File;
                            break;
                        case "dir":
                            type = FtpFileType.Directory;
                            break;
                        default:
                            return null;
                    }
                    break;
                case "modify":
                    try
                    {
                        // ParseExact with DateTimeStyles.None gives an unspecified kind, which
                        // ToLocalTime treats as UTC. Only FormatException is caught, and a bad
                        // value keeps the current time.
                        modified = DateTime.ParseExact(value, s_mlsdTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None).ToLocalTime();
                    }
                    catch (FormatException)
                    {
                        modified = DateTime.Now;
                    }
                    break;
            }
        }
        return CreateFileInfo(client, line, FtpFileOs.Mlsd, fileName, l, type, modified, null, null, null, null);
    }

    /// <summary>
    /// Last-resort parser: a line containing none of space, '$', ':', '[', ']', '&lt;' or '&gt;' is
    /// taken whole as a file name, with size 0 and the current time.
    /// </summary>
    private static FtpFileInfo ParseUnknownLine(Ftp client, string line)
    {
        if (line.IndexOfAny(new char[] { ' ', '$', ':', '[', ']', '<', '>' }) >= 0)
        {
            return null;
        }
        return CreateFileInfo(client, line, FtpFileOs.Unknown, line, 0, FtpFileType.File, DateTime.Now, null, null, null, null);
    }

    /// <summary>
    /// Parses an ls -l style line. The tokens after the permissions slide through a four-field
    /// window until a month abbreviation appears. The fields just before the month supply owner,
    /// group and size, and the tokens after it supply the day and either a time or a year.
    /// </summary>
    private static FtpFileInfo ParseUnixLine(Ftp client, string line)
    {
        if ("-bcdlpsI".IndexOf(line[0]) < 0)
            return null;

        int i;
        // ANSI escape sequences, from ESC '[' up to the next 'm', are removed first; a sequence
        // with no closing 'm' rejects the line.
        while ((i = line.IndexOf("" + '\x1b' + "[")) >= 0)
        {
            int j = line.IndexOf('m', i);
            if (j < 0) return null;
            line = line.Substring(0, i) + line.Substring(j + 1);
        }
        i = 0;

        int year = 0;
        int hour = 0;
        int minute = 0;
        string owner = null;
        string group = null;
        FtpFileType type;
        switch (line[0])
        {
            case 'd': type = FtpFileType.Directory; break;
            case 'l': type = FtpFileType.Symlink; break;
            default: type = FtpFileType.File; break;
        }
        string permissions = NextToken(line, ref i);
        if (permissions == null)
            return null;

        string token = NextToken(line, ref i);
        if (token == null)
            return null;

        string field1 = null;
        string field2 = null;
        string field3 = null;
        string field4 = null;
        // When the second token is "folder", one more token is skipped and the window stays empty;
        // otherwise that token and the next one seed field3 and field4.
        if (token == "folder")
        {
            if (NextToken(line, ref i) == null)
                return null;
        }
        else
        {
            field3 = token;
            field4 = NextToken(line, ref i);
        }

        int month;
        int day;
        long size;
        // Each non-month token shifts the window left into field4. For "-rw-r--r-- 1 usr grp 1234
        // Mar 5 10:30 a.txt", field3 and field4 start as "1" and "usr". Then "grp" and "1234"
        // shift in, "Mar" gives month 3 and "5" is the day. A final shift leaves field1 "usr",
        // field2 "grp" and field3 "1234" as owner, group and size.
        while (true)
        {
            token = NextToken(line, ref i);
            if (token == null)
                return null;
            month = ParseMonth(token);
            if (month != 0)
            {
                token = NextToken(line, ref i);
                if (token == null)
                    return null;

                // A token of at most two characters after the month is the day, so the next token
                // is the time or year and the window shifts once more. A longer token means the
                // day came before the month, so the day is read from field4.
                if (token.Length <= 2)
                {
                    day = ParseInt(token);
                    token = NextToken(line, ref i);
                    if (token == null)
                        return null;
                    field1 = field2;
                    field2 = field3;
                    field3 = field4;
                    field4 = null;
                }
                else
                {
                    day = ParseInt(field4);
                }

                ParseLong(field1);
                ParseLong(field2);
                long size3 = ParseLong(field3);
                long size4 = ParseLong(field4);

                // A numeric field3 gives the size, with field1 and field2 as owner and group;
                // otherwise a numeric field4 gives the size. When the field before the size ends
                // with ',', the size is 0.
                if (size3 >= 0)
                {
                    owner = field1;
                    group = field2;
                    if (field2 != null && field2.EndsWith(","))
                    {
                        size = 0;
                    }
                    else
                    {
                        size = size3;
                    }
                }
                else if (size4 >= 0)
                {
                    if (field3 != null && field3.EndsWith(","))
                    {
                        size = 0;
                    }
                    else
                    {
                        size = size4;
                    }
                }
                else
                {
                    size = 0;
                }

                // The time is "H:MM" or "HH:MM". Any other token of four or more characters is
                // taken as the year, and GuessYear replaces that year when it is not positive. A
                // day that failed to parse, or a shorter token, rejects the line.
                if (day > 0)
                {
                    if (token.Length == 4 && token[1] == ':')
                    {
                        hour = ParseInt(token.Substring(0, 1));
                        minute = ParseInt(token.Substring(2, 2));
                        break;
                    }
                    else if (token.Length == 5 && token[2] == ':')
                    {
                        hour = ParseInt(token.Substring(0, 2));
                        minute = ParseInt(token.Substring(3, 2));
                        break;
                    }
                    else if (token.Length >= 4)
                    {
                        year = ParseInt(token);
                        break;
                    }
                }
                return null;
            }

            field1 = field2;
            field2 = field3;
            field3 = field4;
            field4 = token;
        }
        if (year <= 0)
            year = GuessYear(month, day);

        DateTime modified;
        // An impossible day falls back to the first of the same month, and an impossible month or
        // year falls back to the current time.
        try
        {
            modified = new DateTime(year, month, day, hour, minute, 0);
        }
        catch
        {
            try
            {
                modified = new DateTime(year, month, 1, hour, minute, 0);
            }
            catch
            {
                modified = DateTime.Now;
            }
        }

        // The name is everything after the single separator that follows the time or year, so
        // spaces inside the name survive.
        string name = line.Substring(i + 1);
        string symlinkTarget = null;
        if (type == FtpFileType.Symlink)
        {
            // Symlink names are cut at the last " -> ", and the trimmed rest is the target; a " ->
            // " at position 0 is not split.
            i = name.LastIndexOf(" -> ");
            if (i > 0)
            {
                symlinkTarget = name.Substring(i + 4).Trim();
                name = name.Substring(0, i);
            }
        }
        if (name.Length == 0)
            return null;
        if (name == "." || name == "..")
            return null;
        return CreateFileInfo(client, line, FtpFileOs.Unix, name, size, type, modified, symlinkTarget, permissions, group, owner);
    }

    /// <summary>
    /// Expects a name token containing ';', whose part before the ';' is the name, then a size, a
    /// day-month-year date with a month abbreviation, and a time. A ".DIR" suffix marks a directory
    /// and is removed from the name.
    /// </summary>
    private static FtpFileInfo ParseVmsLine(Ftp client, string line)
    {
        DateTime m;
        int i = 0;

        string n = NextToken(line, ref i);
        if (n == null)
            return null;

        int k = n.IndexOf(";");
        if (k < 0)
            return null;

        FtpFileType type = FtpFileType.File;
        string name = n.Substring(0, k);
        if (name.EndsWith(".DIR"))
        {
            type = FtpFileType.Directory;
            name = name.Substring(0, name.Length - 4);
        }

        n = NextToken(line, ref i);
        if (n == null)
            return null;

        long l = 0;
        // A plain number is a count of 512-byte blocks, so "4" gives 2048 bytes. In a form with
        // '/', the part after the last '/' is taken as the size directly, so "3/9" gives 9.
        long d = ParseLong(n);
        if (d >= 0)
        {
            l = d * 512;
        }
        else
        {
            k = n.LastIndexOf('/');
            if (k > 0)
            {
                d = ParseLong(n.Substring(k + 1));
                if (d > 0)
                    l = d;
            }
        }

        // A zero size with a token starting with '%' produces a VmsError entry that carries only
        // the name; so does a date token without three dash-separated parts.
        if (l == 0 && n[0] == '%')
        {
            return CreateFileInfo(client, line, FtpFileOs.VmsError, name, 0, type, DateTime.Now, null, null, null, null);
        }

        n = NextToken(line, ref i);
        if (n == null)
            return null;

        string[] d1 = n.Split('-');
        if (d1.Length != 3)
            return CreateFileInfo(client, line, FtpFileOs.VmsError, name, 0, type, DateTime.Now, null, null, null, null);

        int dd = ParseInt(d1[0]);
        int yyyy = ParseInt(d1[2]);
        int mm = ParseMonth(d1[1]);

        n = NextToken(line, ref i);
        if (n == null)
            return null;


        // Splitting on both ':' and '.' lets fractional seconds through: "12:34:56.78" plus ":00"
        // gives five parts, of which only the first three are used.
        string[] t = (n+":00").Split(':', '.');
        if (t.Length < 3 || t.Length > 5)
            return null;
        int hh = ParseInt(t[0]);
        int mi = ParseInt(t[1]);
        int ss = ParseInt(t[2]);

        try { m = new DateTime(yyyy, mm, dd, hh, mi, ss); }
        catch { m = DateTime.Now; }

        return CreateFileInfo(client, line, FtpFileOs.Vms, name, l, type, m, null, null, null, null);
    }

    /// <summary>
    /// Skips the column header and requires a ten-character third token starting with "19" or "20".
    /// It accepts the line only when the second-to-last token is PS, PO or PO-E. The last token
    /// becomes the name, with size 0 and the current time.
    /// </summary>
    private static FtpFileInfo ParseZosLine(Ftp client, string line)
    {
        int index = 0;


        string first = NextToken(line, ref index);
        if (first == null)
            return null;

        string second = NextToken(line, ref index);
        if (second == null)
            return null;

        string third = NextToken(line, ref index);
        if (third == null)
            return null;

        if (first == "Volume" && second == "Unit" && third == "Referred")
        {
            return null;
        }
        if (third.Length != 10)
            return null;

        string last = null;
        string previous = null;
        // The loop walks to the end of the line while keeping only the last two tokens, so the
        // decision is made once NextToken returns null.
        while (true)
        {
            string k = NextToken(line, ref index);
            if (k == null)
            {
                switch (previous)
                {
                    case "PS":
                    case "PO":
                    case "PO-E":
                        if (!third.StartsWith("20") && !third.StartsWith("19"))
                            return null;
                        // The entry is built directly rather than through CreateFileInfo; last is
                        // non-empty here because NextToken returned it.
                        return new FtpFileInfo(client, line, FtpFileOs.Zos, "!", last, 0, FtpFileType.File, DateTime.Now, null, null, null, null);
                    default:
                        return null;
                }
            }
            previous = last;
            last = k;
        }
    }

}
