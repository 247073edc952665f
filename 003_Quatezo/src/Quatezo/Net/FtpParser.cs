using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Quatezo.Net
{
	/// <summary>
	/// Reads the values carried by FTP reply texts, and builds the PORT/EPRT command.
	/// </summary>
	internal static class FtpParser
	{
		/// <summary>
		/// Returns the path of a 257 reply (PWD, MKD): the text between the first quote and the
		/// closing quote, with doubled quotes undoubled; null when there is none.
		/// </summary>
		public static string ParseWorkingDirectory(string raw)
		{
			if (raw == null)
				return null;
			int start = raw.IndexOf('"');
			if (start < 0)
				return null;
			StringBuilder path = new StringBuilder();
			for (int i = start + 1; i < raw.Length; i++)
			{
				if (raw[i] != '"')
				{
					path.Append(raw[i]);
					continue;
				}
				if (i + 1 < raw.Length && raw[i + 1] == '"')
				{
					path.Append('"');
					i++;
					continue;
				}
				return path.ToString();
			}
			return null;
		}

		/// <summary>
		/// Returns the facts line of an MLST reply: the line that starts with a space, without it.
		/// </summary>
		public static string ParseMachineListing(string raw)
		{
			if (raw == null)
				return null;
			string[] lines = raw.Split(new[] { "\r\n" }, StringSplitOptions.None);
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].Length > 1 && lines[i][0] == ' ')
					return lines[i].Substring(1);
			}
			// A one-line reply carries the facts after the code.
			return lines[0].Length > 4 ? lines[0].Substring(4) : null;
		}

		/// <summary>
		/// Reads the YYYYMMDDHHMMSS[.sss] UTC time of an MDTM reply and returns it as local time.
		/// </summary>
		public static DateTime ParseModificationTime(string raw)
		{
			string value = ReplyValue(raw);
			int dot = value.IndexOf('.');
			if (dot >= 0)
				value = value.Substring(0, dot);
			DateTime time;
			if (value.Length != 14 || !DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
				throw new FtpException(string.Format("Unable to parse server response to {0} command.", "MDTM"), FtpExceptionStatus.InvalidResponse);
			return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
		}

		/// <summary>
		/// Reads the byte count of a SIZE reply.
		/// </summary>
		public static long ParseSize(string raw)
		{
			long size;
			if (!long.TryParse(ReplyValue(raw), NumberStyles.None, CultureInfo.InvariantCulture, out size))
				throw new FtpException(string.Format("Unable to parse server response to {0} command.", "SIZE"), FtpExceptionStatus.InvalidResponse);
			return size;
		}

		/// <summary>
		/// Builds "PORT h1,h2,h3,h4,p1,p2" for IPv4 and "EPRT |2|address|port|" for IPv6.
		/// </summary>
		public static string GetPortCommand(IPEndPoint endPoint)
		{
			if (endPoint.AddressFamily == AddressFamily.InterNetworkV6)
				return string.Format(CultureInfo.InvariantCulture, "EPRT |2|{0}|{1}|", endPoint.Address, endPoint.Port);
			byte[] a = endPoint.Address.GetAddressBytes();
			return string.Format(CultureInfo.InvariantCulture, "PORT {0},{1},{2},{3},{4},{5}", a[0], a[1], a[2], a[3], endPoint.Port >> 8, endPoint.Port & 0xFF);
		}

		/// <summary>
		/// Reads the data endpoint of a PASV reply "(h1,h2,h3,h4,p1,p2)" or an EPSV reply
		/// "(|||port|)"; EPSV gives only a port, which goes with the control connection's address.
		/// </summary>
		public static IPEndPoint ParsePassiveEndPoint(IPEndPoint controlEndPoint, string command, string raw)
		{
			int open = raw.IndexOf('(');
			int close = open < 0 ? -1 : raw.IndexOf(')', open);
			if (command == "EPSV")
			{
				if (open >= 0 && close > open)
				{
					string inner = raw.Substring(open + 1, close - open - 1);
					if (inner.Length > 4)
					{
						string[] parts = inner.Split(inner[0]);
						int port;
						if (parts.Length >= 4 && int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port <= 65535 && controlEndPoint != null)
							return new IPEndPoint(controlEndPoint.Address, port);
					}
				}
			}
			else
			{
				// Some servers leave out the brackets, so the six numbers are searched after the code.
				string inner = (open >= 0 && close > open) ? raw.Substring(open + 1, close - open - 1) : raw.Substring(Math.Min(4, raw.Length));
				int start = 0;
				while (start < inner.Length && !char.IsDigit(inner[start]))
					start++;
				string[] parts = inner.Substring(start).Trim(' ', '.').Split(',');
				if (parts.Length == 6)
				{
					byte[] bytes = new byte[6];
					bool valid = true;
					for (int i = 0; i < 6 && valid; i++)
						valid = byte.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i]);
					if (valid)
						return new IPEndPoint(new IPAddress(new[] { bytes[0], bytes[1], bytes[2], bytes[3] }), bytes[4] * 256 + bytes[5]);
				}
			}
			throw new FtpException(string.Format("Unable to parse server response to {0} command.", command), FtpExceptionStatus.InvalidResponse);
		}

		/// <summary>
		/// Reads the unique name a STOU reply announces ("FILE: name").
		/// </summary>
		public static string ParseUniqueFileName(string infoText)
		{
			if (infoText == null)
				return null;
			int index = infoText.IndexOf("FILE:", StringComparison.OrdinalIgnoreCase);
			if (index < 0)
				return null;
			return infoText.Substring(index + 5).Trim();
		}

		/// <summary>
		/// Returns the body of a FEAT reply: its header line, then one feature per line without the
		/// leading space, joined with LF. A one-line reply gives its text alone.
		/// </summary>
		public static string GetFeatureText(FtpResponse response)
		{
			string[] lines = response.RawResponse.Split(new[] { "\r\n" }, StringSplitOptions.None);
			if (lines.Length < 2)
				return response.InfoText;
			StringBuilder text = new StringBuilder(response.InfoText);
			for (int i = 1; i < lines.Length - 1; i++)
				text.Append('\n').Append(lines[i].Trim());
			return text.ToString();
		}

		private static string ReplyValue(string raw)
		{
			if (raw == null || raw.Length < 4)
				return "";
			int end = raw.IndexOf("\r\n", StringComparison.Ordinal);
			return (end < 0 ? raw.Substring(4) : raw.Substring(4, end - 4)).Trim();
		}
	}

	/// <summary>
	/// Host name checks.
	/// </summary>
	internal static class Verifier
	{
		public static bool IsHostName(string name)
		{
			return Uri.CheckHostName(name) != UriHostNameType.Unknown;
		}
	}
}
