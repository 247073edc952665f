/*
 * Checks how DiskFileSystem.ListDirectory filters a temp folder with each kind of search condition
 * and with their &, | and ! combinations. It also covers when directories are kept, how name masks
 * treat case and separators, and what GetLastWriteTime throws for a missing file. Every result
 * goes through Names, so only the set of names is compared, not the listing order.
 */
using Quatezo.IO;
using Xunit;

namespace Quatezo.Tests.IO;

public class DiskListingTests
{
    /// <summary>
    /// Ordinal order sorts by character code, so a dot and uppercase letters come before lowercase:
    /// ".hidden" precedes "b.log", and "Upper.TXT" precedes "c.bak".
    /// </summary>
    private static string[] Names(IFileInfoCollection files) =>
        files.Cast<IFileInfo>().Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    [Fact]
    public void ListDirectory_FiltersByEachKindOfSearchCondition()
    {
        using var tmp = new TempFolder();
        tmp.Write("a.txt", new string('a', 10));
        tmp.Write("b.log", new string('b', 100));
        // Write returns the full path, which lets this file be backdated to 2000; it is the only
        // file before the 2001 cutoff used below.
        File.SetLastWriteTime(tmp.Write("old.txt", "old"), new DateTime(2000, 1, 1));
        tmp.Write(".hidden", "h");
        Directory.CreateDirectory(tmp.Combine("sub"));
        var disk = new DiskFileSystem();

        // The uppercase mask still matches both .txt files, so a plain mask ignores case.
        Assert.Equal(new[] { "a.txt", "old.txt" }, Names(disk.ListDirectory(tmp.Path, new NameSearchCondition("*.TXT"))));
        Assert.Equal(new[] { "b.log" }, Names(disk.ListDirectory(tmp.Path, SearchCondition.SizeGreaterThan(50))));
        Assert.Equal(new[] { "old.txt" }, Names(disk.ListDirectory(tmp.Path, SearchCondition.ModifiedBefore(new DateTime(2001, 1, 1)))));
        Assert.Equal(new[] { ".hidden" }, Names(disk.ListDirectory(tmp.Path, new AttributeSearchCondition(FileAttributes.Hidden))));
        Assert.Equal(new[] { "a.txt" }, Names(disk.ListDirectory(tmp.Path, SearchCondition.Masks("*.txt") & SearchCondition.SizeEqualTo(10))));
        Assert.Equal(new[] { "b.log", "old.txt" }, Names(disk.ListDirectory(tmp.Path, SearchCondition.Masks("*.log") | SearchCondition.ModifiedBefore(new DateTime(2001, 1, 1)))));
        // The negated mask keeps every entry not ending in .txt, and the sub directory is among
        // them.
        Assert.Equal(new[] { ".hidden", "b.log", "sub" }, Names(disk.ListDirectory(tmp.Path, !SearchCondition.Masks("*.txt"))));

        // Directories are kept on request, and the unfiltered count covers every entry.
        IFileInfoCollection withDirs = disk.ListDirectory(tmp.Path, new NameSearchCondition("*.log"), true);
        Assert.Equal(new[] { "b.log", "sub" }, Names(withDirs));
        // The five entries are a.txt, b.log, old.txt, .hidden and sub.
        Assert.Equal(5, withDirs.UnfilteredCount);
    }

    [Fact]
    public void NameSearchCondition_ColonPrefixIsCaseSensitiveAndListsSplitMasks()
    {
        using var tmp = new TempFolder();
        tmp.Write("Upper.TXT", "1");
        tmp.Write("lower.txt", "2");
        tmp.Write("c.bak", "3");
        var disk = new DiskFileSystem();

        // A leading colon makes the mask case-sensitive, so Upper.TXT no longer matches.
        Assert.Equal(new[] { "lower.txt" }, Names(disk.ListDirectory(tmp.Path, new NameSearchCondition(":*.txt", SearchConditionFileTypes.Any))));
        // Semicolons split the text into separate masks, each matched without regard to case.
        Assert.Equal(new[] { "Upper.TXT", "c.bak", "lower.txt" }, Names(disk.ListDirectory(tmp.Path, new NameSearchCondition("*.txt;*.bak"))));
    }

    [Fact]
    public void GetLastWriteTime_MissingFile_Throws()
    {
        using var tmp = new TempFolder();

        // The error comes out as a FileNotFoundException itself, and its message must name the
        // requested path.
        var x = Assert.Throws<FileNotFoundException>(() => new DiskFileSystem().GetLastWriteTime(tmp.Combine("missing.txt")));
        Assert.Contains(tmp.Combine("missing.txt"), x.Message);
        Assert.DoesNotContain("assembly", x.Message);
    }
}
