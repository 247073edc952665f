namespace Quatezo.IO
{
	/// <summary>
	/// Public contract of a file system (<see cref="FileSystem"/> implements it).
	/// </summary>
	public interface IFileSystem
	{
	}
}
