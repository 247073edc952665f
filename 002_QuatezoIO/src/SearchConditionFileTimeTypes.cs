using System;

namespace Quatezo.IO
{
	/// <summary>
	/// File times a TimeSearchCondition checks.
	/// </summary>
	[Flags]
	public enum SearchConditionFileTimeTypes
	{
		Creation = 0x1,
		LastAccess = 0x2,
		LastWrite = 0x4
	}
}
