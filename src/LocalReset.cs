using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BridgeTray;

/// <summary>
/// Resetting puts this client back the way a fresh install is: no joined Bridges, nothing
/// the tray has written at runtime, and none of the hosted Bridge's state at its default
/// location.
/// </summary>
/// <remarks>
/// The list is explicit rather than a sweep for a reason. <c>rag</c>'s downloaded
/// embedding model is kept, so that directory is emptied around it rather than deleted.
///
/// Hosted server state is only deleted where it is the default, because a path an override
/// points at may be someone else's.
/// </remarks>
static class LocalReset
{
    // --- what is there to delete -------------------------------------------

    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    // Whether a directory is state a Bridge of ours would have put somewhere, rather than a
    // path someone pointed the application at.
    static bool IsDefaultLocation(string path)
    {
        // The separator is appended to both sides so a sibling such as "BridgeOld" does not pass
        // as inside "Bridge"; the comparison ignores case because Windows paths do.
        var root = Path.GetFullPath(Path.Combine(LocalAppData, "Bridge")) + Path.DirectorySeparatorChar;
        return (Path.GetFullPath(path) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    // Whether a directory is a profile's base, judged by the config files it holds rather
    // than by what its name looks like.
    static bool LooksLikeProfileBase(string dir) =>
        File.Exists(Path.Combine(dir, "servers.json")) ||
        File.Exists(Path.Combine(dir, "tray.json")) ||
        Directory.Exists(Path.Combine(dir, "tailnet"));

    /// <summary>
    /// Hosted marks entries that come from HostedTargets, so they can be told apart from the
    /// client's own state when listed.
    /// </summary>
    internal sealed record Target(string Path, string What, TargetKind Kind = TargetKind.Item, bool Hosted = false)
    {
        /// <summary>
        /// Only read for ContentsExcept targets: names of direct children, matched
        /// case-insensitively against the file name alone.
        /// </summary>
        public string[] Keep { get; init; } = Array.Empty<string>();
    }

    internal enum TargetKind
    {
        /// Remove this item entirely. The common case, so the default.
        Item,
        /// Empty the directory, leaving the named children in place. Used where one child is
        /// an irreplaceable download and the rest is state.
        ContentsExcept,
    }

    // Case-insensitive, so two spellings of the same path that differ only in case are one entry.
    static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The order here is the order Perform removes things in. Fixed entries come first so that the
    /// sweeps at the end can skip every path already listed.
    /// </summary>
    public static List<Target> Targets()
    {
        var tray = Config.TrayStateDir;
        var joined = Servers.BaseDir;

        var list = new List<Target>
        {
            new(Servers.StorePath, "The list of Bridges this machine has joined"),
            new(Config.TailnetStateDir, "This machine's tailnet client state for each Bridge"),
            new(Path.Combine(tray, "tray.json"), "Tray settings: the joined tailnet's fingerprint, overrides"),
            new(CrashLog.Path, "The tray's crash log"),
            // The whole log directory, rather than enumerating crashlog.txt, channel.txt and
            // whatever next. A new entry then does not need this list revisiting.
            new(LogFile.Directory, "Bridge's log files"),
            new(Path.Combine(tray, "agent-state.json"), "Shared folders and this machine's agent id"),
        };

        // `rag` holds a downloaded embedding model. Its contents are removed but for the
        // model directory, so the model does not have to be downloaded again.
        if (!Config.IsDevProfile)
        {
            // Lower-case "bridge" here, against "Bridge" elsewhere; the two resolve to one folder
            // on a case-insensitive file system.
            list.Add(new Target(Path.Combine(LocalAppData, "bridge", "rag"),
                "Search index (the downloaded embedding model is kept)",
                TargetKind.ContentsExcept) { Keep = new[] { "models" } });
        }

        // Every slot that has anything to lose. A slot is checked on what is in it rather
        // than whether it is counted, so a run that has shrunk does not leave a former
        // member's state behind. The first slot is always listed.
        for (var slot = 0; slot <= 9; ++slot)
        {
            // Slots 0 through 9, the same ten that HostedDataExists checks; changing one range
            // without the other makes the dialog and the reset disagree.
            if (slot == 0 || SlotHasData(slot)) list.AddRange(HostedTargets(slot));
        }

        list.Add(new Target(Path.Combine(LocalAppData, "com.bridge.desktop"),
            "The Bridge window's web storage (cached chats, local settings)"));

        // Whatever the list above left out in the tray's folder and the joined Bridges' folder.
        var covered = new HashSet<string>(list.Select(t => Path.GetFullPath(t.Path)), Cmp);
        // Sweep runs after the covered set is built, so a fixed entry is never listed a second
        // time as "Other Bridge state".
        list.AddRange(Sweep(tray, covered));
        // The joined folder's entries are not added to covered, so if it sits inside the tray
        // folder, or the tray folder inside it, a path may still appear twice; removing an
        // already-deleted path is harmless.
        list.AddRange(Sweep(joined, covered));
        return list;
    }

    // The hosted state one slot would use, where it is at its default location. Each is
    // gated separately because the server state and the control plane each have their own
    // override.
    public static List<Target> HostedTargets(int slot)
    {
        // Labels count from 1 for people, so slot 1 reads "Hosted Bridge 2".
        var label = slot == 0 ? "The hosted Bridge" : $"Hosted Bridge {slot + 1}";
        var list = new List<Target>();

        var server = Config.ServerStateDirFor(slot);
        if (IsDefaultLocation(server))
            list.Add(new(server, $"{label} server: its database, uploads and settings", Hosted: true));

        var plane = Config.TailnetServerStateDirFor(slot);
        if (IsDefaultLocation(plane))
            list.Add(new(plane, $"{label}'s tailnet control plane (Headscale) and its keys", Hosted: true));

        return list;
    }

    // The two on their own, for deciding what offering a reset is for rather than listing
    // what it would remove.
    public static bool SlotHasData(int slot) =>
        HasContent(Config.ServerStateDirFor(slot)) || HasContent(Config.TailnetServerStateDirFor(slot));

    /// <summary>
    /// Only targets at their default location that actually hold something; an override path is
    /// never offered even when full.
    /// </summary>
    public static List<Target> ExistingHosted(int slot) =>
        HostedTargets(slot).Where(t => HasContent(t.Path)).ToList();

    /// <summary>
    /// Remove one slot's hosted state, the control plane's owner claim first. Returns what
    /// could not be deleted.
    /// </summary>
    public static List<string> PerformHosted(int slot)
    {
        var failed = new List<string>();
        var plane = Config.TailnetServerStateDirFor(slot);
        var targets = HostedTargets(slot);
        // The claim is removed only when the control plane is one of this slot's targets, meaning
        // it is at its default location; an overridden plane's files are never touched.
        if (targets.Any(t => Cmp.Equals(Path.GetFullPath(t.Path), Path.GetFullPath(plane))))
        {
            // Deleted on its own first so that, if the directory removal below fails partway, the
            // owner claim is already gone.
            var claim = Path.Combine(plane, "owner-claimed");
            try { if (File.Exists(claim)) File.Delete(claim); }
            catch (Exception e) { failed.Add($"{claim}: {e.Message}"); }
        }
        foreach (var t in targets)
        {
            try
            {
                if (Directory.Exists(t.Path)) Directory.Delete(t.Path, recursive: true);
                else if (File.Exists(t.Path)) File.Delete(t.Path);
            }
            catch (Exception e) { failed.Add($"{t.Path}: {e.Message}"); }
        }
        return failed;
    }

    /// <summary>
    /// Bridge state that is not at a known name: whatever else is in the folder and not
    /// already covered.
    /// </summary>
    static List<Target> Sweep(string dir, HashSet<string> covered)
    {
        var found = new List<Target>();
        if (!Directory.Exists(dir)) return found;

        List<string> entries;
        // Sorted so the dialog lists entries in a stable order; an unreadable folder yields
        // nothing rather than failing the whole listing.
        try { entries = Directory.EnumerateFileSystemEntries(dir).OrderBy(e => e, Cmp).ToList(); }
        catch { return found; }

        foreach (var path in entries)
        {
            var full = Path.GetFullPath(path);
            if (covered.Contains(full)) continue;
            var name = Path.GetFileName(path);

            // A directory that is another profile's base, or hosted state and logs that are
            // listed by their own rules, is left alone.
            if (!Config.IsDevProfile && Directory.Exists(path) &&
                (Cmp.Equals(name, "server") || Cmp.Equals(name, "tailnet-server") ||
                 Cmp.Equals(name, "logs") || Cmp.Equals(name, "rag") || LooksLikeProfileBase(path)))
            {
                continue;
            }

            found.Add(new(path, "Other Bridge state"));
        }
        return found;
    }

    // Whether there is anything behind a path to lose. A dialog that offers to remove state
    // it cannot see is noise, so a clean machine must not be told it has Bridge data.
    static bool HasContent(string path)
    {
        // Any file counts, even an empty one.
        if (File.Exists(path)) return true;
        try { return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any(); }
        catch { return true; } // Cannot look, so the honest answer for a dialog is "there might be"
    }

    /// <summary>What would actually go, with an empty directory the same as an absent one.</summary>
    public static List<Target> Existing() => Targets().Where(t =>
        t.Kind == TargetKind.ContentsExcept
            ? Directory.Exists(t.Path) && Directory.EnumerateFileSystemEntries(t.Path).Any(e => !t.Keep.Contains(Path.GetFileName(e), Cmp))
            : HasContent(t.Path)).ToList();

    // Whether any Bridge this machine hosts has state to remove.
    public static bool HostedDataExists =>
        Enumerable.Range(0, 10).Any(SlotHasData);

    /// <summary>What is left behind whatever the above says, and what to do about each.</summary>
    public static List<string> KeptNotes()
    {
        var notes = new List<string>
        {
            $"The update channel this install follows (currently {Config.UpdateChannel}).",
            "Records on the Bridges this machine joined. They still list it as a device until someone removes it under Org / Users.",
            // These belong to the Windows service, so deleting them needs administrative rights.
            $"tailscaled's node identities under {Config.TailnetServiceStateDir}. They belong to the Windows service and need administrator rights to delete. They are no longer used: rejoining a Bridge creates a new one.",
            "The window's web storage is shared by every Bridge install on this PC, so a dev install signed into the window is signed out too.",
        };
        // An overridden location is never deleted, so it is named here to tell the user it
        // survives the reset.
        if (!IsDefaultLocation(Config.ServerStateDir))
            notes.Add($"The server state at {Config.ServerStateDir}, which BRIDGE_STATE_DIR points at.");
        if (!IsDefaultLocation(Config.TailnetServerStateDir))
            notes.Add($"The control-plane state at {Config.TailnetServerStateDir}, which an override points at.");
        return notes;
    }

    // --- performing it ------------------------------------------------------

    /// <summary>
    /// Empty the list of joined Bridges. The file is written as an empty list rather than
    /// deleted.
    /// </summary>
    public static void ClearDescriptor()
    {
        try
        {
            var dir = Path.GetDirectoryName(Servers.DescriptorPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // "[]" leaves a valid empty list for any reader, where a missing file would be a
            // separate case to handle.
            File.WriteAllText(Servers.DescriptorPath, "[]");
        }
        catch (Exception e)
        {
            CrashLog.Record("Reset (descriptor)", e);
        }
    }

    public static List<string> Perform()
    {
        var failures = new List<string>();
        void Remove(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) { failures.Add($"{path}: {e.Message}"); }
        }

        // Captured now because clearing the preferences below is what names the value to put
        // back, and the channel is something the user chose rather than something a reset
        // should reset.
        var channel = Config.UpdateChannel;

        foreach (var target in Targets())
        {
            if (target.Kind == TargetKind.ContentsExcept)
            {
                // Empty the directory rather than deleting it, so the kept children are still
                // there afterwards.
                if (Directory.Exists(target.Path))
                {
                    // ToList takes a snapshot first, because deleting while the enumeration is
                    // live would change the directory being read.
                    foreach (var entry in Directory.EnumerateFileSystemEntries(target.Path).ToList())
                        if (!target.Keep.Contains(Path.GetFileName(entry), Cmp)) Remove(entry);
                }
                continue;
            }
            // Remove skips paths that no longer exist, so a target nested inside one already
            // deleted costs nothing.
            Remove(target.Path);
        }

        // The preferences go with the rest; the update channel is the one entry kept.
        Config.ResetPrefsKeepingUpdateChannel(channel);

        // Folders this product creates, removed only when nothing is left in them: a child
        // still in use is not ours to remove.
        foreach (var stale in new[]
        {
            Path.Combine(LocalAppData, "Bridge", "server"),
            Path.Combine(LocalAppData, "Bridge", "tailnet-server"),
            Servers.BaseDir,
            Config.TrayStateDir,
        })
        {
            // Non-recursive delete, so this only ever removes an empty folder; a race that fills
            // it just throws and is ignored.
            try { if (Directory.Exists(stale) && !Directory.EnumerateFileSystemEntries(stale).Any()) Directory.Delete(stale); }
            catch { /* leave it */ }
        }
        return failures;
    }

    /// <summary>
    /// After a reset the tray starts itself again. Skipped when there is no executable to
    /// relaunch -- a dev run under `dotnet` -- because exiting then would be a loss with
    /// nothing behind it.
    /// </summary>
    public static bool ScheduleRelaunch()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) ||
            Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Under dotnet.exe the process path is the host rather than the app, and relaunching
            // it would start nothing useful.
            return false;
        }
        try
        {
            // Waiting here rather than relaunching at once, so the single-instance mutex
            // the exit below releases has been released by the time the new copy asks.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = $"/c ping -n 3 127.0.0.1 >nul & start \"\" \"{exe}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // True means the caller should now exit: the relaunch depends on this process going
            // away within the wait.
            return true;
        }
        catch (Exception e)
        {
            CrashLog.Record("Reset (relaunch)", e);
            return false;
        }
    }
}
