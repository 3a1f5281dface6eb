/*
 * StationUpdate.Apply on station and package folders made by each test: the update itself, then
 * every refusal, each leaving the station as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Drives StationUpdate.Apply against folders under a temporary root owned by each test instance.
/// Prepare writes a station with old program files, connection and label settings and a
/// pending-data file, plus a package under update/Program and an update-files.json manifest that
/// maps each relative path to the SHA-256 hex of its content. Station captures every station file
/// by relative path and text, skipping paths that start with .cybevan-, so the backup folder Apply
/// creates never counts as a change. Refused snapshots the station, requires Apply to throw with a
/// message containing the given text, then requires the same snapshot.
/// </summary>
public class StationUpdateTests
{
    const string Connection = "{\"url\":\"https://merkez.example/api\",\"key\":\"0123456789abcdef0123456789abcdef\"}";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own Guid-named folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "station-update-" + Guid.NewGuid().ToString("N"));
    string Target => Path.Combine(root, "station");
    string Package => Path.Combine(root, "update", "Program");

    static void Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, text); }

    static string Hash(string file)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>A station with its program, settings and data, and a package of the given files.</summary>
    void Prepare(string connection = Connection, params string[] packageFiles)
    {
        Write(Path.Combine(Target, "BlazorApp1.exe"), "old exe");
        Write(Path.Combine(Target, "BlazorApp1.dll"), "old dll");
        Write(Path.Combine(Target, "cloud-connection.json"), connection);
        Write(Path.Combine(Target, "label-bridge.json"), "{\"Printer\":\"/tmp/etiket.prn\"}");
        Write(Path.Combine(Target, "terminal-data", "cloud-pending.json"), "[]");
        // With no files given, the package holds the default three. Callers listing files must
        // pass the connection first, because packageFiles follows it.
        foreach (var rel in packageFiles.Length > 0 ? packageFiles : new[] { "BlazorApp1.exe", "BlazorApp1.dll", "wwwroot/app.js" })
            Write(Path.Combine(Package, rel.Replace('/', Path.DirectorySeparatorChar)), "new " + rel);
        // The manifest hashes the files just written, so a later edit or deletion in the package
        // makes its entry fail.
        Manifest(packageFiles.Length > 0 ? packageFiles : new[] { "BlazorApp1.exe", "BlazorApp1.dll", "wwwroot/app.js" });
    }

    void Manifest(IEnumerable<string> entries)
        => File.WriteAllText(Path.Combine(root, "update", "update-files.json"), new JavaScriptSerializer().Serialize(entries.ToDictionary(e => e, e =>
        {
            var file = Path.Combine(Package, e.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(file) ? Hash(file) : new string('0', 64);
        })));

    /// <summary>
    /// Only files are listed, so an empty folder never appears in a snapshot.
    /// </summary>
    Dictionary<string, string> Station() => Directory.GetFiles(Target, "*", SearchOption.AllDirectories)
        .Select(f => f.Substring(Target.Length + 1)).Where(f => !f.StartsWith(".cybevan-"))
        .ToDictionary(f => f, f => File.ReadAllText(Path.Combine(Target, f)));

    void Refused(string message, string source = null)
    {
        var before = Station();
        var error = Assert.ThrowsAny<Exception>(() => StationUpdate.Apply(source ?? Package, Target));
        Assert.Contains(message, error.Message);
        // Dictionary equality fails on any file added, removed or changed in content.
        Assert.Equal(before, Station());
    }

    [Fact]
    public void UpdateReplacesAddsAndBacksUpButKeepsSettings()
    {
        Prepare();
        // The trailing separator shows that such a source path is accepted. The returned value is
        // the backup folder.
        var backup = StationUpdate.Apply(Package + Path.DirectorySeparatorChar, Target);

        Assert.Equal("new BlazorApp1.exe", File.ReadAllText(Path.Combine(Target, "BlazorApp1.exe")));
        Assert.Equal("new BlazorApp1.dll", File.ReadAllText(Path.Combine(Target, "BlazorApp1.dll")));
        Assert.Equal("new wwwroot/app.js", File.ReadAllText(Path.Combine(Target, "wwwroot", "app.js")));
        Assert.StartsWith(Path.Combine(Target, ".cybevan-yedek-"), backup);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(backup, "BlazorApp1.exe")));
        Assert.Equal("old dll", File.ReadAllText(Path.Combine(backup, "BlazorApp1.dll")));
        // app.js was new to the station, so the backup holds only the files that were replaced.
        Assert.False(File.Exists(Path.Combine(backup, "wwwroot", "app.js")));
        // Files absent from the package keep their contents.
        Assert.Equal(Connection, File.ReadAllText(Path.Combine(Target, "cloud-connection.json")));
        Assert.Equal("{\"Printer\":\"/tmp/etiket.prn\"}", File.ReadAllText(Path.Combine(Target, "label-bridge.json")));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(Target, "terminal-data", "cloud-pending.json")));
    }

    [Fact]
    public void WrongFoldersAndConnectionsAreRefused()
    {
        Prepare();
        Refused("eskiden çalışan BlazorApp1.exe", source: Target);
        // Package/../../station resolves to the station folder itself, and it is refused with the
        // same message as the plain path.
        Refused("eskiden çalışan BlazorApp1.exe", source: Package + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "station");
        File.WriteAllText(Path.Combine(Target, "cloud-connection.json"), Connection.Replace("https://", "http://"));
        Refused("merkez bağlantı ayarı bulunamadı");
        File.WriteAllText(Path.Combine(Target, "cloud-connection.json"), Connection.Replace("0123456789abcdef0123456789abcdef", "kisa"));
        Refused("merkez bağlantı ayarı bulunamadı");
        // The older file name still counts.
        File.WriteAllText(Path.Combine(Target, "merkez-baglantisi.json"), Connection);
        // cloud-connection.json still holds the short key here, so the update goes ahead on the
        // other file alone.
        StationUpdate.Apply(Package, Target);
        Assert.Equal("new BlazorApp1.exe", File.ReadAllText(Path.Combine(Target, "BlazorApp1.exe")));
    }

    [Fact]
    public void MissingOrAlteredPackageFilesAreRefused()
    {
        Prepare();
        File.WriteAllText(Path.Combine(Package, "BlazorApp1.dll"), "altered");
        Refused("eksik veya bozuk: BlazorApp1.dll");
        File.Delete(Path.Combine(Package, "BlazorApp1.dll"));
        Refused("eksik veya bozuk: BlazorApp1.dll");
    }

    /// <summary>
    /// Terminal-Data differs in case from the station's terminal-data folder and is still refused.
    /// ../outside.txt is written one level above the package folder, and the manifest lists it.
    /// </summary>
    [Theory]
    [InlineData("label-bridge.json", "bilgisayara özel kayıt")]
    [InlineData("Terminal-Data/terminal.json", "bilgisayara özel kayıt")]
    [InlineData("../outside.txt", "güncelleme klasörü dışında")]
    public void ProtectedOrOutsideEntriesAreRefused(string entry, string message)
    {
        Prepare(Connection, "BlazorApp1.exe", "BlazorApp1.dll", entry);
        Refused(message);
    }

    [Fact]
    public void PackageWithoutTheProgramFilesIsRefused()
    {
        // Without BlazorApp1.dll in the package, the update is refused.
        Prepare(Connection, "BlazorApp1.exe", "wwwroot/app.js");
        Refused("Program dosyaları pakette eksik.");
    }

    [Fact]
    public void FailedSwapIsRolledBack()
    {
        Prepare(Connection, "BlazorApp1.exe", "BlazorApp1.dll", "veri.bin");
        // A folder where the new file should go makes the last swap fail.
        Directory.CreateDirectory(Path.Combine(Target, "veri.bin"));
        // The empty veri.bin folder is not listed, so this snapshot holds only the old files, and
        // the old exe and dll must be back after the failure.
        var before = Station();
        Assert.ThrowsAny<IOException>(() => StationUpdate.Apply(Package, Target));
        Assert.Equal(before, Station());
    }
}
