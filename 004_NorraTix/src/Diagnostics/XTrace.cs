/*
 * Writes the mail clients' trace events to one static TraceSource, which starts at
 * SourceLevels.Off. Output appears only when configuration raises the level of the source named
 * NorraTix.Mail. Each WriteLine overload first asks the source's switch whether the event's level
 * passes, and only then builds the text. That text is the source object's short type name, the
 * category in brackets, and then a message, a formatted string, or a hex dump of a byte range.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace NorraTix.Diagnostics
{
    /// <summary>
    /// Trace output of the mail clients through the TraceSource "NorraTix.Mail". Nothing is formatted
    /// unless a listener is configured at the event's level.
    /// </summary>
    internal static class XTrace
    {
        private static readonly TraceSource Source = new TraceSource("NorraTix.Mail", SourceLevels.Off);

        public static void WriteLine(object context, object source, TraceEventType level, int id, string message, string category)
        {
            if (Source.Switch.ShouldTrace(level))
            {
                Source.TraceEvent(level, id, "{0} [{1}] {2}", Name(source), category, message);
            }
        }

        public static void WriteLine(object context, object source, TraceEventType level, int id, string message, string category, byte[] buffer, int offset, int count)
        {
            if (Source.Switch.ShouldTrace(level))
            {
                Source.TraceEvent(level, id, "{0} [{1}] {2}{3}", Name(source), category, message, HexDump(buffer, offset, count));
            }
        }

        public static void WriteLine(object context, object source, TraceEventType level, string category, int id, string format, params object[] args)
        {
            if (Source.Switch.ShouldTrace(level))
            {
                Source.TraceEvent(level, id, "{0} [{1}] {2}", Name(source), category, string.Format(CultureInfo.InvariantCulture, format, args));
            }
        }

        private static string Name(object source)
        {
            return source == null ? "" : source.GetType().Name;
        }

        /// <summary>Sixteen bytes a line: offset, hex, then the printable ASCII characters.</summary>
        private static string HexDump(byte[] buffer, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            // Worked example: with count 20 the loop writes two lines. The first starts at offset
            // 0000 and holds 16 bytes. The second starts at 0010 and holds 4 bytes plus 12 blank
            // three-space cells, so the character column stays aligned. With count 0 the method
            // returns an empty string.
            for (int line = 0; line < count; line += 16)
            {
                sb.Append(Environment.NewLine).Append(line.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
                int n = Math.Min(16, count - line);
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(i < n ? buffer[offset + line + i].ToString("X2", CultureInfo.InvariantCulture) + " " : "   ");
                }
                sb.Append(' ');
                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[offset + line + i];
                    // Bytes 0x20 through 0x7E print as themselves; control bytes and bytes above
                    // 0x7E print as a dot.
                    sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
            }
            return sb.ToString();
        }
    }
}
