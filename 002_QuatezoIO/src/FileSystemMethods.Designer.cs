internal class FileSystemMethods
{
    public static readonly System.Reflection.MethodInfo GetDirectorySizeMethod;
    public static readonly System.Reflection.MethodInfo DeleteDirectoryMethod;
    public static readonly System.Reflection.MethodInfo SetCurrentDirectoryMethod;
    public static readonly System.Reflection.MethodInfo GetLastWriteTimeMethod;
    public static readonly System.Reflection.MethodInfo FileExistsMethod;
    public static readonly System.Reflection.MethodInfo GetFileLengthMethod;
    public static readonly System.Reflection.MethodInfo GetFileInfoMethod;
    public static readonly System.Reflection.MethodInfo ListDirectoryMethod;
    public static readonly System.Reflection.MethodInfo ListNameMethod;
    public static readonly System.Reflection.MethodInfo ListRawNameMethod;
    public static readonly System.Reflection.MethodInfo RenameMethod;
    public static readonly System.Reflection.MethodInfo SetLastWriteTimeMethod;
    public static readonly System.Reflection.MethodInfo SynchronizeMethod;
    public static readonly System.Reflection.MethodInfo CreateDirectoryMethod;
    public static readonly System.Reflection.MethodInfo DeleteFileMethod;
    public static readonly System.Reflection.MethodInfo DirectoryExistsMethod;

    public FileSystemMethods() {
    }

    static FileSystemMethods() {
        global::System.Reflection.MethodInfo mi;

        var t = typeof(Quatezo.IO.FileSystem);

        mi = t.GetMethod("GetDirectorySize", new[] { typeof(string), typeof(bool), typeof(Quatezo.IO.SearchCondition) });
        GetDirectorySizeMethod = mi;

        mi = t.GetMethod("DeleteDirectory", new[] { typeof(string), typeof(bool), typeof(Quatezo.IO.SearchCondition) });
        DeleteDirectoryMethod = mi;

        mi = t.GetMethod("SetCurrentDirectory", new[] { typeof(string) });
        SetCurrentDirectoryMethod = mi;

        mi = t.GetMethod("GetLastWriteTime", new[] { typeof(string) });
        GetLastWriteTimeMethod = mi;

        mi = t.GetMethod("FileExists", new[] { typeof(string) });
        FileExistsMethod = mi;

        mi = t.GetMethod("GetFileLength", new[] { typeof(string) });
        GetFileLengthMethod = mi;

        mi = t.GetMethod("GetFileInfo", new[] { typeof(string) });
        GetFileInfoMethod = mi;

        mi = t.GetMethod("ListDirectory", new[] { typeof(string), typeof(Quatezo.IO.SearchCondition), typeof(bool) });
        ListDirectoryMethod = mi;

        mi = t.GetMethod("ListName", new[] { typeof(string) });
        ListNameMethod = mi;

        mi = t.GetMethod("ListRawName", new[] { typeof(string) });
        ListRawNameMethod = mi;

        mi = t.GetMethod("Rename", new[] { typeof(string), typeof(string) });
        RenameMethod = mi;

        mi = t.GetMethod("SetLastWriteTime", new[] { typeof(string), typeof(System.DateTime) });
        SetLastWriteTimeMethod = mi;

        mi = t.GetMethod("Synchronize", new[] { typeof(Quatezo.IO.FileSystem), typeof(string), typeof(string), typeof(bool), typeof(Quatezo.IO.SyncOptions) });
        SynchronizeMethod = mi;

        mi = t.GetMethod("CreateDirectory", new[] { typeof(string) });
        CreateDirectoryMethod = mi;

        mi = t.GetMethod("DeleteFile", new[] { typeof(string) });
        DeleteFileMethod = mi;

        mi = t.GetMethod("DirectoryExists", new[] { typeof(string) });
        DirectoryExistsMethod = mi;
    }
}
