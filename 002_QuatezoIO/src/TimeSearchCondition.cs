using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Encapsulates a condition based on the file DateTime.
	/// </summary>
	public class TimeSearchCondition : SearchCondition
	{
		/// <summary>
		/// Holds the value of the property SearchConditionFileTimeTypes.
		/// </summary>
		readonly SearchConditionFileTimeTypes _searchConditionFileTimeTypes;

		/// <summary>
		/// Holds the value of the property To.
		/// </summary>
		readonly DateTime _to;

		/// <summary>
		/// Holds the value of the property From.
		/// </summary>
		readonly DateTime _from;
		
		/// <summary>
		/// Defaults to the last-write time and any file type.
		/// </summary>
		public TimeSearchCondition(DateTime from, DateTime to) :				
			this(from, to, SearchConditionFileTimeTypes.LastWrite,
			SearchConditionFileTypes.Any)
		{}

		public TimeSearchCondition(DateTime from, DateTime to, SearchConditionFileTimeTypes applicableDateTimes) : 
			this(from, to, applicableDateTimes, SearchConditionFileTypes.Any)
		{}

		public TimeSearchCondition(DateTime from, DateTime to, SearchConditionFileTypes fileTypes) :
			this(from, to, SearchConditionFileTimeTypes.LastWrite, fileTypes)
		{}

		/// <summary>
		/// Creates a new instance of the SearchCondition class,
        /// using the specified applicable date time and file type.
		/// </summary>
		/// <param name="from">The from value to match.</param>
		/// <param name="to">The to value to match.</param>
		/// <param name="applicableDateTimes">The set of applicable date times 
		/// to be used for this condition.</param>
		/// <param name="fileTypes">The type of the file system object used 
		/// for condition evaluation.</param>
		public TimeSearchCondition(DateTime from, DateTime to, 
			SearchConditionFileTimeTypes applicableDateTimes, SearchConditionFileTypes fileTypes): base(fileTypes)
		{
			// from is not required to be earlier than to; when it is later, no file matches for
			// any selected time.
			_from = from;
			_to = to;
			_searchConditionFileTimeTypes = applicableDateTimes;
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
			// Every selected time must lie within from..to, bounds included. If no time flag is
			// set, every file matches. DateTime.Compare compares ticks and ignores Kind, so mixing
			// UTC and local values shifts the window.
			if((SearchConditionFileTimeTypes & SearchConditionFileTimeTypes.Creation) 
				!= 0)
			{
				if(DateTime.Compare(file.CreationTime, _from) < 0 
					|| DateTime.Compare(file.CreationTime, _to) > 0)
				{
					return false;
				}
			}
			if((SearchConditionFileTimeTypes & SearchConditionFileTimeTypes.LastAccess) 
				!= 0)
			{
				if(DateTime.Compare(file.LastAccessTime, _from) < 0 
					|| DateTime.Compare(file.LastAccessTime, _to) > 0)
				{
					return false;
				}
			}
			if((SearchConditionFileTimeTypes & SearchConditionFileTimeTypes.LastWrite) 
				!= 0)
			{
				if(DateTime.Compare(file.LastWriteTime, _from) < 0 
					|| DateTime.Compare(file.LastWriteTime, _to) > 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Gets the applicable SearchConditionFileTimeType.
		/// </summary>
		/// <value>The applicable SearchConditionFileTimeType.</value>
		public SearchConditionFileTimeTypes SearchConditionFileTimeTypes
		{
			// Property is read-only, because assignment to it would
			// have no meaning in combination with the composite pattern.
			// A new condition has to be created instead, since the set
			// of applicable file dates has to be the same for all
			// conditions in a composite.
			get { return _searchConditionFileTimeTypes; }
		}

		/// <summary>
		/// Gets the end date/time to compare with.
		/// </summary>
		public DateTime To
		{
			get { return _to; }
		}

		/// <summary>
		/// Gest the start date/time to compare with.
		/// </summary>
		public DateTime From
		{
			get { return _from; }
		}
	}
}
