using System;

namespace Quatezo.IO
{
	/// <summary>
	/// Answers a TransferConfirm handler can give.
	/// </summary>
	[Flags]
	public enum TransferConfirmNextActions
	{
		Cancel = 0x1,
		Skip = 0x2,
		Retry = 0x4,
		Overwrite = 0x8,
		Rename = 0x10,
		ResumeFileTransfer = 0x20,
		FollowLink = 0x40,
		CheckAndOverwriteOlderFiles = 0x80,
		CheckAndOverwriteFilesWithDifferentSizes = 0x100
	}
}
