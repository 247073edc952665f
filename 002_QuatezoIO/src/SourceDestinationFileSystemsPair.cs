namespace Quatezo.IO
{
	/// <summary>
	/// Contains a pair of <see cref="IFileSystem"/> objects - a source and 
	/// a destination file system.
	/// </summary>
	public class SourceDestinationFileSystemsPair
	{
		/// <summary>
		/// The FileSystem that serves as source for the 
		/// ongoing <see cref="FileSystem"/> method.
		/// </summary>
		public IFileSystem Source;

		/// <summary>
		/// The FileSystem that serves as destination for the 
		/// ongoing <see cref="FileSystem"/> method.
		/// </summary>
		public IFileSystem Destination;

		/// <summary>
		/// Only this assembly can create instances. Neither side is checked for null, and both
		/// fields remain public and writable afterwards.
		/// </summary>
		internal SourceDestinationFileSystemsPair(IFileSystem source, 
			IFileSystem destination)
		{
			Source = source;
			Destination = destination;			
		}
	}
}
