/*
 * Finds attachments that are TNEF, either by media type or by the file name winmail.dat, and
 * parses each one with TnefReader. The extracted files are spliced into the attachment list where
 * the TNEF part stood, or just after it. Bodies from the stream become alternate views only when
 * the message lacks that kind of body.
 */
using System;
using System.Collections;
using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Expands TNEF (winmail.dat, application/ms-tnef) attachments into real attachments and,
    /// where the message has none, the TNEF text and HTML bodies.
    /// </summary>
    internal static class TransportNeutralEncapsulationFormatProcessor {
        /// <summary>
        /// Replaces each TNEF attachment by its content; keepTnef leaves the TNEF part in place
        /// beside what it held.
        /// </summary>
        public static void Process(MailMessage message, bool keepTnef) {
            // The loop edits this live list, so the index is adjusted by hand as items are removed
            // and inserted.
            ArrayList items = message.Attachments.Items;
            for (int i = 0; i < items.Count; i++) {
                Attachment attachment = (Attachment)items[i];
                string media = attachment.ContentType.MediaType;
                string name = attachment.FileName;
                // The name check ignores case, and a null name simply fails it.
                if (media != "application/ms-tnef" && media != "application/vnd.ms-tnef"
                    && string.Compare(name, "winmail.dat", StringComparison.OrdinalIgnoreCase) != 0) {
                    continue;
                }
                // The stream is parsed before anything is removed, so a malformed one throws out
                // of Process with this attachment still in the list; TNEF parts before it have
                // already been expanded.
                TnefReader tnef = new TnefReader(attachment.GetContent());
                if (!keepTnef) {
                    // Stepping back makes the ++i below point at the freed slot: a TNEF part at
                    // index 2 is removed, i becomes 1, and its first file goes in at 2.
                    items.RemoveAt(i);
                    i--;
                }
                foreach (TnefReader.TnefAttachment file in tnef.Attachments) {
                    if (file.Data != null) {
                        // i ends on the last inserted file, so the loop resumes after the
                        // extracted parts and never rescans them, and a TNEF stream inside one
                        // stays unexpanded.
                        items.Insert(++i, new Attachment(CreatePart(file), message.Attachments));
                    }
                }
                if (tnef.BodyHtml != null && !message.HasBodyHtml) {
                    MimeEntity view = new MimeEntity();
                    view.SetText(tnef.BodyHtml, TextTypeNames.Html, null);
                    message.AlternateViews.Items.Add(new AlternateView(view));
                }
                if (tnef.Body != null && !message.HasBodyText) {
                    MimeEntity view = new MimeEntity();
                    view.SetText(tnef.Body, TextTypeNames.Plain, null);
                    // Index 0 puts the plain view ahead of every view already present, including
                    // an HTML view added just above.
                    message.AlternateViews.Items.Insert(0, new AlternateView(view));
                }
            }
        }

        private static MimeEntity CreatePart(TnefReader.TnefAttachment file) {
            // A missing name falls back to attachment.dat and a missing media type to the
            // octet-stream type.
            string title = string.IsNullOrEmpty(file.FileName) ? "attachment.dat" : file.FileName;
            return Attachment.CreatePart(file.Data, string.IsNullOrEmpty(file.MediaType) ? ApplicationTypeNames.Octet : file.MediaType, title);
        }
    }
}
