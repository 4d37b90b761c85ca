/*
 * Downloads and installs a newer launcher executable in two stages. Check reads the release
 * manifest, validates it with Parse, and compares its version with the running assembly. If the
 * release is newer, it downloads the executable into a fresh temp folder and verifies its size,
 * SHA-256 and assembly version. It then starts that copy with the current process id, the current
 * executable path and the hash. The copy runs Apply, which waits for the old process to exit,
 * swaps itself in over the old file with a backup, starts it, and restores the backup if that
 * start fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class SelfUpdate {
    /// <summary>
    /// Paths are appended straight onto this value, so an override must end with a slash.
    /// </summary>
    public static readonly string Feed = Environment.GetEnvironmentVariable("NORMELIO_FEED") ?? "https://downloads.normelio.example/";
    /// <summary>
    /// The path must be built exactly from the validated hash, so the manifest cannot choose where
    /// the download comes from. The size must be between 1 byte and 64 MiB.
    /// </summary>
    public static LauncherRelease Parse(string json) {
        var item = Updates.Json.Deserialize<LauncherRelease>(json);
        Version version;
        if (item == null || item.schema != 1 || !Version.TryParse(item.version, out version) ||
            item.sha256 == null || !Regex.IsMatch(item.sha256, "^[a-f0-9]{64}$") ||
            item.path != "launcher/releases/" + item.sha256 + "/normelio-launcher.exe" || item.size <= 0 || item.size > 64*1024*1024)
            throw new InvalidDataException("Manifiesto del launcher no válido.");
        return item;
    }
    /// <summary>
    /// The length is compared first, so the hash is only computed for a file of the expected size.
    /// </summary>
    public static bool Matches(string path, LauncherRelease release) {
        return File.Exists(path) && new FileInfo(path).Length == release.size && Updates.Hash(path) == release.sha256;
    }
    public static async Task<bool> Check(HttpClient http, Action<string, double> report, CancellationToken cancellation) {
        // The linked token ends on caller cancellation or after 60 seconds, covering both the
        // manifest read and the download.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            var token = timeout.Token;
            LauncherRelease release;
            using (var response = await http.GetAsync(Feed + "launcher/latest.json", HttpCompletionOption.ResponseHeadersRead, token)) {
                // A 404 means no release is published, which counts as nothing to update rather
                // than as an error.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync()) {
                    using (var memory = new MemoryStream()) {
                        // The manifest is capped at 16 KiB, and a leading byte-order mark is
                        // stripped before parsing.
                        await CopyLimited(stream, memory, 16*1024, token);
                        release = Parse(Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF'));
                    }
                }
            }
            // Missing build or revision parts count as 0, as they do in an assembly version.
            var parsed = new Version(release.version);
            var version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
            if (version <= Assembly.GetExecutingAssembly().GetName().Version) return false;
            report("Actualizando launcher a " + release.version + "…", 0);
            var folder = Path.Combine(Path.GetTempPath(), "NormeLio-launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "normelio-launcher.exe");
            try {
                using (var file = await http.GetAsync(Feed + release.path, HttpCompletionOption.ResponseHeadersRead, token)) {
                    file.EnsureSuccessStatusCode();
                    using (var source = await file.Content.ReadAsStreamAsync())
                    using (var destination = File.Create(path))
                        await CopyLimited(source, destination, release.size, token);
                }
                // The file's assembly version must equal the normalized manifest version, not just
                // any version above the current one.
                if (!Matches(path, release) || AssemblyName.GetAssemblyName(path).Version != version) throw new InvalidDataException("El launcher descargado no coincide con la versión y SHA-256 publicados.");
                token.ThrowIfCancellationRequested();
                // The arguments fill Apply's args[1] to args[3] in that order. The path is quoted
                // because it may contain spaces.
                var info = new ProcessStartInfo(path, "--apply-launcher-update " + Process.GetCurrentProcess().Id + " " + Quote(Application.ExecutablePath) + " " + release.sha256);
                info.UseShellExecute = false;
                Process.Start(info);
                report("Reiniciando launcher…", 100);
                return true;
            } catch { File.Delete(path); Directory.Delete(folder); throw; }
        }
    }
    static async Task CopyLimited(Stream source, Stream destination, long limit, CancellationToken token) {
        var buffer = new byte[81920];
        long total = 0; int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) != 0) {
            // The total is checked before writing, so a chunk that goes over the limit never
            // reaches the destination.
            total += read; if (total > limit) throw new InvalidDataException("Descarga del launcher demasiado grande.");
            await destination.WriteAsync(buffer, 0, read, token);
        }
    }
    static string Quote(string path) { return "\"" + path + "\""; }
    public static void Apply(string[] args) {
        string replacement = null, backup = null, current = null;
        bool replaced = false;
        try {
            int pid; if (args.Length != 4 || !int.TryParse(args[1], out pid) || !Regex.IsMatch(args[3], "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Argumentos de actualización no válidos.");
            current = Path.GetFullPath(args[2]);
            var source = Application.ExecutablePath;
            // This refuses a missing target, a target that is the running file itself, or a
            // running file whose hash differs from the one passed in.
            if (!File.Exists(current) || current.Equals(source, StringComparison.OrdinalIgnoreCase) || Updates.Hash(source) != args[3])
                throw new InvalidDataException("No se puede verificar la actualización del launcher.");
            // A null result means the old process has already exited. Otherwise Apply waits up to
            // 60 seconds.
            using (var previous = FindProcess(pid)) if (previous != null && !previous.WaitForExit(60000)) throw new IOException("El launcher anterior no se ha cerrado.");
            // The random names sit beside the target, so the replace stays on one volume and
            // cannot clash with leftovers.
            var tempId = "." + Guid.NewGuid().ToString("N"); replacement = current + tempId + ".new"; backup = current + tempId + ".bak";
            File.Copy(source, replacement);
            if (Updates.Hash(replacement) != args[3]) throw new InvalidDataException("La copia del launcher está dañada.");
            // A locked target is retried 20 times, 500 ms apart, before the IOException
            // propagates.
            for (var attempt = 0; ; attempt++) {
                try { File.Replace(replacement, current, backup); break; }
                catch (IOException) { if (attempt >= 19) throw; Thread.Sleep(500); }
            }
            replaced = true;
            Process.Start(new ProcessStartInfo(current) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(current) });
        } catch (Exception error) {
            // If a failure comes after the swap, the backup is moved back. Clearing replaced stops
            // the finally block from deleting it.
            if (replaced) try { File.Replace(backup, current, null); replaced = false; } catch { }
            MessageBox.Show("No se pudo actualizar el launcher. " + error.Message + "\nPuedes volver a abrirlo o descargarlo desde https://downloads.normelio.example/normelio-launcher.exe", "Nova Realm", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            try { if (replacement != null && File.Exists(replacement)) File.Delete(replacement); } catch { }
            // The backup is deleted only when the new executable stayed in place.
            try { if (replaced && backup != null) File.Delete(backup); } catch { }
        }
    }
    /// <summary>
    /// An unknown id throws ArgumentException, which is treated as the process having already
    /// exited.
    /// </summary>
    static Process FindProcess(int pid) { try { return Process.GetProcessById(pid); } catch (ArgumentException) { return null; } }
}
