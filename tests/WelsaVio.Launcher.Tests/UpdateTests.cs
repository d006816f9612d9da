using System.Security.Cryptography;

namespace WelsaVio.Launcher.Tests;

/// <summary>The update jobs through the update server's stand-in; they share its folder, so they run one at a time.</summary>
public sealed class UpdateTests : IDisposable
{
    private static readonly string Server = StubSite.Folder;
    private readonly string game = Directory.CreateTempSubdirectory("welsavio-game-").FullName;

    public UpdateTests()
    {
        Directory.Delete(Server, true);
        Directory.CreateDirectory(Server);
    }

    /// <summary>
    /// Only the game folder is removed here; the served folder is emptied by the next test's
    /// constructor.
    /// </summary>
    public void Dispose() => Directory.Delete(game, true);

    private static void Write(string path, string text)
    {
        var full = Path.Combine(Server, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private static void Serve(params string[] paths)
    {
        // The text "first " plus the path makes each file 6 bytes longer than its path, which
        // gives the sizes the release test expects.
        foreach (var path in paths) Write(path, "first " + path);
    }

    /// <summary>
    /// Sorted lines of relative path and text, so two folders compare equal only when they hold the
    /// same files with the same contents.
    /// </summary>
    private static string[] Snapshot(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order()
            .Select(file => Path.GetRelativePath(folder, file) + ": " + File.ReadAllText(file)).ToArray();

    private static async Task PrepareAsync(string folder, Reports progress, CancellationToken cancellation = default) =>
        await ClientUpdater.PrepareAsync(await ClientUpdater.ReadReleaseAsync(cancellation), folder, progress, cancellation);

    /// <summary>
    /// Records every report and can call a hook from inside it, which the cancel test uses to
    /// cancel mid-download.
    /// </summary>
    private sealed class Reports(Action<UpdateProgress>? seen = null) : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            Add(value);
            seen?.Invoke(value);
        }
    }

    [Fact]
    public async Task ReadsTheVersionAndEveryFileOfTheRelease()
    {
        Serve(ClientUpdater.Executable, "data/things/sprites.spr", "data/my map.otbm", "modules/game/game.lua");

        var release = await ClientUpdater.ReadReleaseAsync(CancellationToken.None);

        Assert.Equal(StubSite.Version, release.Version);
        // For example, "data/my map.otbm" has 16 characters, so its file holds 22 bytes.
        Assert.Equal(["data/my map.otbm: 22", "data/things/sprites.spr: 29", "modules/game/game.lua: 27", "otclient_dx_x64.exe: 25"],
            release.Files.Select(file => $"{file.Path}: {file.Size}").Order());
    }

    [Fact]
    public async Task FreshInstallTakesTheArchive()
    {
        Serve(ClientUpdater.Executable, "data/things/sprites.spr", "data/my map.otbm");
        var progress = new Reports();

        await PrepareAsync(game, progress);

        Assert.Contains(progress, p => p.Phase == UpdatePhase.Downloading);
        // With an empty game folder the archive is downloaded, and the result must match the
        // served folder file for file.
        Assert.Equal(Snapshot(Server), Snapshot(game));
    }

    [Fact]
    public async Task UpdateFetchesTheChangedFileAlone()
    {
        Serve(ClientUpdater.Executable, "data/things/sprites.spr", "data/my map.otbm");
        await PrepareAsync(game, new Reports());
        Write("data/my map.otbm", "second map");
        var progress = new Reports();

        await PrepareAsync(game, progress);

        Assert.DoesNotContain(progress, p => p.Phase == UpdatePhase.Downloading);
        // Distinct, since one file may be reported several times while it is updated.
        Assert.Equal(["data/my map.otbm"], progress.Where(p => p.Phase == UpdatePhase.Updating && p.File is not null).Select(p => p.File).Distinct());
        Assert.Equal(Snapshot(Server), Snapshot(game));
    }

    [Fact]
    public async Task CancelDuringTheDownloadLeavesTheGameFolderAsItWas()
    {
        Serve(ClientUpdater.Executable);
        // 3 MiB of random bytes, which deflate can't shrink, so the download is still running when
        // the first report with progress arrives.
        File.WriteAllBytes(Path.Combine(Server, "things.dat"), RandomNumberGenerator.GetBytes(3 * 1_048_576));
        using var cancellation = new CancellationTokenSource();
        var progress = new Reports(p => { if (p.Phase == UpdatePhase.Downloading && p.Completed > 0) cancellation.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PrepareAsync(game, progress, cancellation.Token));

        Assert.Contains(progress, p => p.Phase == UpdatePhase.Downloading && p.Completed > 0);
        // Nothing from the partly downloaded archive may reach the game folder.
        Assert.Empty(Snapshot(game));
    }

    [Theory]
    [InlineData(new[] { "data/things.dat" }, "W manifeście brakuje pliku gry.")]
    [InlineData(new[] { ClientUpdater.Executable, "data/CON.txt" }, "Manifest zawiera nieprawidłową listę plików.")]
    [InlineData(new string[0], "Manifest WelsaVio ma nieobsługiwany format.")]
    public async Task RefusedManifestsSayWhy(string[] paths, string message)
    {
        // With an empty array the served folder is empty, so the manifest lists no files.
        Serve(paths);

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdater.ReadReleaseAsync(CancellationToken.None));

        Assert.Equal(message, refused.Message);
    }

    [Fact]
    public async Task FileChangedAfterTheManifestFailsVerification()
    {
        Serve(ClientUpdater.Executable, "data/things/sprites.spr", "data/my map.otbm");
        await PrepareAsync(game, new Reports());
        var installed = Snapshot(game);
        Write("data/my map.otbm", "second map");
        var release = await ClientUpdater.ReadReleaseAsync(CancellationToken.None);
        // "second map" and "third map!" both have 10 characters, so the size in the release still
        // matches and only the SHA-256 check can catch the change.
        Write("data/my map.otbm", "third map!");

        await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdater.PrepareAsync(release, game, new Reports(), CancellationToken.None));

        // A failed verification leaves the files installed earlier untouched.
        Assert.Equal(installed, Snapshot(game));
    }
}
