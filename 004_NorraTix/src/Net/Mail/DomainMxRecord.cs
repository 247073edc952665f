using System;
using System.Globalization;

namespace NorraTix.Net.Mail
{
    /// <summary>
    /// Represents a mail exchange record concerning a certain domain.
    /// </summary>
    internal class DomainMxRecord : IComparable
    {
        private readonly string _exchange;
        private readonly int _preference;

        /// <param name="preference">The preference for this mail exchange relative to other mail exchanges.</param>
        /// <param name="exchange">The canonical name of this mail exchange.</param>
        public DomainMxRecord(int preference, string exchange)
        { if (exchange == null) throw new ArgumentNullException("exchange"); _preference = preference; _exchange = exchange; }

	    /// <summary>
	    /// Sorts by preference, lowest first. Equal preferences compare equal. Anything that is not
	    /// a DomainMxRecord, including null, counts as greater than this record.
	    /// </summary>
	    public int CompareTo(Object obj) { DomainMxRecord mxr = obj as DomainMxRecord; if (mxr == null) return -1; return _preference.CompareTo(mxr.Preference); }

        /// <summary>
        /// Example: exchange "mx1" with preference 10 gives "mx1 (10)".
        /// </summary>
        public override string ToString() { return String.Format(CultureInfo.InvariantCulture, "{0} ({1})", new object[] { _exchange, _preference }); }

        /// <summary>Gets the canonical name of this mail exchange.</summary>
        public string Exchange { get { return _exchange; } }

        /// <summary>Gets the preference for this mail exchange relative to other mail exchanges.</summary>
        public int Preference { get { return _preference; } }
    }
}
