using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Capabilities of a file system.
	/// </summary>
	[Flags]
	public enum FileSystemFeatures
	{
		None = 0,
		ResolveSymlink = 1
	}
}
