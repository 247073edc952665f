using System.Collections;

namespace Quatezo.IO
{
	/// <summary>
	/// A composite OR condition.
	/// </summary>
	public class OrSearchCondition : SearchCondition
	{
		/// <summary>
		/// Holds the value of the property Conditions.
		/// </summary>
		readonly SearchCondition[] conditions;

		/// <summary>
		/// Creates a new instance of the OrSearchCondition class, using the specified
		/// collection of search conditions.
		/// </summary>
		/// <param name="conditions">
		/// A collection of search conditions to add to the main collection.  This
		/// parameter can be an array of SearchCondition objects, separate SearchCondition
		/// objects, a SearchConditionCollection, an object that implements IEnumerable, or
		/// it can be a <b>null</b> reference (Nothing in Visual Basic).
		/// </param>
		public OrSearchCondition(params object[] conditions)
		: base(SearchConditionFileTypes.Any)
		{
			// After MakeConditions there must be at least two conditions; one or none throws
			// ArgumentOutOfRangeException at construction.
			this.conditions = ConvertToConditionArray(conditions);		
			if (this.conditions.Length < 2)
			{
				throw new System.ArgumentOutOfRangeException(
					"conditions",
					this.conditions.Length,
					"An OrSearchCondition requires at least two conditions.");
			}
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
				throw new System.ArgumentNullException("file");
			}
			// On 'No' ,continue the search.
			// Found - 'Yes' or 'PossiblyYesInside'
			return (MatchesOneCondition(file, conditions, FileTypes)
				!= SearchConditionResult.No);
		}

		/// <summary>
		/// Returns the collection of search conditions in this SearchConditionCollection.
		/// </summary>
		/// <value>The collection of search conditions in this SearchConditionCollection.</value>
		public IEnumerable Conditions
		{
			get { return conditions; }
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
				// Reports the union of the children's flags. For example, one child with File and
				// one with Directory gives File | Directory.
				var all = SearchConditionFileTypes.None;
				foreach (var con in conditions)
				{
					all |= con.FileTypes;
				}
				return all;
			}
			set
			{
				// Overwrites each child's own file type. A SizeSearchCondition child, which is
				// created with File, is included.
				foreach (var con in conditions)
				{
					con.FileTypes = value;
				}
			}
		}
	}
}
