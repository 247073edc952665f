/*
 * Defines file-search filters that test an IFileInfo and combine them into larger filters. Each
 * condition carries a flag set of file kinds it applies to, and that scope is checked before its
 * own Matches runs. ConvertToConditionArray turns loose arguments (strings, attribute flags,
 * nested arrays, conditions) into a flat condition array. The static MatchesAll/MatchesOne helpers
 * then fold those results with AND or OR logic, and the factory methods and operators build
 * composite, time, size and name conditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Quatezo.IO
{
    public abstract class SearchCondition
    {
        /// <summary>
        /// Bit flags naming the file kinds this condition applies to; every scope test ANDs against
        /// them.
        /// </summary>
        SearchConditionFileTypes _fileTypes;

        public abstract bool Matches(IFileInfo file);

        protected SearchCondition(SearchConditionFileTypes fileTypes)
        {
            _fileTypes = fileTypes;
        }

        public override string ToString()
        {
            return "SearchCondition, FileType: " + _fileTypes;
        }

        /// <summary>
        /// Flattens mixed arguments recursively, so new object[] { "*.txt", new object[] {
        /// FileAttributes.Hidden } } becomes a name condition and an attribute condition; a null
        /// element or any other type throws ArgumentException.
        /// </summary>
        internal static SearchCondition[] ConvertToConditionArray(params object[] conditions)
        {
            if (conditions == null || conditions.Length == 0) return new SearchCondition[0];

            // A SearchCondition[] passed straight through is returned as the same instance, not a
            // copy.
            if (conditions.GetType() == typeof(SearchCondition[])) return (SearchCondition[])conditions;

            List<SearchCondition> lConditions = new List<SearchCondition>();

            foreach (object conditionItem in conditions)
            {
                Array array = conditionItem as Array;
                if (array != null)
                {
                    SearchCondition[] sconditions = array as SearchCondition[];
                    if (sconditions != null)
                    {
                        lConditions.AddRange(sconditions);
                    }
                    else
                    {
                        foreach (object item in array)
                        {
                            // Each element goes back through the params overload wrapped as a
                            // one-item array, so arrays nested to any depth flatten.
                            lConditions.AddRange(ConvertToConditionArray(item));
                        }
                    }
                    continue;
                }

                string str = conditionItem as string;
                if (str != null)
                {
                    // Only trailing whitespace is removed, and a string that becomes empty adds no
                    // condition.
                    string trimmed = str.TrimEnd();
                    if (trimmed.Length != 0)
                    {
                        lConditions.Add(new NameSearchCondition(trimmed));
                    }
                    continue;
                }

                // A boxed FileAttributes value is matched here, so a bare flag argument becomes an
                // attribute condition.
                if (conditionItem is FileAttributes)
                {
                    lConditions.Add(new AttributeSearchCondition((FileAttributes)conditionItem));
                    continue;
                }

                SearchCondition sc = conditionItem as SearchCondition;
                if (sc != null)
                {
                    lConditions.Add(sc);
                    continue;
                }

                throw new ArgumentException("Unrecognized search condition type in the conditions parameter array.", "conditions");
            }

            return lConditions.ToArray();
        }

        /// <summary>
        /// Three-state result: OutOfScope when the requested kinds share no flag with this
        /// condition's kinds, so callers can tell "not applicable" from "failed".
        /// </summary>
        public virtual SearchConditionResult Matches(IFileInfo file, SearchConditionFileTypes fileTypes)
        {
            if ((_fileTypes & fileTypes) == 0) return SearchConditionResult.OutOfScope;
            return Matches(file) ? SearchConditionResult.Yes : SearchConditionResult.No;
        }

        /// <summary>
        /// Checks the file's kind in the order file, directory, symlink and tests only the first
        /// one that is true; a file that is none of these is out of scope.
        /// </summary>
        protected virtual bool MatchesFileType(IFileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");

            if (file.IsFile) return ((_fileTypes & SearchConditionFileTypes.File) == SearchConditionFileTypes.File);
            if (file.IsDirectory) return ((_fileTypes & SearchConditionFileTypes.Directory) == SearchConditionFileTypes.Directory);
            if (file.IsSymlink) return ((_fileTypes & SearchConditionFileTypes.Symlink) == SearchConditionFileTypes.Symlink);
            return false;
        }

        /// <summary>
        /// Conditions whose kinds don't cover the file are skipped, so an empty array or one with
        /// no applicable condition returns true.
        /// </summary>
        public static bool MatchesAllConditions(IFileInfo file, SearchCondition[] conditions)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (conditions == null) throw new ArgumentNullException("conditions");

            foreach (SearchCondition c in conditions)
            {
                if (c.MatchesFileType(file) && !c.Matches(file)) return false;
            }

            return true;
        }

        /// <summary>
        /// Any No ends the loop at once; Yes needs at least one applicable Yes; an empty array or
        /// all-OutOfScope gives OutOfScope.
        /// </summary>
        public static SearchConditionResult MatchesAllConditions(IFileInfo file, SearchCondition[] conditions, SearchConditionFileTypes fileTypes)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (conditions == null) throw new ArgumentNullException("conditions");

            SearchConditionResult ret = SearchConditionResult.OutOfScope;

            foreach (SearchCondition c in conditions)
            {
                switch (c.Matches(file, fileTypes))
                {
                    case SearchConditionResult.Yes:
                        ret = SearchConditionResult.Yes;
                        break;

                    case SearchConditionResult.No:
                        return SearchConditionResult.No;
                }
            }

            return ret;
        }

        public static bool MatchesOneCondition(IFileInfo file, SearchCondition[] conditions)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (conditions == null) throw new ArgumentNullException("conditions");

            // Tracks whether any condition applied, so that with no applicable condition the file
            // passes rather than fails.
            bool foundMatchFileType = false;

            foreach (SearchCondition c in conditions)
            {
                if (c.MatchesFileType(file))
                {
                    foundMatchFileType = true;
                    if (c.Matches(file)) return true;
                }
            }

            // With no applicable conditions this returns true; if some applied and none matched,
            // it returns false.
            return !foundMatchFileType;
        }

        /// <summary>
        /// Mirror of the AND fold: any Yes returns at once, otherwise No if anything applied, else
        /// OutOfScope.
        /// </summary>
        public static SearchConditionResult MatchesOneCondition(IFileInfo file, SearchCondition[] conditions, SearchConditionFileTypes fileTypes)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (conditions == null) throw new ArgumentNullException("conditions");

            SearchConditionResult ret = SearchConditionResult.OutOfScope;

            foreach (SearchCondition c in conditions)
            {
                switch (c.Matches(file, fileTypes))
                {
                    case SearchConditionResult.No:
                        ret = SearchConditionResult.No;
                        break;

                    case SearchConditionResult.Yes:
                        return SearchConditionResult.Yes;
                }
            }

            return ret;
        }

        public virtual SearchConditionFileTypes FileTypes
        {
            get { return _fileTypes; }
            set { _fileTypes = value; }
        }

        #region Logical Operators

        public static SearchCondition And(params SearchCondition[] searchConditions)
        {
            return new AndSearchCondition(searchConditions);
        }

        public static SearchCondition Or(params SearchCondition[] searchConditions)
        {
            return new OrSearchCondition(searchConditions);
        }

        #endregion

        #region Equivalent to Logical Operators

        /// <summary>
        /// Both + and &amp; build an AND; a null operand fails inside the constructor's conversion
        /// with ArgumentException.
        /// </summary>
        public static SearchCondition operator +(SearchCondition lhs, SearchCondition rhs)
        {
            return new AndSearchCondition(lhs, rhs);
        }

        public static SearchCondition operator &(SearchCondition lhs, SearchCondition rhs)
        {
            return new AndSearchCondition(lhs, rhs);
        }

        public static SearchCondition operator |(SearchCondition lhs, SearchCondition rhs)
        {
            return new OrSearchCondition(lhs, rhs);
        }

        public static SearchCondition operator !(SearchCondition condition)
        {
            return new NotSearchCondition(condition);
        }

        #endregion

        #region Namespace Methods

        #region Extra Metadata Related Methods

        public static SearchCondition ModifiedBefore(DateTime before)
        {
            // The end bound is moved one millisecond earlier; DateTime.MinValue as input throws
            // ArgumentOutOfRangeException from AddMilliseconds.
            return new TimeSearchCondition(DateTime.MinValue, before.AddMilliseconds(-1));
        }

        public static SearchCondition ModifiedAfter(DateTime after)
        {
            // The start bound is moved one millisecond later; DateTime.MaxValue as input throws
            // from AddMilliseconds.
            return new TimeSearchCondition(after.AddMilliseconds(1), DateTime.MaxValue);
        }

        public static SearchCondition ModifiedBetween(DateTime from, DateTime to)
        {
            return new TimeSearchCondition(from, to);
        }

        #endregion

        #region Length Related Methods

        public static SearchCondition SizeEqualTo(Int64 size)
        {
            // The same value is passed as both bounds.
            return new SizeSearchCondition(size, size);
        }

        public static SearchCondition SizeGreaterThan(Int64 size)
        {
            // SizeGreaterThan(100) passes 101 and Int64.MaxValue as the bounds.
            return new SizeSearchCondition(size + 1, Int64.MaxValue);
        }

        public static SearchCondition SizeLessThan(Int64 size)
        {
            // SizeLessThan(100) passes 0 and 99 as the bounds.
            return new SizeSearchCondition(0, size - 1);
        }

        public static SearchCondition SizeBetween(Int64 from, Int64 to)
        {
            return new SizeSearchCondition(from, to);
        }

        #endregion

        #region Name Related Methods

        public static SearchCondition Masks(string fileMasks)
        {
            return new NameSearchCondition(fileMasks);
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Passes when no applicable child says No, so a file outside every child's scope passes.
    /// </summary>
    public class AndSearchCondition : SearchCondition
    {
        readonly SearchCondition[] conditions;

        /// <summary>
        /// Takes the same loose argument forms as ConvertToConditionArray; fewer than two
        /// conditions after flattening throws, so And() with one argument fails.
        /// </summary>
        public AndSearchCondition(params object[] conditions)
            : base(SearchConditionFileTypes.Any)
        {
            this.conditions = ConvertToConditionArray(conditions);
            if (this.conditions.Length < 2) throw new ArgumentOutOfRangeException("conditions", this.conditions.Length, "An AndSearchCondition requires at least two conditions.");
        }

        public override bool Matches(IFileInfo item)
        {
            // Children are asked with the union of their own kinds, so each child is out of scope
            // only when its own kinds are None.
            return MatchesAllConditions(item, conditions, FileTypes) != SearchConditionResult.No;
        }

        public IEnumerable Conditions
        {
            get { return conditions; }
        }

        /// <summary>
        /// Reading gives the OR of all children's kinds; setting overwrites every child's kinds,
        /// and no value is stored on the AND itself.
        /// </summary>
        public override SearchConditionFileTypes FileTypes
        {
            get
            {
                SearchConditionFileTypes ret = SearchConditionFileTypes.None;
                foreach (SearchCondition condition in conditions)
                {
                    ret |= condition.FileTypes;
                }
                return ret;
            }
            set
            {
                foreach (SearchCondition condition in conditions)
                {
                    condition.FileTypes = value;
                }
            }
        }
    }

    public class AttributeSearchCondition : SearchCondition
    {
        readonly FileAttributes attributes;

        public AttributeSearchCondition(FileAttributes attributes)
            : this(attributes, SearchConditionFileTypes.Any)
        {
        }

        public AttributeSearchCondition(FileAttributes attributes, SearchConditionFileTypes fileType)
            : base(fileType)
        {
            this.attributes = attributes;
        }

        /// <summary>
        /// Matches when the file has any of the given attribute bits, not all of them:
        /// Hidden|ReadOnly matches a file that is only Hidden, and an empty attribute set never
        /// matches.
        /// </summary>
        public override bool Matches(IFileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");
            return ((file.Attributes & Attributes) != 0);
        }

        public FileAttributes Attributes
        {
            get { return attributes; }
        }
    }
}
