/*
 * Tests SoftwareUpdateInstaller.Start and CombinePatchPackages on zip packages written into a
 * temporary folder, one per test instance, which Dispose deletes with its contents. Package writes
 * named text entries to a fresh zip. Manifest builds patch-manifest.json text whose file rows
 * carry the SHA-256 and byte size of the given content. A test can therefore make a manifest agree
 * or disagree with the files it packages.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

public sealed class SoftwareUpdateInstallerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so the GUID gives each test its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "im-update-tests-" + Guid.NewGuid().ToString("N"));

    public SoftwareUpdateInstallerTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Start_accepts_only_the_client_and_server_products()
    {
        // "tool" is neither client nor server and is refused with ArgumentOutOfRangeException,
        // even though the package holds a client executable.
        Assert.Throws<ArgumentOutOfRangeException>(() => SoftwareUpdateInstaller.Start(Package(("IntegratedManagement.Client.exe", "x")), _folder, "tool", 1, "run.exe"));
    }

    [Fact]
    public void Start_refuses_a_package_with_an_unsafe_path()
    {
        // An entry name that climbs out with "../" makes the whole package invalid, though the
        // executable is present.
        var package = Package(("IntegratedManagement.Client.exe", "x"), ("../evil.dll", "x"));
        Assert.Throws<InvalidDataException>(() => SoftwareUpdateInstaller.Start(package, _folder, "client", 1, "run.exe"));
    }

    [Fact]
    public void Start_refuses_a_package_without_the_product_executable_at_its_root()
    {
        // The executable exists but under bin/, not at the archive root, so the package is
        // refused.
        var package = Package(("bin/IntegratedManagement.Client.exe", "x"));
        Assert.Throws<InvalidDataException>(() => SoftwareUpdateInstaller.Start(package, _folder, "client", 1, "run.exe"));
    }

    [Fact]
    public void Start_refuses_a_patch_whose_file_hash_does_not_match_its_manifest()
    {
        var package = Package(
            ("IntegratedManagement.Client.exe", "x"),
            ("patch-manifest.json", Manifest("client", "1.0", "1.1", ("IntegratedManagement.Client.exe", "y"))));
        var error = Assert.Throws<InvalidDataException>(() => SoftwareUpdateInstaller.Start(package, _folder, "client", 1, "run.exe"));
        Assert.Contains("SHA256", error.Message);
    }

    [Fact]
    public void CombinePatchPackages_merges_a_chain_whose_package_merges_again_and_Start_reads_and_refuses_a_broken_one()
    {
        const string exe = "IntegratedManagement.Client.exe";
        var first = Package((exe, "1"), ("patch-manifest.json", Manifest("client", "1.0", "1.1", (exe, "1"))));
        var second = Package((exe, "2"), ("patch-manifest.json", Manifest("client", "1.1", "1.2", (exe, "2"))));
        var third = Package((exe, "3"), ("patch-manifest.json", Manifest("client", "1.2", "1.3", (exe, "3"))));
        var merged = Path.Combine(_folder, "merged.zip");
        var again = Path.Combine(_folder, "again.zip");

        // The first merge covers 1.0 to 1.2. The second merges that result with the 1.2 to 1.3
        // patch, so a merged package must itself be mergeable.
        SoftwareUpdateInstaller.CombinePatchPackages([first, second], "client", "1.0", "1.2", merged);
        SoftwareUpdateInstaller.CombinePatchPackages([merged, third], "client", "1.0", "1.3", again);
        // The latest patch's content wins: the executable in the final package holds "3".
        using (var archive = ZipFile.OpenRead(again))
        using (var reader = new StreamReader(archive.GetEntry(exe)!.Open()))
            Assert.Equal("3", reader.ReadToEnd());
        // The package is read and checked; the updater's PowerShell is what this machine lacks.
        var missing = Assert.Throws<FileNotFoundException>(() => SoftwareUpdateInstaller.Start(again, _folder, "client", 1, "run.exe", "", "1.0", "1.3"));
        Assert.EndsWith("powershell.exe", missing.FileName);

        // The only package starts at 1.1 while 1.0 is asked for, and the merge throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SoftwareUpdateInstaller.CombinePatchPackages([second], "client", "1.0", "1.2", Path.Combine(_folder, "broken.zip")));
    }

    private string Package(params (string Name, string Content)[] entries)
    {
        // A random file name in the test folder, so that the packages of one test never collide.
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
        return path;
    }

    private static string Manifest(string product, string from, string version, params (string Path, string Content)[] files)
    {
        var rows = files.Select(file =>
        {
            var bytes = Encoding.UTF8.GetBytes(file.Content);
            using var sha = SHA256.Create();
            // Uppercase hex with the dashes removed; bytes 0A 1B become "0A1B".
            var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // Size is the UTF-8 byte count of the content, which is what the installer can compare
            // against the packaged entry.
            return $$"""{"path":"{{file.Path}}","sha256":"{{hash}}","size":{{bytes.Length}}}""";
        });
        // With $$ the interpolation uses doubled braces, so single braces stay literal JSON.
        return $$"""{"product":"{{product}}","fromVersion":"{{from}}","version":"{{version}}","files":[{{string.Join(",", rows)}}]}""";
    }
}
