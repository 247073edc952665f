using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using NorraTix.Net.Mime;

namespace NorraTix.Net.Mime.Headers {
    #region IMailHeader interface

    internal interface IHeaderWriter {
        int Column { get; }
        int MaxLineLength { get; }
        Encoding DefaultEncoding { get; }
    }

    /// <summary>
    /// Clone returns IMailHeader rather than object, so copies need no cast.
    /// </summary>
    internal interface IMailHeader {

        /// <summary>
        /// Creates an exact copy of an existing instance of <see cref="ICloneable">ICloneable</see>.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        IMailHeader Clone();

        void Encode(TextWriter writer);
    }

    #endregion

    #region IMailHeaderVersion interface

    internal interface IMailHeaderVersion {
        bool ReadOnly { get; set;}
        long Version { get; }
    }

    #endregion
}
