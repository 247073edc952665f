using System;

namespace Quatezo.Net
{
	/// <summary>
	/// Listing dialect an <see cref="FtpFileInfo"/> was parsed from.
	/// </summary>
	public enum FtpFileOs
	{
		Unknown,
		Unix,
		Dos,
		EpLf,
		Mlsd,
		Vms,
		VmsError,
		Ibm4690,
		Zos
	}

	/// <summary>
	/// Kind of a listing entry.
	/// </summary>
	public enum FtpFileType
	{
		File,
		Directory,
		Symlink
	}

	/// <summary>
	/// Command used to get a listing.
	/// </summary>
	public enum FtpListingCommand
	{
		List,
		Mlsd,
		Nlst
	}

	/// <summary>
	/// Security of the control connection: plain FTP, implicit FTP/SSL or explicit AUTH TLS/SSL.
	/// </summary>
	public enum SecurityMode
	{
		None = 0,
		Implicit,
		Explicit
	}

	/// <summary>
	/// Data transfer mode (MODE S, Z or B).
	/// </summary>
	public enum FtpTransferMode
	{
		Stream = 0,
		ZlibCompressed,
		Block
	}

	/// <summary>
	/// Data representation type (TYPE A or I).
	/// </summary>
	public enum FtpTransferType
	{
		Ascii = 0,
		Binary = 1
	}

	/// <summary>
	/// Unix permission bits sent with SITE CHMOD.
	/// </summary>
	[Flags]
	public enum FtpFilePermissions
	{
		None = 0,
		OthersExecute = 0x1,
		OthersWrite = 0x2,
		OthersRead = 0x4,
		GroupExecute = 0x8,
		GroupWrite = 0x10,
		GroupRead = 0x20,
		OwnerExecute = 0x40,
		OwnerWrite = 0x80,
		OwnerRead = 0x100
	}

	/// <summary>
	/// Server flavour detected from the welcome message, the login replies and FEAT.
	/// </summary>
	public enum ServerType
	{
		Unknown,
		BlueCoat,
		Cerberus,
		ConnectEnterpriseUnix,
		EdiPubnet,
		FileZilla,
		Gene6,
		GlobalScape,
		IbmFtp,
		MsFtp,
		MsFtp5,
		MsFtp7,
		Nofeel,
		Servu,
		Tumbleweed,
		VShell,
		VsFtpd,
		WsFtp,
		Xfb,
		Zftp
	}

	/// <summary>
	/// Category of a trace message.
	/// </summary>
	public enum FtpTraceCategory
	{
		Info,
		Command,
		Response,
		Connecting
	}

	/// <summary>
	/// A yes/no value that may not be known yet.
	/// </summary>
	internal enum TriState
	{
		No = 0,
		Yes = 1,
		Unknown = 2
	}

	/// <summary>
	/// What a probe of MDTM or SIZE on "." showed about the command.
	/// </summary>
	internal enum CommandSupport
	{
		FilesOnly = 0,
		FilesAndDirectories = 1,
		Untested = 2,
		Unsupported = 3
	}

	/// <summary>
	/// Features announced by the server in its FEAT reply.
	/// </summary>
	[Flags]
	public enum FtpFeatures
	{
		None = 0,
		Mlst = 0x1,
		Mfmt = 0x2,
		Sscn = 0x4,
		Pret = 0x8,
		Xcrc = 0x10,
		Xmd5 = 0x20,
		Xsha1 = 0x40,
		Host = 0x80,
		ModeZ = 0x100,
		Utf8 = 0x200,
		All = 0x3FF
	}
}
