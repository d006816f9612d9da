namespace WelsaVio.Launcher;

/// <summary>
/// One content file of a release: its path, its exact byte size, and the SHA-256 of its bytes.
/// </summary>
internal record ReleaseFile(string Path, long Size, string Sha256);

/// <summary>
/// The baseline archive: its URL, exact byte size, and the SHA-256 of the archive itself.
/// </summary>
internal record ReleaseArchive(string Url, long Size, string Sha256);

/// <summary>
/// The release manifest: the latest release version, the minimum launcher version it needs, the base
/// URL for its files, the executable to start, the protocol number, its file list, and the baseline
/// archive for a fresh install.
/// </summary>
internal record Release(string Version, string MinimumLauncherVersion, string BaseUrl,
    string Executable, int Protocol, ReleaseFile[] Files, ReleaseArchive Archive);

/// <summary>
/// Progress of an update, for the launcher UI: the phase, the overall fraction of that phase, and
/// optionally the completed and total amounts and the file currently being handled.
/// </summary>
internal record UpdateProgress(UpdatePhase Phase, double Fraction, long Completed = 0, long Total = 0,
    string? File = null);
