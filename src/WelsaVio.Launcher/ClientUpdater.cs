/*
 * Keeps a game client folder in line with a remote release manifest. ReadReleaseAsync fetches the
 * manifest and rejects any that does not exactly match the expected site, executable and file-list
 * rules. PrepareAsync then hashes the local files, downloads only the ones that differ into a
 * private staging folder, and moves them into place. Every download goes through
 * WriteVerifiedAsync, which enforces the manifest size and SHA-256. All file paths pass through
 * SafePath, which keeps writes inside the target folder and refuses reparse points.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;

namespace WelsaVio.Launcher;

internal static class ClientUpdater
{
    public const string LauncherVersion = "2.0.2";
    public const string Executable = "otclient_dx_x64.exe";
    /// <summary>
    /// The environment variable, when set, replaces the default site, and both the update URLs and
    /// the manifest checks below are built from it.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("WELSAVIO_SITE") ?? "https://welsavio.example";
    private static readonly string Updates = Site + "/client/updates/";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of fetching
    /// from another host.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<Release> ReadReleaseAsync(CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Updates + "manifest.json");
        // No-cache asks caches along the way to revalidate, so a stale manifest is not returned
        // after a release.
        request.Headers.CacheControl = new() { NoCache = true };
        using var response = await Http.SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        var release = await JsonSerializer.DeserializeAsync<Release>(await response.Content.ReadAsStreamAsync(cancellation), Json, cancellation)
            ?? throw new InvalidDataException("Brak danych wydania.");
        // A missing or unparseable minimum version is rejected just like one newer than this
        // launcher.
        if (!Version.TryParse(release.MinimumLauncherVersion, out var minimum) || minimum > new Version(LauncherVersion)) throw new InvalidDataException("Pobierz nowszy launcher ze strony WelsaVio.");
        // Each field must equal the value derived from the configured site, so a manifest cannot
        // point downloads at any other URL or executable name.
        if (string.IsNullOrWhiteSpace(release.Version) || release.Protocol != 1525 || release.Executable != Executable || release.BaseUrl != Updates + "files/" || release.Archive?.Url != Site + "/client/WelsaVio-Client.zip" || release.Archive.Size <= 0 || !IsHash(release.Archive.Sha256) || release.Files is not { Length: > 0 }) throw new InvalidDataException("Manifest WelsaVio ma nieobsługiwany format.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set is case-insensitive because Windows paths are, so "Data/a.bin" and "data/A.bin"
        // count as duplicates.
        foreach (var file in release.Files) if (file is null || !IsRelativePath(file.Path) || file.Size < 0 || !IsHash(file.Sha256) || !paths.Add(file.Path)) throw new InvalidDataException("Manifest zawiera nieprawidłową listę plików.");
        foreach (var file in release.Files)
        {
            // Each slash ends a parent prefix. For "data/maps/a.bin" the prefixes "data" and
            // "data/maps" are checked, and if either is itself a listed file, a file and a
            // directory would share one path.
            for (var slash = file.Path.IndexOf('/'); slash >= 0; slash = file.Path.IndexOf('/', slash + 1))
                if (paths.Contains(file.Path[..slash])) throw new InvalidDataException("Ścieżki w manifeście nakładają się.");
        }
        if (!release.Files.Any(f => f.Path == Executable)) throw new InvalidDataException("W manifeście brakuje pliku gry.");
        return release;
    }

    public static async Task PrepareAsync(Release release, string folder, IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        var changes = new List<ReleaseFile>();
        for (var i = 0; i < release.Files.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var file = release.Files[i];
            // A file is queued when it is missing or when its size or hash differs.
            if (!await MatchesAsync(SafePath(folder, file.Path), file.Size, file.Sha256, cancellation)) changes.Add(file);
            // Checking takes the first quarter of the overall 0–1 progress and reports every 64
            // files.
            if (i % 64 == 0) progress.Report(new(UpdatePhase.Checking, .25 * i / release.Files.Length, i, release.Files.Length));
        }
        if (changes.Count == 0) return;

        // A fresh GUID folder keeps concurrent or leftover runs apart. IsRelativePath rejects this
        // folder name, so no manifest path can land inside it.
        var staging = Path.Combine(folder, ".welsavio-staging", Guid.NewGuid().ToString("N"));
        EnsurePlainPath(staging);
        Directory.CreateDirectory(staging);
        try
        {
            // With 200 files, 101 changes switch to the full archive, while 100 changes are
            // fetched one by one.
            if (changes.Count > release.Files.Length / 2)
            {
                var archive = Path.Combine(staging, "client.zip");
                // The archive download spans 0.25 to 0.85 of progress, and extraction spans 0.85
                // to 0.97.
                progress.Report(new(UpdatePhase.Downloading, .25, 0, release.Archive!.Size));
                await DownloadAsync(release.Archive.Url, archive, release.Archive.Size, release.Archive.Sha256,
                    bytes => progress.Report(new(UpdatePhase.Downloading, .25 + .6 * bytes / release.Archive.Size, bytes, release.Archive.Size)), cancellation);
                progress.Report(new(UpdatePhase.Downloading, .85, release.Archive.Size, release.Archive.Size));
                using var archiveFile = ZipFile.OpenRead(archive);
                // Entries with an empty Name are directories. Lookup is ordinal, so archive paths
                // must match the manifest case exactly, and duplicate full names throw here.
                var entries = archiveFile.Entries.Where(e => e.Name.Length > 0).ToDictionary(e => e.FullName, StringComparer.Ordinal);
                for (var i = 0; i < changes.Count; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var file = changes[i];
                    // Checking the uncompressed length first fails fast; WriteVerifiedAsync still
                    // checks the actual bytes and hash.
                    if (!entries.TryGetValue(file.Path, out var entry) || entry.Length != file.Size) throw new InvalidDataException("Brak zgodnego pliku w paczce: " + file.Path);
                    await using var input = entry.Open();
                    await WriteVerifiedAsync(input, SafePath(staging, "files/" + file.Path), file.Size, file.Sha256, null, cancellation);
                    if (i % 64 == 0 || i == changes.Count - 1) progress.Report(new(UpdatePhase.Verifying, .85 + .12 * (i + 1) / changes.Count, i + 1, changes.Count));
                }
            }
            else
            {
                // Max(1, …) avoids dividing by zero when every changed file is empty.
                var total = Math.Max(1, changes.Sum(file => file.Size));
                long complete = 0;
                progress.Report(new(UpdatePhase.Updating, .25, 0, total));
                long lastReported = 0;
                foreach (var file in changes)
                {
                    // Each segment is escaped on its own so the slashes stay as path separators.
                    var url = release.BaseUrl + string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));
                    await DownloadAsync(url, SafePath(staging, "files/" + file.Path), file.Size, file.Sha256,
                        bytes => progress.Report(new(UpdatePhase.Updating, .25 + .72 * (complete + bytes) / total, complete + bytes, total, file.Path)), cancellation);
                    complete += file.Size;
                    // Between files, progress is reported about every MiB of completed data and
                    // once at the end.
                    if (complete - lastReported >= 1_048_576 || complete == total) { progress.Report(new(UpdatePhase.Updating, .25 + .72 * complete / total, complete, total, file.Path)); lastReported = complete; }
                }
            }
            // This is the last cancellation point. Once moves begin they run to the end, because a
            // half-applied set of verified files is left otherwise.
            cancellation.ThrowIfCancellationRequested();
            progress.Report(new(UpdatePhase.Saving, .98, 0, 0));
            foreach (var file in changes)
            {
                var destination = SafePath(folder, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Overwrite is true so changed files replace the old copies. Only files that
                // passed verification in staging reach this step.
                File.Move(SafePath(staging, "files/" + file.Path), destination, true);
            }
        }
        finally { try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    private static async Task DownloadAsync(string url, string path, long size, string sha256, Action<long>? progress, CancellationToken cancellation)
    {
        // Reading only headers first lets the body stream straight to disk. The client timeout
        // covers the headers, and the linked token below caps the body transfer at 40 minutes.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        transfer.CancelAfter(TimeSpan.FromMinutes(40));
        await using var input = await response.Content.ReadAsStreamAsync(transfer.Token);
        await WriteVerifiedAsync(input, path, size, sha256, progress, transfer.Token);
    }

    private static async Task WriteVerifiedAsync(Stream input, string path, long size, string sha256, Action<long>? progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // File.Create truncates any earlier content, so a retry starts clean.
        await using var output = File.Create(path);
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            long written = 0, lastReport = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                written += count;
                // Growth past the manifest size stops the write before the extra bytes reach disk.
                if (written > size) throw new InvalidDataException("Rozmiar pliku przekracza wartość z manifestu: " + Path.GetFileName(path));
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                if (written - lastReport >= 1_048_576) { progress?.Invoke(written); lastReport = written; }
            }
            // A short stream fails here too, as does a hash mismatch in either letter case.
            if (written != size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Plik nie zgadza się z manifestem: " + Path.GetFileName(path));
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>
    /// The size is compared before hashing, so most differing files are caught without being read.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, long size, string sha256, CancellationToken cancellation)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != size) return false;
        await using var input = info.OpenRead();
        var hash = await SHA256.HashDataAsync(input, cancellation);
        return Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exactly 64 hex digits in any case, the length of a hex SHA-256 digest.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    internal static bool IsRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path.Split('/').All(part =>
        {
            // Empty segments (from "//" or edges), trailing dots or spaces (including "." and
            // ".."), control and reserved Windows characters, and the launcher's own staging and
            // lock names are all refused.
            if (part.Length == 0 || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < ' ' || "<>:\"\\|?*".Contains(c)) ||
                part.Equals(".welsavio-staging", StringComparison.OrdinalIgnoreCase) || part.Equals(".welsavio-update.lock", StringComparison.OrdinalIgnoreCase)) return false;
            // Windows reserves device names even with an extension, so "nul.txt" or "Con .log"
            // reduce to NUL or CON and are refused.
            var name = part.Split('.')[0].TrimEnd().ToUpperInvariant();
            if (name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return false;
            // COM and LPT followed by one digit or superscript 1–3 are reserved device names too.
            return !((name.StartsWith("COM") || name.StartsWith("LPT")) && name.Length == 4 && "0123456789¹²³".Contains(name[3]));
        });
    }
    internal static string SafePath(string folder, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The root keeps a trailing separator, so a sibling such as "game2" cannot pass as being
        // inside "game".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Plik znajduje się poza folderem gry.");
        EnsurePlainPath(full);
        return full;
    }
    internal static void EnsurePlainPath(string path)
    {
        // The walk climbs from the path to its volume root, so a symlink or junction at any level
        // is caught. Parts that do not exist yet are skipped.
        for (string? item = path; item != null; item = Path.GetDirectoryName(item))
        {
            try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Wybierz folder gry bez dowiązań i przekierowań."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
}
