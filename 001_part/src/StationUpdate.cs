/*
 * Updates an installed station program in place from a package folder that sits next to this
 * executable, then restarts it. Launcher asks for the old program's executable. Apply then checks
 * that its folder has a working https connection setting, that this exact executable is not
 * running, and that every manifest entry exists in the package with a matching SHA-256 hash.
 * Package files are copied into a staging folder and the current files into a backup folder, both
 * inside the target, before the staged files replace the originals. If that copy or swap fails,
 * swapped files are restored or deleted and the exception reaches Launcher, which shows its
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public static class StationUpdate
{
    /// <summary>
    /// Machine-specific settings names; IsProtected rejects package entries carrying them, so an
    /// update never overwrites a station's connection settings.
    /// </summary>
    static readonly string[] preserved = { "cloud-connection.json", "merkez-baglantisi.json", "label-bridge.json" };

    /// <summary>
    /// Resolves relative against root and throws unless the result lies strictly inside root; root
    /// C:\App with ..\x.dll gives C:\x.dll and fails. Appending the separator stops C:\AppOld from
    /// passing as inside C:\App.
    /// </summary>
    static string Child(string root, string relative)
    {
        var candidate = Path.GetFullPath(Path.Combine(root, relative));
        if (!candidate.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("Dosya yolu güncelleme klasörü dışında.");
        return candidate;
    }

    /// <summary>
    /// True when the file name is a preserved settings name or any path segment is terminal-data,
    /// at any depth and in any letter case.
    /// </summary>
    static bool IsProtected(string rel)
    {
        return preserved.Contains(Path.GetFileName(rel), StringComparer.OrdinalIgnoreCase)
            || rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                  .Any(x => x.Equals("terminal-data", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowercase hex with no dashes, the form the manifest values are compared against.
    /// </summary>
    static string Hash(string file)
    {
        using (var sha = SHA256.Create())
        using (var s = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Valid only if the file parses as a JSON object whose url key, in any case, is an absolute
    /// https URI and whose key value has at least 32 characters. A missing file returns false,
    /// while malformed JSON lets the serializer's exception escape.
    /// </summary>
    static bool ValidConnection(string file)
    {
        if (!File.Exists(file)) return false;
        var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            File.ReadAllText(file).Trim('\0', '\uFEFF', ' ', '\r', '\n', '\t'));
        string url = "", key = "";
        foreach (var kv in values)
        {
            if (kv.Key.Equals("url", StringComparison.OrdinalIgnoreCase)) url = Convert.ToString(kv.Value);
            if (kv.Key.Equals("key", StringComparison.OrdinalIgnoreCase)) key = Convert.ToString(kv.Value);
        }
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && key.Length >= 32;
    }

    public static string Apply(string source, string target)
    {
        // Normalizing and trimming trailing separators lets the equality check catch one folder
        // written in two forms.
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(target, "BlazorApp1.exe")))
            throw new IOException("Yeni Program klasörünü değil, eskiden çalışan BlazorApp1.exe dosyasını seç.");

        // Either connection file name suffices.
        if (!ValidConnection(Path.Combine(target, "cloud-connection.json"))
            && !ValidConnection(Path.Combine(target, "merkez-baglantisi.json")))
            throw new IOException("Seçilen klasörde çalışan merkez bağlantı ayarı bulunamadı. Önceden stok gönderen eski programın dosyasını seç.");

        // Only a process running from the target's own executable blocks the update. A
        // Win32Exception from reading MainModule becomes an IOException, so it is reported like
        // the other failures.
        foreach (var p in Process.GetProcessesByName("BlazorApp1"))
            using (p)
            {
                try
                {
                    var file = p.MainModule.FileName;
                    if (Path.GetFullPath(file).Equals(Path.Combine(target, "BlazorApp1.exe"), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Eski bağlantı programı açık. Önce programın siyah penceresini kapat, sonra güncellemeyi yeniden aç. Bekleyen kayıtlar silinmez.");
                }
                catch (Win32Exception) { throw new IOException("Açık program denetlenemedi. Bağlantı programlarını kapatıp yeniden dene."); }
            }

        // The manifest sits beside the package folder and maps forward-slash relative paths to
        // hashes.
        var manifestPath = Path.Combine(Path.GetDirectoryName(source), "update-files.json");
        var expected = new JavaScriptSerializer { MaxJsonLength = 4000000 }
            .Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath));
        var items = new List<KeyValuePair<string, string>>();
        // Every entry is verified before the target is touched, so a bad package stops with the
        // target unchanged.
        foreach (var kv in expected)
        {
            var rel = kv.Key.Replace('/', Path.DirectorySeparatorChar);
            if (IsProtected(rel))
                throw new IOException("Paket, bilgisayara özel kayıt içeriyor; güncelleme durduruldu.");
            var sourceFile = Child(source, rel);
            if (!File.Exists(sourceFile) || Hash(sourceFile) != kv.Value)
                throw new IOException("Güncelleme dosyası eksik veya bozuk: " + rel);
            items.Add(new KeyValuePair<string, string>(rel, sourceFile));
        }
        if (!expected.ContainsKey("BlazorApp1.dll") || !expected.ContainsKey("BlazorApp1.exe"))
            throw new IOException("Program dosyaları pakette eksik.");

        // A timestamp to the second plus six GUID hex characters keeps folder names apart for runs
        // in the same second.
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var backup = Child(target, ".cybevan-yedek-" + id);
        var stage = Child(target, ".cybevan-guncelleme-" + id);
        Directory.CreateDirectory(backup);
        Directory.CreateDirectory(stage);

        // applied lists entries whose swap was attempted; newly lists entries with no prior target
        // file, so rollback deletes them instead of restoring.
        var applied = new List<string>();
        var newly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The first pass only copies, so the target is untouched until every staged and backup
            // copy exists.
            foreach (var kv in items)
            {
                var staged = Child(stage, kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                File.Copy(kv.Value, staged, false);
                var existing = Child(target, kv.Key);
                if (File.Exists(existing))
                {
                    var old = Child(backup, kv.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(old));
                    File.Copy(existing, old, false);
                }
                else newly.Add(kv.Key);
            }
            // Each entry is added to applied before its swap, so a swap that fails partway is
            // still rolled back.
            foreach (var kv in items)
            {
                var dest = Child(target, kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                applied.Add(kv.Key);
                // File.Replace covers files that already exist; File.Move handles entries new to
                // the target.
                if (File.Exists(dest)) File.Replace(Child(stage, kv.Key), dest, null);
                else File.Move(Child(stage, kv.Key), dest);
            }
        }
        catch
        {
            // Each restore failure is swallowed so the remaining files are still tried, then the
            // original exception is rethrown.
            foreach (var rel in applied)
            {
                try
                {
                    var dest = Child(target, rel);
                    if (newly.Contains(rel)) { if (File.Exists(dest)) File.Delete(dest); }
                    else File.Copy(Child(backup, rel), dest, true);
                }
                catch { }
            }
            throw;
        }
        return backup;
    }
}

internal static class Launcher
{
    /// <summary>
    /// STA is required for the file dialog.
    /// </summary>
    [STAThread]
    static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        using (var d = new System.Windows.Forms.OpenFileDialog())
        {
            d.Title = "Eski çalışan Gülperi programını seç — BlazorApp1.exe";
            d.Filter = "Gülperi bağlantı programı (BlazorApp1.exe)|BlazorApp1.exe";
            d.CheckFileExists = true;
            d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            try
            {
                var target = Path.GetDirectoryName(d.FileName);
                // The package is the Program folder beside this executable; the target is the
                // chosen executable's folder.
                var backup = StationUpdate.Apply(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program"), target);
                System.Windows.Forms.MessageBox.Show(
                    "Güncelleme tamamlandı.\n\nMerkez bağlantısı, yazıcı/terazi ayarları ve bekleyen kayıtlar korundu.\n\nYedek: " + backup + "\n\nProgram eski klasöründen açılıyor.",
                    "Gülperi · 3.8.2", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                // The program is restarted only after Apply returns, with the target folder as its
                // working directory.
                Process.Start(new ProcessStartInfo(Path.Combine(target, "BlazorApp1.exe"))
                {
                    WorkingDirectory = target,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one from the restart after a completed update, is shown
                // with the exception's message.
                System.Windows.Forms.MessageBox.Show(
                    ex.Message + "\n\nAyar ve stok kayıtları silinmedi.",
                    "Gülperi · Güncelleme tamamlanamadı",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
