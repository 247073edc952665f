using System;

namespace Quatezo.IO
{
    /// <summary>
    /// Encapsulates a condition based on the file size. 
    /// This Condition can only be combined with the FileType 'File'.
    /// </summary>
    public class SizeSearchCondition : SearchCondition
    {
        /// <summary>
        /// Holds the value of the property MaxSize.
        /// </summary>
        readonly long maxSize;

        /// <summary>
        /// Holds the value of the property MinSize.
        /// </summary>
        readonly long minSize;

        /// <summary>
        /// Initializes a new instance of the SizeSearchCondition class, using the specified
        /// minimum and maximum size.
        /// </summary>
        /// <param name="minSize">The minsize to match.</param>
        /// <param name="maxSize">The maxsize to match.</param>
        public SizeSearchCondition(long minSize, long maxSize) : base(SearchConditionFileTypes.File)
        {
            // minSize is not required to be at most maxSize; when it is larger, no file matches.
            // The base type is File.
            this.minSize = minSize;
            this.maxSize = maxSize;
        }

        /// <summary>
        /// Decides whether the file matches the condition.
        /// </summary>
        /// <param name="file">File to check.</param>
        /// <returns><b>true</b> if the specified file matches the condition; otherwise, <b>false.</b></returns>
        public override bool Matches(IFileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            // Both bounds are inclusive. Example: 0 to 1023 matches a 1023-byte file but not a
            // 1024-byte one.
            return file.Length >= MinSize && file.Length <= MaxSize;
        }

        /// <summary>
        /// Gets the maxsize.
        /// </summary>
        public long MaxSize
        {
            get { return maxSize; }
        }

        /// <summary>
        /// Gets the minsize.
        /// </summary>
        public long MinSize
        {
            get { return minSize; }
        }
    }
}
