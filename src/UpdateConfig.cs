namespace BridgeTray;

/// <summary>Build-time updater settings: the appcast feeds, the public key that
/// verifies signed updates, the installer arguments and the built version.</summary>
static class UpdateConfig
{
    /// <summary>
    /// Stable feed; also the fallback when the canary feed is empty.
    /// </summary>
    public const string FeedUrl = "https://updates.example/appcast-windows.xml";
    public const string CanaryFeedUrl = "https://updates.example/appcast-windows-canary.xml";

    /// <summary>EdDSA public key (Base64) that verifies signed updates.</summary>
    public const string PublicEdKey = "r+ukkEfPlchqN6ogRv2LRLOmeJ+3oO8up3NiNK6R0n8=";

    // Arguments for a silent installer run.
    public const string InstallerArguments = "/SILENT /SP- /NOICONS";
    /// <summary>
    /// Used only when neither the environment variable nor a valid version file supplies a version.
    /// </summary>
    public const string Version = "0.1.80";
    public const string BuildCommit = "";
    public const string UpdateFlavor = "";
}
