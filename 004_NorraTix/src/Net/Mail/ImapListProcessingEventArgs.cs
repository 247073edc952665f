using System;

namespace NorraTix.Net.Mail {
    /// <summary>
    ///     The event data for the ListProcessing event of <see cref="ImapClient" />.
    /// </summary>
    public class ImapListProcessingEventArgs : EventArgs {
        /// <summary>
        /// Immutable snapshot: the fields are set only in the internal constructor, so handlers
        /// cannot alter the event data.
        /// </summary>
        private readonly string _line;
        private readonly string _command;
        private readonly ImapListProcessingType _type;
        private readonly int _processedLines;

        /// <summary>
        /// Note the parameter order: command comes before line, unlike the field declarations.
        /// </summary>
        internal ImapListProcessingEventArgs (string command, string line, ImapListProcessingType listType,
                                              int processedLines) {
            _line = line;
            _command = command;
            _type = listType;
            _processedLines = processedLines;
        }

        /// <summary>
        ///     Line is the line currently being processed.
        /// </summary>
        public string Line {
            get { return _line; }
        }

        /// <summary>
        ///     The command currently being processed.
        /// </summary>
        public string Command {
            get { return _command; }
        }

        /// <summary>
        ///     The type of the list being processed.
        /// </summary>
        public ImapListProcessingType ListType {
            get { return _type; }
        }

        /// <summary>
        ///     The number of processed lines.
        /// </summary>
        public int ProcessedLines {
            get { return _processedLines; }
        }
    }
}
