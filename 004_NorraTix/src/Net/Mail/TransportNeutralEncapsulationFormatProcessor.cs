using System;
using System.Collections;
using System.IO;
using System.Text;
using NorraTix.Net.Mime;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// Expands TNEF (winmail.dat, application/ms-tnef) attachments into real attachments and,
    /// where the message has no text body, the TNEF body text.
    /// </summary>
    internal static class TransportNeutralEncapsulationFormatProcessor {
        private const int Signature = 0x223E9F78;
        private const int LevelMessage = 1;
        private const int LevelAttachment = 2;
        private const int AttBody = 0x0002800C;
        private const int AttAttachRenddata = 0x00069002;
        private const int AttAttachTitle = 0x00018010;
        private const int AttAttachData = 0x0006800F;

        /// <summary>
        /// Replaces each TNEF attachment by its content; keepTnef leaves the TNEF part in place
        /// beside what it held.
        /// </summary>
        public static void Process(MailMessage message, bool keepTnef) {
            ArrayList items = message.Attachments.Items;
            for (int i = 0; i < items.Count; i++) {
                Attachment attachment = (Attachment)items[i];
                string media = attachment.ContentType.MediaType;
                string name = attachment.FileName;
                if (media != "application/ms-tnef" && media != "application/vnd.ms-tnef"
                    && string.Compare(name, "winmail.dat", StringComparison.OrdinalIgnoreCase) != 0) {
                    continue;
                }
                ArrayList parts = new ArrayList();
                string body = Read(attachment.GetContent(), parts);
                if (!keepTnef) {
                    items.RemoveAt(i);
                    i--;
                }
                foreach (MimeEntity part in parts) {
                    items.Insert(++i, new Attachment(part, message.Attachments));
                }
                if (body != null && !message.HasBodyText) {
                    MimeEntity view = new MimeEntity();
                    view.SetText(body, TextTypeNames.Plain, null);
                    message.AlternateViews.Items.Insert(0, new AlternateView(view));
                }
            }
        }

        /// <summary>
        /// Reads the TNEF stream: attachment parts are added to parts, and the message body text is
        /// returned (null when there is none).
        /// </summary>
        private static string Read(byte[] data, ArrayList parts) {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadInt32() != Signature) {
                throw new InvalidDataException("Not a TNEF stream.");
            }
            reader.ReadUInt16();
            string body = null;
            string title = null;
            byte[] content = null;
            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                int level = reader.ReadByte();
                int id = reader.ReadInt32();
                int length = reader.ReadInt32();
                if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position) {
                    throw new InvalidDataException("Invalid TNEF attribute length.");
                }
                byte[] value = reader.ReadBytes(length);
                reader.ReadUInt16();
                if (level == LevelMessage && id == AttBody) {
                    body = Encoding.Latin1.GetString(value).TrimEnd('\0');
                } else if (level == LevelAttachment) {
                    if (id == AttAttachRenddata) {
                        Add(parts, title, content);
                        title = null;
                        content = null;
                    } else if (id == AttAttachTitle) {
                        title = Encoding.Latin1.GetString(value).TrimEnd('\0');
                    } else if (id == AttAttachData) {
                        content = value;
                    }
                }
            }
            Add(parts, title, content);
            return body;
        }

        private static void Add(ArrayList parts, string title, byte[] content) {
            if (content == null) {
                return;
            }
            if (string.IsNullOrEmpty(title)) {
                title = "attachment.dat";
            }
            ContentType type = new ContentType(ApplicationTypeNames.Octet);
            type.IntParameters["name"] = title;
            MimeEntity part = new MimeEntity();
            part.SetContent(content, type, TransferEncoding.Base64);
            part.Headers.Add(new MailHeader("Content-Disposition", "attachment"));
            part.ContentDisposition.IntParameters["filename"] = title;
            parts.Add(part);
        }
    }
}
