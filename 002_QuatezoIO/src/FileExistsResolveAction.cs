namespace Quatezo.IO
{
	/// <summary>
	/// What a transfer does when the destination file already exists.
	/// </summary>
	public enum FileExistsResolveAction
	{
		Confirm,
		OverwriteAll,
		SkipAll,
		OverwriteFilesWithDifferentSizes,
		OverwriteOlderFiles,
		ResumeFileTransfer,
		CustomCompare,
		Skip = SkipAll
	}
}
