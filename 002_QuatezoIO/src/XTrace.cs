using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Quatezo.Diagnostics
{
	/// <summary>
	/// Central trace sink of the library; writes to the TraceSource named "Quatezo".
	/// </summary>
	public static class XTrace
	{
		private static readonly TraceSource source = new TraceSource("Quatezo", SourceLevels.Off);

		/// <summary>
		/// Writes a message.
		/// </summary>
		public static void WriteLine(object context, object sender, TraceEventType eventType, int id, string message, string category)
		{
			if (!source.Switch.ShouldTrace(eventType))
				return;
			source.TraceEvent(eventType, id, "[{0}] {1}: {2}", category, sender != null ? sender.GetType().Name : string.Empty, message);
		}

		/// <summary>
		/// Writes a formatted message.
		/// </summary>
		public static void WriteLine(object context, object sender, TraceEventType eventType, string category, int id, string format, params object[] args)
		{
			if (!source.Switch.ShouldTrace(eventType))
				return;
			WriteLine(context, sender, eventType, id, args != null && args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, args) : format, category);
		}

		/// <summary>
		/// Writes a message followed by a hex dump of a block of data.
		/// </summary>
		public static void WriteLine(object context, object sender, TraceEventType eventType, int id, string message, string category, byte[] buffer, int index, int count)
		{
			if (!source.Switch.ShouldTrace(eventType))
				return;
			StringBuilder sb = new StringBuilder(message);
			if (buffer != null)
			{
				for (int i = index; i < index + count && i < buffer.Length; i++)
				{
					if ((i - index) % 16 == 0)
						sb.AppendLine();
					sb.Append(buffer[i].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
				}
			}
			WriteLine(context, sender, eventType, id, sb.ToString(), category);
		}
	}
}
