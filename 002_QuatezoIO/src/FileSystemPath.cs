using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Quatezo.IO
{
	/// <summary>
	/// Provides utility methods for absolute(full) path manipulation.
	/// </summary>
	public static class FileSystemPath
	{
		/// <summary>
		/// Used for remote paths in order to combine them without lossing information.
		/// </summary>
		/// <remarks>
		/// A search condition is a mask that contains "*" (matches zero or more characters)
		/// and/or "?" (matches exactly one character).
		/// </remarks>
		internal static readonly char[] SearchConditionChars = new[] { '*', '?' };

		/// <summary>
		/// Can be used for remote Paths.
		/// </summary>
		internal static readonly char[] DirectorySeparators = { '/', '\\' };

		/// <summary>
		/// All characters that are not allowed in local paths.
		/// </summary>
		internal static char[] IllegalLocalPathChars = Path.GetInvalidPathChars();

		/// <summary>
		/// All characters that are not allowed in remote paths.
		/// </summary>
		internal static readonly char[] IllegalRemotePathChars = new[]
		{
			(char) 0x00, // NULL (Truncates printf() format)
			(char) 0x08, // Backspace
			(char) 0x10, // Data Link Escape
			(char) 0x11, // Device Control 1 (DC1, usually XON)
			(char) 0x12, // Device Control 2 (DC2)
			(char) 0x14, // Device Control 4 (DC4)
			(char) 0x15, // Negative-Acknowledegde (NAK)
			(char) 0x16, // Synchronous Idle (SYN)
			(char) 0x17, // End of Transmission Block (ETB)
			(char) 0x18, // Cancel (CAN)
			(char) 0x19, // End of medium (EM)
		};

		/// <summary>
		/// Converts a search condition mask to a Regex.
		/// </summary>
		/// <param name="pattern">The search condition mask.</param>
		/// <param name="caseSensitive"><b>true</b> if the pattern is to be compared with a case sensitive comparer, 
		/// otherwise - <b>false.</b></param>
		/// <returns>The converted Regex.</returns>
		public static Regex MaskToRegex(string pattern, bool caseSensitive)
		{
			var options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
			// "*.*" is treated as "*", so names without a dot also match. Example: "README"
			// matches "*.*".
			if (pattern == "*.*")
			{
				pattern = "*";
			}
		
			// Escape special regex characters.
			pattern = Regex.Escape(pattern);

			// Convert pattern to .net regexp.
			pattern = pattern.Replace(@"\*", ".*").Replace(@"\?", ".");

			// The pattern is anchored at both ends, so the whole name must match. Example: "*.txt"
			// becomes ^.*\.txt$, which matches "a.txt" but not "a.txt.bak".
			return new Regex('^' + pattern + '$', options);
		}

		/// <summary>
		/// Checks whether a path is rooted. 
		/// (used for remote Paths that can use / or \ as separator: see IsPathRooted)
		/// </summary>
		/// <param name="remotePath">The file or directory path to test.</param>
		/// <returns>
		/// True if the path is rooted; otherwise false. 
		/// </returns>
		public static bool IsPathRooted(string remotePath)
		{
			// Null and empty paths are not rooted. Only a leading '/' or '\' counts, so "C:\dir"
			// is not rooted here.
			if (string.IsNullOrEmpty(remotePath))
			{
				return false;
			}
			char firstChar = remotePath[0];
			return firstChar == '/' || firstChar == '\\';
		}

		/// <summary>
		/// Used for remote Paths: Return a normalized path, that is correct 
		/// for working with SFTP/FTPS/FTP servers.
		/// </summary>
		/// <param name="remotePath">A path to normalize.</param>
		/// <returns>
		/// The normalized path.
		/// </returns>
		public static string NormalizePath(string remotePath)
		{
			return NormalizePath(remotePath, '/');
		}

		/// <summary>
		/// Used for remote Paths: Return a normalized path, that is correct 
		/// for working with SFTP/FTPS/FTP servers.
		/// </summary>
		/// <param name="remotePath">A path to normalize.</param>
		/// <param name="separator">The separator used when combining paths.</param>
		/// <returns>
		/// The normalized path.
		/// </returns>
		public static string NormalizePath(string remotePath, char separator)
		{
			if (remotePath == null)
			{
				throw new ArgumentNullException("remotePath");
			}
			// An empty path is returned unchanged; it is not an error.
			if (remotePath.Length == 0)
			{
				return remotePath;
			}

			// The other separator is converted to the requested one. Example: "\\dir\sub//f" with
			// '/' gives "/dir/sub/f".
			var oldSeparator = separator == '/' ? '\\' : '/';

			var newPath = remotePath.Replace(oldSeparator, separator);

			return newPath.Replace(separator + "" + separator, separator.ToString());
		}

        /// <summary>
        /// Combines two paths using the specified separator.
		/// </summary>
		/// <param name="path1">The first path.</param>
		/// <param name="path2">The second path.</param>
        /// <param name="separator">The separator.</param>
        /// <returns>
        /// The resulting path combination.
        /// </returns>
        public static string Combine(string path1, string path2, char separator)
        {
            if (path1 == null)
            {
                throw new ArgumentNullException("path1");
            }
            if (path2 == null)
            {
                throw new ArgumentNullException("path2");
            }
			// A whitespace-only path counts as empty, and the other path is returned untrimmed.
			if (path1.Trim().Length == 0)
			{
				return path2;
			}
			if (path2.Trim().Length == 0)
			{
				return path1;
			}
			char firstChar = path2[0];
			// An absolute path2 replaces path1.
			if (firstChar == '/' || firstChar == '\\')
			{
				return path2;
			}
			var nextIndex = path1.Length;
			var lastChar = path1[nextIndex - 1];

			// If last character is slash append filename
			if (lastChar == '/' || lastChar == '\\')
			{
				return path1 + path2;
			}
			// A trailing "." means the current directory. Examples: "dir/." + "f" gives "dir/f",
			// "." + "f" gives "f", and "dir." + "f" gives "dir./f".
			if (lastChar == '.')
			{
				if (nextIndex > 1)
				{
					char theChar = path1[nextIndex - 2];
					if (theChar == '/' || theChar == '\\')
					{
						return path1.Substring(0, nextIndex - 1) + path2;
					}
					return path1 + separator + path2;
				}
				return path2;
			}
			else
			{
                // Example: "dir" + "f" with '/' gives "dir/f".
                return path1 + separator + path2;
			}
        }

        /// <summary>
        /// Combines two paths using '/' as the separator.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            return Combine(path1, path2, '/');
        }

		/// <summary>
		/// Appends a separator <b>char</b> to the parameter path if needed.
		/// If path already contains a separator as the last character, nothing is appended.
		/// </summary>
		/// <param name="path">The path to check.</param>
        /// <param name="separator">The separator.</param>
		/// <returns>The path with a separator appended if necessary.</returns>
		public static string CombineSeparator(string path, char separator)
		{
			// The path must be non-null and non-empty. Either separator counts as already present:
			// "a\" with '/' stays "a\".
			var lastChar = path[path.Length - 1];
			if (lastChar == '/' || lastChar == '\\')
			{
				return path;
			}
            return path + separator;
		}

		/// <summary>
		/// Places quotes around the specified remotePath, if
		/// it is not quoted and it contains space characters..
		/// </summary>
		/// <param name="remotePath">Path to quote.</param>
		/// <returns>The remotePath with quotes if it contains space characters.</returns>
		public static string EncloseWithQuotes(string remotePath)
		{
			// Only the first character is checked for an existing quote. Example: "my file"
			// becomes "\"my file\"". An empty path is returned as it is, and a null path throws.
			if (remotePath.Contains(" ") && remotePath[0] != '"')
			{
				remotePath = '"' + remotePath + '"';
			}
			return remotePath;
		}

        /// <summary>
        /// Validates a local path string.
        /// </summary>
        /// <param name="path">The local path to validate.</param>
        /// <param name="paramName">The parameter name.</param>
        public static void ValidateLocalPath(string path, string paramName)
        {
            if (path == null)
            {
                throw new ArgumentNullException(paramName, "Path cannot be null.");
            }
            // Illegal characters are checked before emptiness, so a path that is both gets the
            // illegal-characters error.
            if (path.IndexOfAny(IllegalLocalPathChars) >= 0)
            {
                throw new ArgumentException("Illegal characters in path.", paramName);
            }
            // A whitespace-only path is rejected as empty.
            if (path.Trim().Length == 0)
            {
                throw new ArgumentException("Path cannot be empty.", paramName);
            }
        }

        /// <summary>
        /// Validates a local path string that can be empty.
        /// </summary>
        /// <param name="path">The local path to validate.</param>
        /// <param name="paramName">The parameter name.</param>
        public static void ValidateLocalPathCanBeEmpty(string path, string paramName)
        {
            if (path == null)
            {
                throw new ArgumentNullException(paramName, "Path cannot be null.");
            }
            if (path.IndexOfAny(IllegalLocalPathChars) >= 0)
            {
                throw new ArgumentException("Illegal characters in path.", paramName);
            }
        }

        /// <summary>
        /// Validates a remote path string.
        /// </summary>
        /// <param name="path">The remote path to validate.</param>
        /// <param name="paramName">The parameter name.</param>
        public static void ValidateRemotePath(string path, string paramName)
        {
            if (path == null)
            {
                throw new ArgumentNullException(paramName, "Path cannot be null.");
            }
            // Only the control characters in IllegalRemotePathChars are rejected here.
            if (path.IndexOfAny(IllegalRemotePathChars) >= 0)
            {
                throw new ArgumentException("Illegal characters in path.", paramName);
            }
            if (path.Trim().Length == 0)
            {
                throw new ArgumentException("Path cannot be empty.", paramName);
            }
        }

        /// <summary>
        /// Validates a remote path string that can be empty.
        /// </summary>
        /// <param name="path">The remote path to validate.</param>
        /// <param name="paramName">The parameter name.</param>
        public static void ValidateRemotePathCanBeEmpty(string path, string paramName)
        {
            if (path == null)
            {
                throw new ArgumentNullException(paramName, "Path cannot be null.");
            }
            if (path.IndexOfAny(IllegalRemotePathChars) >= 0)
            {
                throw new ArgumentException("Illegal characters in path.", paramName);
            }
        }

        /// <summary>
        /// Gets the directory information for the specified path. 
        /// Can be used for remote paths.
        /// </summary>
        /// <param name="path">The path of a file or directory.</param>
        /// <returns>Directory information for path, or an empty string if path 
        /// does not use a separator.</returns>
        public static string GetRemoteDirectoryName(string path)
        {
            ValidateRemotePathCanBeEmpty(path, "path");

            int length = path.LastIndexOfAny(DirectorySeparators);
            // A separator at index 0 returns the root. Examples: "/f" gives "/", "dir/f" gives
            // "dir", "f" gives "", and "/a/b/" gives "/a/b".
            if (length == 0)
            {
                return path.Substring(0, 1);
            }
            if (length == -1)
			{
				return string.Empty;
			}
			return path.Substring(0, length);
        }

        /// <summary>
        /// Gets the file information for the specified path. Can be used for 
        /// remote paths.
        /// </summary>
        /// <param name="path">The path of a file or directory.</param>
        /// <returns>The file information for path, or path if
        /// path does not use a separator.</returns>
        public static string GetRemoteFileName(string path)
        {
            ValidateRemotePathCanBeEmpty(path, "path");

            // Examples: "dir/f" gives "f", and "dir/" gives "".
            int length = path.LastIndexOfAny(DirectorySeparators);
            if (length == -1)
            {
                return path;
            }
            return path.Substring(length + 1);
        }

        /// <summary>
        /// Splits a given path into a directory and a file part.
        /// can be used for remote paths.
        /// </summary>
        /// <param name="path">The path to analyse.</param>
        /// <param name="directoryName">Will receive the full directory name.</param>
        /// <param name="fileName">Will receive the file name.</param>
        /// <returns><b>true</b> if the path contained a directory and a file part; 
        /// otherwise <b>false</b> (if the path only contained a file name, for example).</returns>
        public static bool SplitPath(string path, out string directoryName, out string fileName)
        {
            ValidateRemotePathCanBeEmpty(path, "path");

            var length = path.LastIndexOfAny(DirectorySeparators);
            // Example: "/f" gives "/" and "f".
            if (length == 0)
            {
                directoryName = path.Substring(0, 1);
                fileName = path.Substring(length + 1);
                return true;
            }
            if (length != -1)
            {
                directoryName = path.Substring(0, length);
				// A drive root keeps its separator. "C:\f" gives "C:\" and "f", because "C:" alone
				// would mean the current directory on that drive.
				if (directoryName.Length == 2 && directoryName[1] == ':')
				{
					directoryName += path[length];
				}
				fileName = path.Substring(length + 1);
                return true;
            }
            // Example: "f" gives "" and "f", and the method returns false.
            directoryName = string.Empty;
            fileName = path;
            return false;
        }
	}
}
