using System;

namespace Quatezo.IO
{
    /// <summary>
    /// A NOT condition.
    /// </summary>
    public class NotSearchCondition : SearchCondition
    {
        readonly SearchCondition condition;
        /// <summary>
        /// FileTypes is forwarded to the wrapped condition, so the Any passed to the base is not
        /// what the property reports. The condition must be non-null, since Matches and FileTypes
        /// dereference it.
        /// </summary>
        public NotSearchCondition(SearchCondition condition) : base(SearchConditionFileTypes.Any)
        {
            this.condition = condition;
        }

        /// <summary>
        /// Decides whether the file/directory matches the condition.
        /// </summary>
        /// <param name="file">File or directory to check.</param>
        /// <returns><b>true</b> if the specified file/directory matches the condition; otherwise, <b>false.</b></returns>
        public override bool Matches(IFileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            // The wrapped result is inverted as it is. No file-type filtering is applied here.
            return !condition.Matches(file);
        }

        /// <summary>
        /// Returns the <see cref="Quatezo.IO.SearchCondition"/>.
        /// </summary>
        /// <value>The <see cref="Quatezo.IO.SearchCondition"/>.</value>
        public SearchCondition Condition
        {
            get { return condition; }
        }

        /// <summary>
        /// Gets or sets the <b>FileType</b> used for the condition.
        /// </summary>
        /// <remarks>
        /// Setting the property on the container condition also sets them for all
        /// containing conditions.
        /// </remarks>
        public override SearchConditionFileTypes FileTypes
        {
            get
            {
                return condition.FileTypes;
            }
            set
            {
                condition.FileTypes = value;
            }
        }
    }
}
