/*
 * Looks up the methods of the Sftp type that other code calls through reflection, and keeps each
 * one as a static read-only MethodInfo. The static constructor runs before the first access to any
 * field, so all handles are filled in together, and a field stays null when its lookup finds
 * nothing. Public methods are found by name and parameter types, while non-public instance members
 * need explicit binding flags. Callers then Invoke a handle on an Sftp instance, passing an
 * argument array in the same order as the Type array used here.
 */
using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Reflection handles into Quatezo.Net.Sftp, resolved once by the static constructor. A field is null
/// when no method has exactly that name and parameter list, so callers must check it before Invoke.
/// </summary>
internal static class SftpMethods
{
    /// <summary>
    /// Fields are grouped by operation; overloads sharing one name are told apart by parameter
    /// list, so each field name says which overload it holds.
    /// </summary>
    public static readonly MethodInfo SetFileAttributesMethod;
    public static readonly MethodInfo GetServerTimeDifferenceMethod;
    public static readonly MethodInfo SetMultipleFilesAttributesMethod;
    public static readonly MethodInfo UploadFilesMethod;
    public static readonly MethodInfo UploadFileNamesMethod;
    public static readonly MethodInfo UploadFileInfosMethod;
    public static readonly MethodInfo UploadFilesPatternMethod;
    public static readonly MethodInfo DownloadFilesMethod;
    public static readonly MethodInfo DownloadFileNamesMethod;
    public static readonly MethodInfo DownloadFileInfosMethod;
    public static readonly MethodInfo DownloadFilesPatternMethod;
    public static readonly MethodInfo MoveFilesMethod;
    public static readonly MethodInfo MoveFileNamesMethod;
    public static readonly MethodInfo MoveFileInfosMethod;
    public static readonly MethodInfo MoveFilesPatternMethod;
    public static readonly MethodInfo MoveFilesSimpleMethod;
    public static readonly MethodInfo DownloadFileInternalMethod;
    public static readonly MethodInfo DownloadFileStreamInternalMethod;
    public static readonly MethodInfo ResumeUploadStreamMethod;
    public static readonly MethodInfo ResumeUploadFileMethod;
    public static readonly MethodInfo ResumeDownloadFileMethod;
    public static readonly MethodInfo ConnectMethod;
    public static readonly MethodInfo DisconnectMethod;
    public static readonly MethodInfo AuthenticateMethod;
    public static readonly MethodInfo AuthenticateGssApiMethod;
    public static readonly MethodInfo UploadFileInternalMethod;
    public static readonly MethodInfo UploadFileStreamInternalMethod;
    public static readonly MethodInfo GetSymlinkPathMethod;

    /// <summary>
    /// If any lookup throws, for example because two overloads match equally well, every later
    /// access to this class throws TypeInitializationException rather than retrying.
    /// </summary>
    static SftpMethods()
    {
        Type sftp = typeof(Quatezo.Net.Sftp);
        // The plain GetMethod(name, types) overload searches only public members, so these flags
        // are needed to reach the internal transfer routines; static members are left out.
        const BindingFlags internalFlags = BindingFlags.Instance | BindingFlags.NonPublic;

        SetFileAttributesMethod = sftp.GetMethod("SetFileAttributes",
            new Type[] { typeof(string), typeof(Quatezo.Net.SftpFileAttributes) });
        // An empty Type array selects the overload that takes no parameters, not just any overload
        // of that name.
        GetServerTimeDifferenceMethod = sftp.GetMethod("GetServerTimeDifference", new Type[0]);
        SetMultipleFilesAttributesMethod = sftp.GetMethod("SetMultipleFilesAttributes",
            new Type[] { typeof(string), typeof(Quatezo.Net.SftpFileAttributes), typeof(bool), typeof(Quatezo.IO.SearchCondition) });

        // The three-argument UploadFiles, DownloadFiles and MoveFiles lookups differ only in the
        // last type: TransferOptions here, or a third string in the pattern variant below, so that
        // position decides which overload is bound.
        UploadFilesMethod = sftp.GetMethod("UploadFiles",
            new Type[] { typeof(string), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        UploadFileNamesMethod = sftp.GetMethod("UploadFiles",
            new Type[] { typeof(string), typeof(string[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        UploadFileInfosMethod = sftp.GetMethod("UploadFiles",
            new Type[] { typeof(string), typeof(Quatezo.IO.IFileInfo[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        UploadFilesPatternMethod = sftp.GetMethod("UploadFiles",
            new Type[] { typeof(string), typeof(string), typeof(string) });

        DownloadFilesMethod = sftp.GetMethod("DownloadFiles",
            new Type[] { typeof(string), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        DownloadFileNamesMethod = sftp.GetMethod("DownloadFiles",
            new Type[] { typeof(string), typeof(string[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        DownloadFileInfosMethod = sftp.GetMethod("DownloadFiles",
            new Type[] { typeof(string), typeof(Quatezo.IO.IFileInfo[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        DownloadFilesPatternMethod = sftp.GetMethod("DownloadFiles",
            new Type[] { typeof(string), typeof(string), typeof(string) });

        MoveFilesMethod = sftp.GetMethod("MoveFiles",
            new Type[] { typeof(string), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        MoveFileNamesMethod = sftp.GetMethod("MoveFiles",
            new Type[] { typeof(string), typeof(string[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        MoveFileInfosMethod = sftp.GetMethod("MoveFiles",
            new Type[] { typeof(string), typeof(Quatezo.IO.IFileInfo[]), typeof(string), typeof(Quatezo.IO.TransferOptions) });
        MoveFilesPatternMethod = sftp.GetMethod("MoveFiles",
            new Type[] { typeof(string), typeof(string), typeof(string) });
        // Two strings select the shortest MoveFiles overload, which is distinct from the
        // three-argument forms above.
        MoveFilesSimpleMethod = sftp.GetMethod("MoveFiles",
            new Type[] { typeof(string), typeof(string) });

        // The null arguments are the binder, so the default binder is used, and the parameter
        // modifiers, which are not used here.
        DownloadFileInternalMethod = sftp.GetMethod("DownloadFileInternal", internalFlags, null,
            new Type[]
            {
                typeof(FileMode), typeof(object), typeof(string), typeof(long),
                typeof(string), typeof(long), typeof(long), typeof(long)
            }, null);
        // This uses the same method name as the previous lookup, but the ten-element list with a
        // Stream in sixth place picks the stream overload instead of the eight-parameter one.
        DownloadFileStreamInternalMethod = sftp.GetMethod("DownloadFileInternal", internalFlags, null,
            new Type[]
            {
                typeof(object), typeof(string), typeof(long), typeof(Quatezo.IO.FileSystem), typeof(string),
                typeof(Stream), typeof(long), typeof(long), typeof(bool), typeof(bool)
            }, null);

        // ResumeUploadFile is bound twice, once with a Stream source and once with a string, so a
        // caller picks the handle that matches its source argument.
        ResumeUploadStreamMethod = sftp.GetMethod("ResumeUploadFile",
            new Type[] { typeof(Stream), typeof(string) });
        ResumeUploadFileMethod = sftp.GetMethod("ResumeUploadFile",
            new Type[] { typeof(string), typeof(string) });
        ResumeDownloadFileMethod = sftp.GetMethod("ResumeDownloadFile",
            new Type[] { typeof(string), typeof(string) });

        ConnectMethod = sftp.GetMethod("Connect",
            new Type[] { typeof(string), typeof(int) });
        DisconnectMethod = sftp.GetMethod("Disconnect", new Type[0]);
        // The trailing null fills the ParameterModifier array of this GetMethod overload; the
        // search still covers public members only.
        AuthenticateMethod = sftp.GetMethod("Authenticate",
            new Type[] { typeof(string), typeof(string), typeof(string), typeof(string) }, null);
        AuthenticateGssApiMethod = sftp.GetMethod("AuthenticateGssApi",
            new Type[] { typeof(string), typeof(string), typeof(string) }, null);

        UploadFileInternalMethod = sftp.GetMethod("UploadFileInternal", internalFlags, null,
            new Type[]
            {
                typeof(UploadMode), typeof(object), typeof(string), typeof(string),
                typeof(long), typeof(long), typeof(long)
            }, null);
        // Ten parameters with a Stream in sixth position tell this overload apart from the
        // seven-parameter one above; both lookups need internalFlags.
        UploadFileStreamInternalMethod = sftp.GetMethod("UploadFileInternal", internalFlags, null,
            new Type[]
            {
                typeof(UploadMode), typeof(object), typeof(string), typeof(Quatezo.IO.FileSystem), typeof(string),
                typeof(Stream), typeof(long), typeof(long), typeof(long), typeof(bool)
            }, null);

        // This lookup takes a single string parameter, and like every public lookup here, a
        // missing method leaves the field null rather than throwing.
        GetSymlinkPathMethod = sftp.GetMethod("GetSymlinkPath",
            new Type[] { typeof(string) });
    }
}
