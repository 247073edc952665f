using System;
using System.Globalization;

namespace NorraTix.Net.Mail
{
	/// <summary>Describes a range of message IDs.</summary>
	internal class MessageSetRange : System.IComparable
	{
		/// <summary>Lower boundary.</summary>
		private readonly uint _from;

		/// <summary>Upper boundary.</summary>
		private readonly uint _to;

		/// <summary>Returns a range matching all messages.</summary>
		public static readonly MessageSetRange All = new MessageSetRange(1, System.Int32.MaxValue);


		/// <summary>Initializes a new instance of the <see cref="MessageSetRange"/> class with a specified range endpoints.</summary>
		/// <param name="from">Lower boundary.</param>
		/// <param name="to">Upper boundary.</param>
		public MessageSetRange(uint from, uint to)
		{
			// The endpoints are normalised, so (5, 3) is stored as 3..5.
			_from = System.Math.Min(from, to);
			_to = System.Math.Max(from, to);
		}


		/// <summary>Tries to combine <see cref="MessageSetRange"/> instances.</summary>
		/// <param name="range">Message range with which to combine the instance.</param>
		/// <returns>New <see cref="MessageSetRange" /> if the ranges were sucessfully combined, <c>null</c> otherwise.</returns>
		public MessageSetRange Combine(MessageSetRange range)
		{
			// This assumes range starts at or after this one, as after sorting. Overlapping ranges
			// merge, and so do adjacent ones: 1..3 with 4..6 gives 1..6.
			if (Contains(range._from) || _to == range._from - 1)
				return new MessageSetRange(_from, System.Math.Max(_to, range._to));
			return null;
		}


		/// <summary>Compares the current instance with another object of the same type.</summary>
		/// <param name="obj">Object to compare.</param>
		public int CompareTo(object obj)
		{
			MessageSetRange rg = (MessageSetRange)obj;
			// Only the lower bound is compared, which is enough for Combine's forward merge.
			return _from.CompareTo(rg._from);
		}


		/// <summary>Determines whether a message with a specified unique ID belongs to the message set.</summary>
		/// <param name="id">Message ID to check.</param>
		/// <returns><c>true</c> if a message with the specified message ID belongs in the set, <c>false</c> otherwise.</returns>
		public bool Contains(uint id)
		{
			return id >= _from && id <= _to;
		}


		/// <summary>Returns a string representation of the instance.</summary>
		/// <returns>A string representation of the instance.</returns>
		public override string ToString()
		{
			if (_from == _to)
				return _from.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// Two neighbours are written as a list, e.g. "5,6".
			if (_from == _to - 1)
				return System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", _from, _to);
			// An upper end of Int32.MaxValue or more is written as "*", e.g. "3:*".
			if (_to < System.Int32.MaxValue)
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}", _from, _to);
			return System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:*", _from);
		}


		/// <summary>Returns whether the range matches all mail messages.</summary>
		/// <returns><c>true</c> if the specified range matches all mail messages.</returns>
		public bool IsAll
		{
			get { return _from == 1 && _to == System.Int32.MaxValue; }
		}
	}
}
