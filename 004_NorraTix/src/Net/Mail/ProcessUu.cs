/*
 * Splits a MIME text part into plain text and binary attachments. Each line matching the begin
 * pattern, up to the next line reading "end", is uuencoded data; it is decoded line by line into
 * one octet-stream attachment named from the begin line. Lines outside such blocks are joined
 * again with CRLF. The text part is rewritten only when at least one block was found, and a begin
 * line with no later "end" stays in the text.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Pulls uuencoded files ("begin 644 name" ... "end") out of a text body. Each becomes an
    /// attachment part, and its lines are taken out of the text.
    /// </summary>
    internal static class ProcessUu {
        private static readonly Regex Begin = new Regex(@"^begin [0-7]{3,4} (.+)$", RegexOptions.CultureInvariant);

        public static MimeEntity[] Decode(MimeEntity textPart) {
            string text = textPart.ContentText;
            // Returns an empty array without splitting the text when no "begin " occurs, leaving
            // the part unchanged.
            if (text.IndexOf("begin ", StringComparison.Ordinal) < 0) {
                return new MimeEntity[0];
            }
            // Turns CRLF into LF so one split on LF yields the lines.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            ArrayList found = new ArrayList();
            StringBuilder rest = new StringBuilder();
            for (int i = 0; i < lines.Length; i++) {
                Match m = Begin.Match(lines[i]);
                int close = -1;
                if (m.Success) {
                    for (int j = i + 1; j < lines.Length; j++) {
                        if (lines[j].TrimEnd() == "end") {
                            close = j;
                            break;
                        }
                    }
                }
                if (close < 0) {
                    if (i > 0) {
                        rest.Append("\r\n");
                    }
                    rest.Append(lines[i]);
                    continue;
                }
                MemoryStream data = new MemoryStream();
                for (int j = i + 1; j < close; j++) {
                    DecodeLine(lines[j], data);
                }
                found.Add(Attachment.CreatePart(data.ToArray(), ApplicationTypeNames.Octet, m.Groups[1].Value.Trim()));
                // Moves to the "end" line; the loop's increment then resumes just after it.
                i = close;
            }
            if (found.Count > 0) {
                textPart.SetText(rest.ToString(), textPart.ContentType.MediaType, EncodedWordCharset(textPart));
            }
            return (MimeEntity[])found.ToArray(typeof(MimeEntity));
        }

        private static Encoding EncodedWordCharset(MimeEntity part) {
            return NorraTix.Net.Mime.Headers.EncodedWord.GetEncoding(part.ContentType.CharSet);
        }

        /// <summary>
        /// The first character gives the byte count; every 4 characters carry 3 bytes.
        /// </summary>
        private static void DecodeLine(string line, Stream output) {
            if (line.Length == 0) {
                return;
            }
            // The first character encodes the byte count, e.g. 'M' (77) gives 45 bytes in 15
            // groups of 4 characters, and '`' (96) gives 64 & 63 = 0 bytes.
            int count = (line[0] - 32) & 63;
            int pos = 1;
            while (count > 0) {
                int[] c = new int[4];
                for (int k = 0; k < 4; k++) {
                    // Characters past the end of the line count as zero.
                    c[k] = pos + k < line.Length ? (line[pos + k] - 32) & 63 : 0;
                }
                byte[] b = { (byte)(c[0] << 2 | c[1] >> 4), (byte)(c[1] << 4 | c[2] >> 2), (byte)(c[2] << 6 | c[3]) };
                // The last group may carry fewer than 3 bytes, e.g. a count of 2 writes only 2.
                output.Write(b, 0, Math.Min(3, count));
                count -= 3;
                pos += 4;
            }
        }
    }
}
