/*
 * Gives each test a fresh directory under the system temp folder, created with the object, plus
 * helpers to join, write and read paths inside it; disposing deletes the tree.
 */
namespace Quatezo.Tests.IO;

/// <summary>A temporary folder removed after the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("quatezo-io-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string Write(string relativePath, string content)
    {
        string full = Combine(relativePath);
        // Creates parent folders so that a nested relative path can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public string Read(string relativePath) => File.ReadAllText(Combine(relativePath));

    public void Dispose()
    {
        // A failed delete is swallowed so that cleanup cannot fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
