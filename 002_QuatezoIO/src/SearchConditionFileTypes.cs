using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Kinds of entries a search condition applies to.
	/// </summary>
	[Flags]
	public enum SearchConditionFileTypes
	{
		None = 0,
		File = 0x1,
		Directory = 0x2,
		Symlink = 0x4,
		Any = File | Directory | Symlink
	}
}
