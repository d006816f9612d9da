namespace WelsaVio.Launcher;

/// <summary>
/// Phase of the update process.
/// </summary>
internal enum UpdatePhase
{
    /// <summary>
    /// Checking is 0, so default(UpdatePhase) is Checking.
    /// </summary>
    Checking,

    Downloading,

    Updating,

    Verifying,

    Saving
}
