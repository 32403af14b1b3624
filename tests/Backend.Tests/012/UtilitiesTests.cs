/*
 * Checks Utilities helpers in three groups: name and path checks that must reject traversal,
 * folder jobs on a temporary tree under the test data root, and text, number and hash conversions.
 * The folder test builds three files of 100, 50 and 7 bytes, one at the top and two in a
 * subfolder. That layout lets each size and deletion rule be read off exact byte counts. Each file
 * test uses a fresh Guid-named path and deletes it at the end.
 */
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class UtilitiesTests
{
    [Fact]
    public void FileNamesAndSubPaths_RefuseTraversal()
    {
        Assert.True(Utilities.IsValidFilename("greeting.wav"));
        // A directory part, a bare "..", or an empty name fails; only a plain file name passes.
        Assert.False(Utilities.IsValidFilename("../greeting.wav"));
        Assert.False(Utilities.IsValidFilename("a/b.wav"));
        Assert.False(Utilities.IsValidFilename(".."));
        Assert.False(Utilities.IsValidFilename(""));
        // A relative path with several segments passes as long as no segment climbs out and it
        // does not start at the root.
        Assert.True(Utilities.IsValidSubPath("yealink/t46/fw.rom"));
        Assert.False(Utilities.IsValidSubPath("yealink/../../etc/passwd"));
        Assert.False(Utilities.IsValidSubPath("/etc/passwd"));
        // An empty segment between two slashes is rejected for deletion.
        Assert.False(Utilities.IsValidSubPathForDelete("a//b"));
        Assert.True(Utilities.IsSuitableLocation(Path.Combine(TestEnvironment.AppData, "Recordings")));
        Assert.False(Utilities.IsSuitableLocation("Recordings"));
        // A path that leaves the data root through ".." fails, as a relative one does.
        Assert.False(Utilities.IsSuitableLocation(Path.Combine(TestEnvironment.AppData, "..", "x")));
    }

    [Fact]
    public void FolderJobs_SizeEraseAndAudioListing()
    {
        var dir = Path.Combine(TestEnvironment.AppData, $"utils-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "a.wav"), new byte[100]);
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.MP3"), new byte[50]);
        File.WriteAllBytes(Path.Combine(dir, "sub", "c.log"), new byte[7]);

        // All files, subfolder included: 100 + 50 + 7 = 157.
        Assert.Equal(157UL, Utilities.GetDirectorySize(dir, "*"));
        // Only audio counts: 100 + 50 = 150. The upper-case .MP3 extension still matches, and the
        // .log file is left out.
        Assert.Equal(150UL, Utilities.GetAudioDirectorySize(dir, null));
        Assert.Equal(new[] { "a.wav", "b.MP3" }, Utilities.EnumerateAudioDirectory(dir).Select(f => f.Name).OrderBy(n => n));
        // A missing folder gives 0 rather than throwing.
        Assert.Equal(0UL, Utilities.GetAudioDirectorySize(Path.Combine(dir, "missing"), null));

        // Without recursion only the top level is searched, so the .log file in sub survives.
        Utilities.EraseFiles(dir, "*.log", recursive: false);
        Assert.True(File.Exists(Path.Combine(dir, "sub", "c.log")));
        Utilities.EraseFiles(dir, "*.log", recursive: true);
        Assert.False(File.Exists(Path.Combine(dir, "sub", "c.log")));
        // Subfolders are removed while files at the top stay.
        Utilities.EraseSubdirs(dir);
        Assert.False(Directory.Exists(Path.Combine(dir, "sub")));
        Assert.True(File.Exists(Path.Combine(dir, "a.wav")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task WriteFileAsync_CopiesAndClosesTheSource()
    {
        var path = Path.Combine(TestEnvironment.AppData, $"copy-{Guid.NewGuid():N}.bin");
        var source = new MemoryStream(new byte[] { 1, 2, 3 });
        await Utilities.WriteFileAsync(source, path);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        // A disposed MemoryStream reports CanRead false, so this shows the helper closed the
        // source after copying.
        Assert.False(source.CanRead);
        File.Delete(path);
    }

    [Fact]
    public void TextAndNumberHelpers()
    {
        // The bool picks lower-case or upper-case hex for the same digest.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utilities.CalcMD5Hash("abc", true));
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utilities.CalcMD5Hash(new MemoryStream("abc"u8.ToArray()), false));
        // Only IPv6 text gets brackets; IPv4 passes through unchanged.
        Assert.Equal("[2001:db8::5]", Utilities.SquareBracketsOverIpV6("2001:db8::5"));
        Assert.Equal("10.0.0.5", Utilities.SquareBracketsOverIpV6("10.0.0.5"));
        Assert.Equal("abc", Utilities.MaxLen("abcdef", 3));
        Assert.Equal(42, Utilities.StringToInt("42"));
        // The second argument is returned when the text does not parse.
        Assert.Equal(int.MinValue, Utilities.StringToInt("x", int.MinValue));
        Assert.Equal(0.015m, Utilities.ConvertToDecimal("0.015"));
        decimal rate = 7;
        // On failure the ref value keeps its earlier 7.
        Assert.False(Utilities.TryConvertToDecimal("abc", ref rate));
        Assert.Equal(7, rate);
        // Case is ignored in the comparison.
        Assert.True(Utilities.EmailEquals("John@Example.com", "john@example.com"));
        Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), Utilities.FromUnixTimestamp(1704067200));
        Assert.Matches(Utilities.IPValidatorRegex(), "192.168.0.1");
        // 256 is out of range for an octet.
        Assert.DoesNotMatch(Utilities.IPValidatorRegex(), "192.168.0.256");
    }
}
