using System;
using System.IO;
using System.Text;

namespace Quatezo.IO
{
	/// <summary>
	/// Encapsulates a condition based on the file name.
	/// </summary>
	/// <remarks>
	/// <p>
	/// "?" will match with a single character. 
	/// "*" will match with any number of characters.
	/// Use the pipe , semicolon ';' or comma ',' character to separate multiple search strings.
	/// If FileMasks start with ":", then this is a Regular Expression 
	/// (for more information 
	/// <seealso href="http://msdn.microsoft.com/library/en-us/cpguide/html/cpconwritingregularexpressions.asp"/>).
	/// </p>
	/// <p>
	/// The behavior of the build-in conditions is not NTFS behavior, because of
	/// legacy issues, for more information please see
	/// <seealso href="http://support.microsoft.com/kb/q153978/"/>.
	/// </p>
	/// </remarks>
	public class NameSearchCondition : SearchCondition
	{
		/// <summary>
		/// Holds the value of the property IgnoreCase.
		/// </summary>
		bool _ignoreCase;

		/// <summary>
		/// Holds the value of the property FileMasks.
		/// </summary>
		string[] _fileMasks;

		/// <summary>
		/// Matching defaults to case-insensitive, and any file type is accepted.
		/// </summary>
		public NameSearchCondition(string fileMasks) : this (fileMasks, true)
		{}

		/// <summary>
		/// Example: masks "*.txt" and "*.log" give "FileMasks: *.txt|*.log, FileType: Any". Null
		/// masks give an empty mask list.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			if (_fileMasks != null)
			{
				foreach (var s in _fileMasks)
				{
					sb.Append(s + "|");
				}
			}
			if (sb.Length > 0)
			{
				sb.Length--;
			}
			return string.Format("FileMasks: {0}, FileType: {1}", sb, FileTypes);
		}

		/// <summary>
		/// The chained constructor runs first, so the ignoreCase argument overrides the case
		/// setting chosen from a ':' prefix.
		/// </summary>
		public NameSearchCondition(string fileMasks, bool ignoreCase) : this(fileMasks, SearchConditionFileTypes.Any)
		{
			_ignoreCase = ignoreCase;			
		}

		/// <summary>
		/// Creates a new instance of the NameSearchCondition class,
		/// using the specified file mask and file type.
		/// </summary>
		/// <param name="fileMasks">
		/// A semicolon-delimited list of file masks (with "?" and "*", 
		/// string comparisons are case insensitive).
		/// If null, all matches</param>
		/// <param name="fileTypes">The type of the file system object 
		/// used for condition evaluation.</param>
		public NameSearchCondition(string fileMasks, SearchConditionFileTypes fileTypes) : base (fileTypes)
		{
			// Null leaves _fileMasks null, which Matches treats as matching every name.
			if (fileMasks == null)
			{
				return;
			}
			// Only trailing whitespace is removed. Spaces at the start, or next to separators,
			// stay part of the masks.
			fileMasks = fileMasks.TrimEnd();
			if (fileMasks.Length == 0)
			{
				throw new ArgumentException("The fileMasks is an empty string, or contains only whitespace.",
					"fileMasks");
			}
			// Only the platform's DirectorySeparatorChar is checked here.
			if (fileMasks.IndexOf(Path.DirectorySeparatorChar) != -1)
			{
				throw new ArgumentException("The fileMasks contains a path.", "fileMasks");
			}
			// The ':' prefix is removed, and matching becomes case-sensitive.
			if (fileMasks.StartsWith(":"))
			{
				_ignoreCase = false;
				fileMasks = fileMasks.Remove(0, 1);
			}
			else
			{
				_ignoreCase = true;
			}
			// Example: "*.txt;*.log,*.bak" gives three masks. Adjacent separators produce empty
			// masks.
			_fileMasks = fileMasks.Split(';', '|', ',');
		}

		/// <summary>
		/// Decides whether the file matches the condition.
		/// </summary>
		/// <param name="file">File to check.</param>
		/// <returns><b>true</b> if the specified file matches the condition; otherwise, <b>false.</b></returns>
        public override bool Matches(IFileInfo file)
		{	
			if(file == null)
			{
				throw new ArgumentNullException("file");
			}
			if ( _fileMasks == null)
			{
				return true;
			}

			foreach (var mask in _fileMasks)
			{
				if (FileSystem.IsWildcardMatch(mask, file.Name, _ignoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the comparison
		/// is done case sensitive or not.
		/// </summary>
		/// <value>
		/// <b>false</b> if this instance will do case sensitive comparison;
		/// otherwise, <b>true</b>.
		/// </value>
		public bool IgnoreCase
		{
			get { return _ignoreCase; }
			set { _ignoreCase = value; }
		}

		/// <summary>
		/// Gets or sets the file masks. If null then no filtering is present.
		/// </summary>
		/// <value>The file masks.</value>
		public string[] FileMasks
		{
			get { return _fileMasks; }
			set { _fileMasks = value; }
		}

		/// <summary>
		/// Requires FileMasks to be non-null. Only a single "*" or "*.*" mask counts; for example,
		/// "*;*" does not.
		/// </summary>
		internal bool CheckIfHasOnlyStarCharacter()
		{
			return _fileMasks.Length == 1 && (_fileMasks[0] == "*" || _fileMasks[0] == "*.*");
		}
	}
}
