/*
 * Checks which relative paths ClientUpdater takes for files of the game folder, and that a path it
 * takes stays inside that folder.
 */
namespace WelsaVio.Launcher.Tests;

public class PathRulesTests
{
    [Theory]
    [InlineData("", false)]
    [InlineData("data//things.dat", false)]
    [InlineData("./things.dat", false)]
    [InlineData("../outside.dat", false)]
    [InlineData("data/things.", false)]
    [InlineData("data/things ", false)]
    [InlineData("CON", false)]
    [InlineData("data/nul.txt", false)]
    [InlineData("COM1.log", false)]
    [InlineData("LPT¹", false)]
    [InlineData(".welsavio-staging/things.dat", false)]
    [InlineData("data/.WELSAVIO-update.lock", false)]
    [InlineData("data/things/sprites.spr", true)]
    public void OnlyPlainPathsInsideTheGameFolderAreTaken(string path, bool taken)
    {
        var folder = Path.Combine(Path.GetTempPath(), "welsavio-game");
        Assert.Equal(taken, ClientUpdater.IsRelativePath(path));
        // SafePath is only called for taken paths and for paths that climb out with "..", which
        // must throw instead of resolving outside the folder. The folder is never created, so only
        // the path's text is tested.
        if (taken) Assert.StartsWith(folder, ClientUpdater.SafePath(folder, path));
        else if (path.StartsWith("..")) Assert.Throws<InvalidDataException>(() => ClientUpdater.SafePath(folder, path));
    }
}
