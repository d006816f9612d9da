// A stand-in for the WelsaVio update server (https://welsavio.example), which can't be had here; not the real server.
// It serves one client folder, read anew at each request, as ClientUpdater reads it: the release manifest,
// each file by its path, and a zip of the whole folder.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelsaVio.Stubs;

public static class UpdateServer
{
    private const string FilesPath = "/client/updates/files/";

    public static void Start(string folder, string version, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        folder = Path.GetFullPath(folder);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => AnswerAsync(context, folder, version));
            }
        });
    }

    private static async Task AnswerAsync(HttpListenerContext context, string folder, string version)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var site = context.Request.Url.GetLeftPart(UriPartial.Authority);
            var body = path switch
            {
                "/client/updates/manifest.json" => Manifest(folder, version, site),
                "/client/WelsaVio-Client.zip" => Zip(folder),
                _ when path.StartsWith(FilesPath) => Files(folder).Where(f => f.Path == Uri.UnescapeDataString(path[FilesPath.Length..]))
                    .Select(f => File.ReadAllBytes(f.Full)).FirstOrDefault(),
                _ => null,
            };
            response.StatusCode = body is null ? 404 : 200;
            if (body is not null) await response.OutputStream.WriteAsync(body);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            response.Abort();
        }
    }

    private static byte[] Manifest(string folder, string version, string site)
    {
        var zip = Zip(folder);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            minimumLauncherVersion = "2.0.0",
            baseUrl = site + FilesPath,
            executable = "otclient_dx_x64.exe",
            protocol = 1525,
            files = Files(folder).Select(f => new { path = f.Path, size = new FileInfo(f.Full).Length, sha256 = Hash(File.ReadAllBytes(f.Full)) }),
            archive = new { url = site + "/client/WelsaVio-Client.zip", size = zip.Length, sha256 = Hash(zip) },
        });
    }

    /// <summary>A zip of the folder's files, the same bytes while they stay unchanged (entries carry the files' own times).</summary>
    private static byte[] Zip(string folder)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (path, full) in Files(folder)) zip.CreateEntryFromFile(full, path);
        return stream.ToArray();
    }

    private static IEnumerable<(string Path, string Full)> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(full => (Path.GetRelativePath(folder, full).Replace(Path.DirectorySeparatorChar, '/'), full));

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
