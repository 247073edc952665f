using System;

namespace NorraTix.Net.Mail
{
	/// <summary>Contains private helper methods.</summary>
	internal class RegUtil
	{
		/// <summary>Chars that are used for wildcards by Microsoft Windows in mask matching.</summary>
		internal static readonly char[] Wildcards = new char[] { '*', '?' };

		/// <summary>Chars that are treated as directory separators by Microsoft Windows.</summary>
		internal static readonly char[] WindowsDirectorySeparators = new char[] { '/', '\\' };


		/// <summary>Returns a <see cref="System.Text.RegularExpressions.Regex"/> object created from the specified pattern string.</summary>
		/// <param name="pattern">Wildcard pattern to transform.</param>
		/// <param name="caseSensitive">Whether patterns are case sensitive.</param>
		/// <returns>Constructed Regex object.</returns>
		internal static System.Text.RegularExpressions.Regex MaskToRegex(string pattern, bool caseSensitive)
		{
			System.Text.RegularExpressions.RegexOptions ro = caseSensitive ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase;
			// The pattern is escaped first so that only * and ? act as wildcards. Regex.Escape
			// turns them into \* and \?, which the next line rewrites.
			pattern = System.Text.RegularExpressions.Regex.Escape(pattern);
			pattern = pattern.Replace(@"\*", ".*").Replace(@"\?", ".");
			// The anchors require a whole-string match. For example, "*.txt" becomes "^.*\.txt$".
			return new System.Text.RegularExpressions.Regex("^" + pattern + "$", ro);
		}
	}
}
