namespace BridgeTray;

/// <summary>How the tray treats the pending-update state.</summary>
enum UpdateLevel
{
    /// <summary>
    /// Nothing pending and no installer held.
    /// </summary>
    None,
    /// <summary>An update exists.</summary>
    Available,
    /// <summary>Pending and still unapplied after the threshold.</summary>
    Stale,
}
