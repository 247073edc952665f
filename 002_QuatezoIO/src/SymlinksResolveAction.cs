namespace Quatezo.IO
{
	/// <summary>
	/// What a transfer does with a symbolic link.
	/// </summary>
	public enum SymlinksResolveAction
	{
		Skip,
		FollowLink,
		ResolveLocalCopy
	}
}
