// Connects to an FTP or SFTP server, lists a remote folder and downloads one file.
// Usage: dotnet run --project example -- ftp|sftp host port user password remoteFolder remoteFile localPath
using System;
using Quatezo.IO;
using Quatezo.Net;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 8 || (args[0] != "ftp" && args[0] != "sftp"))
        {
            Console.Error.WriteLine("usage: ftp|sftp host port user password remoteFolder remoteFile localPath");
            return 2;
        }
        string host = args[1], user = args[3], password = args[4], folder = args[5], file = args[6], localPath = args[7];
        int port = int.Parse(args[2]);

        FileSystem client;
        if (args[0] == "ftp")
        {
            Ftp ftp = new Ftp();
            ftp.Connect(host, port);
            ftp.Authenticate(user, password);
            client = ftp;
        }
        else
        {
            Sftp sftp = new Sftp();
            sftp.Connect(host, port);
            sftp.Authenticate(user, password);
            client = sftp;
        }

        using (client)
        {
            client.SetCurrentDirectory(folder);
            Console.WriteLine("Listing of " + client.GetCurrentDirectory() + ":");
            foreach (IFileInfo item in client.ListDirectory())
            {
                Console.WriteLine("{0,-5} {1,12} {2:yyyy-MM-dd HH:mm} {3}", item.IsDirectory ? "dir" : "file", item.Length, item.LastWriteTime, item.Name);
            }

            // The same file system copies the remote file to the local disk.
            long bytes = client.CopyTo(file, DiskFileSystem.Default, localPath);
            Console.WriteLine("Downloaded {0} ({1} bytes) to {2}", file, bytes, localPath);
            ((IRemoteFileSystem)client).Disconnect();
        }
        return 0;
    }
}
