namespace BridgeTray;

/// <summary>
/// Tray configuration — the Windows mirror of the reference Electron tray's
/// tray-config.ts (state dir, ports, agent endpoint, runtime-tree discovery).
/// </summary>
internal static class Config
{
    // Profile (same contract as packages/agent/tray/tray-config.ts). "default" = the
    // default *host* posture; anything else (or BRIDGE_PROFILE) = an ISOLATED second
    // server's whole sandbox.
    private static string? profile;

    /// <summary>
    /// Resolved once and cached for the process lifetime, so a change to BRIDGE_PROFILE or the
    /// profile file takes effect only after restart. Every state dir, port and service name below
    /// derives from this value.
    /// </summary>
    public static string Profile => profile ??= ResolveProfile();

    private static string ResolveProfile()
    {
        // Precedence is the environment variable, then a "profile" file beside the exe, then
        // "default". Whitespace-only values at either source count as unset, and both are trimmed.
        var env = Environment.GetEnvironmentVariable("BRIDGE_PROFILE");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        // An unreadable profile file is treated like a missing one, so the tray still starts under
        // the default profile.
        try
        {
            var dataFile = Path.Combine(AppContext.BaseDirectory, "profile");
            if (File.Exists(dataFile))
            {
                var onDisk = File.ReadAllText(dataFile).Trim();
                if (onDisk.Length > 0)
                {
                    return onDisk;
                }
            }
        }
        catch
        {
            // fall through
        }

        return "default";
    }

    /// "default" is the byte-for-byte host posture; anything else is for running
    /// a fully independent second server profile alongside the host.
    public static bool IsDevProfile => Profile != "default";

    /// Profile-suffixed named resources (pipes, services, tasks). Empty for the
    /// default profile.
    public static string ProfileSuffix => IsDevProfile ? Profile : "";

    /// Tray store outside OneDrive/Documents/script-synced state (docs/dev-environment.md).
    public static string TrayStateDir => IsDevProfile
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bridge", Profile)
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bridge");

    /// Listener-port offset: dev profiles add +100 to every host/local listener so
    /// a second server profile cannot collide with the host's (docs/multi-slot.md).
    public static int PortOffset => IsDevProfile ? 100 : 0;

    /// The hosted (api+socks→node) server's local state directory — slot 0 is the
    /// per-profile root (or BRIDGE_STATE_DIR); slot N>0 is the sibling `.N` copy.
    public static string ServerStateDir => ServerStateDirFor(0);

    public static string ServerStateDirFor(int slot)
    {
        // BRIDGE_STATE_DIR replaces the whole per-profile path, Profile included, so two profiles
        // sharing this variable also share state.
        var env = Environment.GetEnvironmentVariable("BRIDGE_STATE_DIR");
        var baseDir = !string.IsNullOrEmpty(env)
            ? env
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Bridge",
                "server",
                Profile);
        // Slot N>0 appends ".N" to the base rather than nesting under it. For example, slot 2
        // gives "<base>.2" beside "<base>", so removing one slot never touches another.
        return slot != 0 ? $"{baseDir}.{slot}" : baseDir;
    }

    /// The installed server bundle (tray publish puts its own server under server/).
    public static string? BundledServerDir
    {
        get
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "server");
            // The exe's presence is what marks a bundle. An empty or partial server folder yields
            // null.
            return File.Exists(Path.Combine(dir, "bridge-server.exe")) ? dir : null;
        }
    }

    /// Named-pipe name (docs/agent-transport.md): "bridge-agent-{user}" under the
    /// installed default (unsuffixed — the default pipe never changes), with a
    /// PROFILE-STABLE suffix for a named profile
    /// (`bridge-agent-<user>-<4>`). AGENT_SOCKET overrides it.
    public static string AgentPipeName
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("AGENT_SOCKET");
            if (!string.IsNullOrEmpty(overridden))
            {
                // AGENT_SOCKET may be a full pipe path or a bare name. The prefix is removed
                // case-insensitively so both forms give the bare name that pipe APIs expect.
                const string prefix = @"\\.\pipe\";
                return overridden.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? overridden[prefix.Length..]
                    : overridden;
            }

            // Only the first four characters of a named profile are used. For example, profile
            // "staging" gives "bridge-agent-<user>-stag", and a profile shorter than four
            // characters is used whole.
            var suffix = IsDevProfile ? "-" + Profile[..Math.Min(4, Profile.Length)] : "";
            return $"bridge-agent-{Environment.UserName}{suffix}";
        }
    }

    /// The onboarding API port (docs/desktop-lifecycle.md). Precedence: env, the
    /// pref, then the profile's OWN default (8801 default, 8901 dev).
    public static int OnboardingPort
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("BRIDGE_ONBOARD_PORT");
            // A non-numeric, zero or negative env value is ignored, and resolution falls through
            // to the pref.
            if (int.TryParse(env, out var ep) && ep > 0)
            {
                return ep;
            }

            // 8801 + PortOffset gives 8801 for the default profile and 8901 for a dev profile. A
            // stored pref of zero or less is ignored the same way as the env value.
            return prefs.onboardingPort is > 0 ? prefs.onboardingPort.Value : 8801 + PortOffset;
        }
    }

    /// Repo root — source-checkout convention. Env > pref > cwd auto-detect.
    public static string RepoRoot
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("BRIDGE_REPO_ROOT");
            if (!string.IsNullOrEmpty(env))
            {
                return env;
            }

            if (!string.IsNullOrEmpty(prefs.repoRoot))
            {
                return prefs.repoRoot;
            }

            // Falls back to the working directory even when no workspace marker is found, so this
            // never returns null. The repo-relative lookups below then simply find no files.
            return DetectRepoRoot() ?? Directory.GetCurrentDirectory();
        }
    }

    /// The agent binary in a source checkout's Cargo target dir, or null.
    public static string? AgentDevBinary
    {
        get
        {
            var root = Path.Combine(RepoRoot, "target");
            // Release is tried before debug, so a stale release build wins over a newer debug
            // build.
            foreach (var profile in new[] { "release", "debug" })
            {
                var candidate = Path.Combine(root, profile, "bridge-agent.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// The bundled agent runtime inside an installed tray (agent/ beside the exe).
    public static string? BundledRuntimeDir
    {
        get
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "agent");
            return File.Exists(Path.Combine(dir, "bridge-agent.exe")) ? dir : null;
        }
    }

    /// The bundled desktop exe inside an installed tray (desktop/Bridge.exe), or
    /// null in a source checkout.
    public static string? BundledDesktopExe
    {
        get
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "desktop", "Bridge.exe");
            return File.Exists(exe) ? exe : null;
        }
    }

    /// The desktop binary in a source checkout's Cargo target dir, or null.
    public static string? DesktopDevBinary
    {
        get
        {
            var root = Path.Combine(RepoRoot, "packages", "desktop", "src-tauri", "target");
            foreach (var profile in new[] { "release", "debug" })
            {
                var candidate = Path.Combine(root, profile, "bridge-desktop.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// Command to spawn the desktop via the shell (dev cargo-watch loop).
    public static string DesktopLaunchCommand
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("BRIDGE_DESKTOP_LAUNCH_CMD");
            if (!string.IsNullOrEmpty(env))
            {
                return env;
            }

            if (!string.IsNullOrEmpty(prefs.desktopLaunchCommand))
            {
                return prefs.desktopLaunchCommand;
            }

            return "pnpm --filter @bridge/desktop dev";
        }
    }

    /// tailscaled.exe from tailscale-src/cmd/tailscaled (docs/tailnet-subsystem.md §1.1).
    public static string? TailscaledBinary => TailnetBinary("tailscaled.exe");

    /// bridge-tailnet.exe — the JSON-line sidecar client (packages/tailnet-client/).
    /// All three ship together in an installed tray (BridgeTray.csproj item globs).
    public static string? TailnetClientBinary => TailnetBinary("bridge-tailnet.exe");

    /// tailscale.exe — only the "Check Tailscale" diagnostic uses it.
    public static string? TailscaleBinary => TailnetBinary("tailscale.exe");

    /// The user tailnet client's per-profile state dir (slot 0).
    public static string TailnetServerStateDir => TailnetServerStateDirFor(0);

    public static string TailnetServerStateDirFor(int slot)
    {
        var env = Environment.GetEnvironmentVariable("BRIDGE_TAILNET_SERVER_STATE_DIR");
        var baseDir = !string.IsNullOrEmpty(env)
            ? env
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Bridge",
                "tailnet-server",
                Profile);
        // Slot N>0 is never created here, unlike slot 0.
        if (slot != 0)
        {
            return $"{baseDir}.{slot}";
        }

        // The directory is created only for the computed default. An overridden path is left for
        // its owner to create.
        if (string.IsNullOrEmpty(env))
        {
            // Slot 0's host-local identity outlives a server path pair being removed.
            Directory.CreateDirectory(baseDir);
        }

        return baseDir;
    }

    /// A hosted server's paired ports for a slot. Slot 0 keeps the historical
    /// layout; each additional slot owns a disjoint block of ten ports
    /// (range table: docs/multi-slot.md), so two hosted servers never
    /// collide on a listener or an admitted (tailscale0, port) input rule.
    public static HostedPorts HostedPortsFor(int slot)
    {
        if (slot == 0)
        {
            // Slot 0 uses 2660/2661/2662 plus the server port 2687, each shifted by PortOffset, so
            // a dev profile gets 2760/2761/2762/2787. PORT replaces only the server port, and only
            // when it parses as a positive integer.
            var server = 2687 + PortOffset;
            if (int.TryParse(Environment.GetEnvironmentVariable("PORT"), out var p) && p > 0)
            {
                server = p;
            }

            return new HostedPorts(
                Headscale: 2660 + PortOffset,
                Sidecar: 2661 + PortOffset,
                Socks: 2662 + PortOffset,
                Server: server,
                WebPort: true);
        }

        // N>=1: Headscale/Sidecar/Socks = base+0/1/2, the live Server port base+7.
        var baseOffset = 2800 + PortOffset + 10 * (slot - 1);
        return new HostedPorts(
            Headscale: baseOffset + 0,
            Sidecar: baseOffset + 1,
            Socks: baseOffset + 2,
            Server: baseOffset + 7,
            WebPort: false);
    }

    /// A hosted server's paired listeners — fixed historically, slot-derived now
    /// (`Config.HostedPortsFor`). Both slots derive from `Config.Profile`
    /// (docs/multi-slot.md).
    public sealed record HostedPorts(
        int Headscale,
        int Sidecar,
        int Socks,
        int Server,
        bool WebPort)
    {
        /// Inbound delivery admits ONLY these Tailscale-side destination ports
        /// (fail-closed): the web port 5173 when enabled, plus the server port.
        /// Everything else stays dark.
        public int[] Admitted => WebPort ? [5173, this.Server] : [this.Server];
    }

    /// The user tailnet client's Headscale control server (bundled build).
    public static string? HeadscaleBinary => RuntimeBinary("headscale.exe");

    /// Prefers the embedded C# tsnet sidecar from a bundled runtime directory;
    /// falls back to the repo checkout output.
    public static string? TailnetSidecarBinary
    {
        get
        {
            // Falls back to the repo's tailnet-sidecar output only when RuntimeBinary finds
            // nothing in the bundle or the runtime export.
            var embeddedCs = RuntimeBinary("tailnet-sidecar.exe");
            if (embeddedCs != null)
            {
                return embeddedCs;
            }

            var repoCs = Path.Combine(RepoRoot, "packages", "tailnet-sidecar", "tailnet-sidecar.exe");
            return File.Exists(repoCs) ? repoCs : null;
        }
    }

    /// A tailnet binary: the bundled agent runtime wins; else the repo checkout's
    /// pnpm dev-export (packages/tailnet-client/).
    private static string? TailnetBinary(string name)
    {
        // The bundled runtime and packages/agent/runtime are both tried before
        // packages/tailnet-client.
        var runtime = RuntimeBinary(name);
        if (runtime != null)
        {
            return runtime;
        }

        var repo = Path.Combine(RepoRoot, "packages", "tailnet-client", name);
        return File.Exists(repo) ? repo : null;
    }

    /// A runtime binary: the bundled agent runtime wins; else the repo checkout's
    /// exported `packages/agent/runtime/` directory.
    private static string? RuntimeBinary(string name)
    {
        // A bundle that lacks this particular file falls through to the repo copy instead of
        // returning null.
        var bundled = BundledRuntimeDir;
        if (bundled != null)
        {
            var candidate = Path.Combine(bundled, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var repo = Path.Combine(RepoRoot, "packages", "agent", "runtime", name);
        return File.Exists(repo) ? repo : null;
    }

    /// Where tailnet state lives: the tray state dir.
    public static string TailnetStateDir => Path.Combine(TrayStateDir, "tailnet");

    /// Where the scheduled task keeps tailscaled state. Dev profiles get a
    /// profile-suffixed root so two isolated tailnets never share one state
    /// (docs/multi-slot.md).
    public static string TailnetServiceStateDir => IsDevProfile
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Bridge",
            Profile,
            "tailnet")
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Bridge",
            "tailnet");

    /// The supervising Windows service name: the bare "BridgeTailscaled" under
    /// the default profile -- unchanged, so an installed host keeps its service --
    /// and "BridgeTailscaled" + Capitalise(Profile) otherwise, so a dev install
    /// never fights the host's service.
    public static string TailnetServiceName => IsDevProfile
        ? "BridgeTailscaled" + Capitalise(Profile)
        : "BridgeTailscaled";

    /// <summary>
    /// Only the first character is upper-cased. For example, "dev" gives service name
    /// "BridgeTailscaledDev".
    /// </summary>
    private static string Capitalise(string value)
    {
        return value.Length == 0
            ? value
            : char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// The supervising Windows service host exe: next to the running tray itself,
    /// else under the repo checkout's windows-service build output.
    public static string? TailnetServiceBinary
    {
        get
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "BridgeTailnetService.exe");
            if (File.Exists(beside))
            {
                return beside;
            }

            // Release is tried before Debug. Both the folder casing and the net8.0-windows segment
            // must match the service project's build output.
            foreach (var profile in new[] { "Release", "Debug" })
            {
                var candidate = Path.Combine(
                    RepoRoot,
                    "packages",
                    "agent",
                    "tray",
                    "windows-service",
                    "bin",
                    profile,
                    "net8.0-windows",
                    "BridgeTailnetService.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// The fleet fingerprint this participant was enrolled under (reference
    /// tray-config.ts tailnetFingerprint).
    public static string TailnetFingerprint => prefs.tailnetFingerprint;

    public static void SaveTailnetFingerprint(string fingerprint)
    {
        // Written to disk before the in-memory copy is replaced. A failed write is swallowed, so
        // memory can be ahead of the file until the next successful save.
        var updated = prefs with { tailnetFingerprint = fingerprint };
        SavePrefs(updated);
        prefs = updated;
    }

    /// The configured update channel -- "stable" is the only other value.
    public static string UpdateChannel =>
        string.Equals(prefs.updateChannel, "canary", StringComparison.OrdinalIgnoreCase)
            ? "canary"
            : "stable";

    public static bool IsOnCanaryChannel => UpdateChannel == "canary";

    /// On by default. The hideServerList pref's only non-null value is true,
    /// written by the tray's own toggle.
    public static bool ShareServerList => prefs.hideServerList != true;

    public static void SaveShareServerList(bool share)
    {
        // hideServerList is stored as null rather than false when sharing, so a file written under
        // the default stays free of the key.
        var updated = new Prefs(prefs.trayPort, prefs.repoRoot, prefs.serverHost,
            prefs.desktopLaunchCommand, prefs.tailnetFingerprint,
            prefs.onboardingPort, prefs.updateChannel,
            hideServerList: share ? null : true,
            prefs.firstRunSetupDone,
            prefs.updatePendingSince, prefs.updatePendingFrom);
        SavePrefs(updated);
        prefs = updated;
    }

    public static bool FirstRunSetupDone => prefs.firstRunSetupDone == true;

    public static void MarkFirstRunSetupDone()
    {
        // Already set means no write, so repeated calls do not touch the file.
        if (FirstRunSetupDone)
        {
            return;
        }

        var updated = new Prefs(prefs.trayPort, prefs.repoRoot, prefs.serverHost,
            prefs.desktopLaunchCommand, prefs.tailnetFingerprint,
            prefs.onboardingPort, prefs.updateChannel, prefs.hideServerList,
            firstRunSetupDone: true,
            prefs.updatePendingSince, prefs.updatePendingFrom);
        SavePrefs(updated);
        prefs = updated;
    }

    /// The execution START of a downloaded update whose completion has not been
    /// confirmed. Only a stamp written by the CURRENTLY-RUNNING version counts.
    public static DateTime? UpdatePendingSince =>
        prefs.updatePendingSince is { } since && prefs.updatePendingFrom == Updater.CurrentVersion
            ? since
            : null;

    /// Stamps an update as pending execution. A no-op when an unresolved stamp
    /// is already present, so an update that keeps failing keeps its ORIGINAL
    /// start time.
    public static void MarkUpdatePending()
    {
        // Checks the version-filtered view, not the raw fields, so only the running version's own
        // stamp blocks a new one.
        if (UpdatePendingSince != null)
        {
            return;
        }

        var updated = new Prefs(prefs.trayPort, prefs.repoRoot, prefs.serverHost,
            prefs.desktopLaunchCommand, prefs.tailnetFingerprint,
            prefs.onboardingPort, prefs.updateChannel, prefs.hideServerList,
            prefs.firstRunSetupDone,
            updatePendingSince: DateTime.UtcNow, updatePendingFrom: Updater.CurrentVersion);
        SavePrefs(updated);
        prefs = updated;
    }

    /// A completed install resolves any stamp, whichever version started it.
    public static void ClearUpdatePending()
    {
        // Skips the write when both raw fields are already clear, regardless of which version
        // wrote them.
        if (prefs.updatePendingSince == null && prefs.updatePendingFrom == null)
        {
            return;
        }

        var updated = new Prefs(prefs.trayPort, prefs.repoRoot, prefs.serverHost,
            prefs.desktopLaunchCommand, prefs.tailnetFingerprint,
            prefs.onboardingPort, prefs.updateChannel, prefs.hideServerList,
            prefs.firstRunSetupDone)
        {
            updatePendingSince = null,
            updatePendingFrom = null
        };
        SavePrefs(updated);
        prefs = updated;
    }

    public static void SaveUpdateChannel(string channel)
    {
        // Any value other than a case-insensitive "canary" is stored as "stable".
        var normalized = string.Equals(channel, "canary", StringComparison.OrdinalIgnoreCase)
            ? "canary"
            : "stable";
        var updated = prefs with { updateChannel = normalized };
        SavePrefs(updated);
        prefs = updated;
    }

    /// Strict-parity reset (reference tray-config.ts resetPrefsKeepingChannel):
    /// fresh Prefs, keeping only the channel -- a bad config is dropped, never
    /// half-migrated.
    public static void ResetPrefsKeepingUpdateChannel(string channel)
    {
        // Every field, including the fingerprint and first-run flag, returns to null here.
        var updated = new Prefs(null, null, null, null, null);
        if (string.Equals(channel, "canary", StringComparison.OrdinalIgnoreCase))
        {
            updated = updated with { updateChannel = "canary" };
            SavePrefs(updated);
        }

        prefs = updated;
    }

    /// <summary>
    /// A missing, unreadable or malformed tray.json, or one holding JSON null, gives an all-null
    /// Prefs, so every getter falls back to its default.
    /// </summary>
    private static Prefs LoadPrefs()
    {
        try
        {
            var path = Path.Combine(TrayStateDir, "tray.json");
            if (File.Exists(path))
            {
                // Reading tray.json goes through TrayStateDir and therefore Profile, so the
                // profile is fixed by the first prefs load.
                return System.Text.Json.JsonSerializer.Deserialize<Prefs>(File.ReadAllText(path))
                    ?? new Prefs(null, null, null, null, null);
            }
        }
        catch
        {
            // fall through to defaults
        }

        return new Prefs(null, null, null, null, null);
    }

    private static void SavePrefs(Prefs updated)
    {
        try
        {
            // The directory is created first, so the first save on a fresh machine succeeds. Any
            // IO failure is swallowed and the caller still replaces its in-memory prefs.
            var dir = TrayStateDir;
            Directory.CreateDirectory(dir);
            File.WriteAllText(
                Path.Combine(dir, "tray.json"),
                System.Text.Json.JsonSerializer.Serialize(updated));
        }
        catch
        {
            // best effort
        }
    }

    /// Walks up from the exe directory, then the working directory, looking for
    /// the checkout's pnpm-workspace.yaml.
    private static string? DetectRepoRoot()
    {
        var starts = new List<string>();
        try
        {
            // The exe directory is searched before the working directory, so a build run from
            // inside a checkout finds its own workspace.
            var exeDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(exeDir))
            {
                starts.Add(exeDir);
            }
        }
        catch
        {
            // ignore
        }

        starts.Add(Directory.GetCurrentDirectory());

        foreach (var start in starts)
        {
            var dir = start;
            // Each start climbs at most 12 levels. The parent check stops at a drive root, where
            // GetParent returns null.
            for (var depth = 0; depth < 12; depth++)
            {
                if (File.Exists(Path.Combine(dir, "pnpm-workspace.yaml")))
                {
                    return dir;
                }

                var parent = Directory.GetParent(dir)?.FullName;
                if (parent == null || parent == dir)
                {
                    break;
                }

                dir = parent;
            }
        }

        return null;
    }

    /// <summary>
    /// Static field initializers run in textual order. This one runs after the profile field is set
    /// to null, so LoadPrefs resolves Profile fresh.
    /// </summary>
    private static Prefs prefs = LoadPrefs();

    private sealed record Prefs(
        int? trayPort,
        string? repoRoot,
        string? serverHost,
        string? desktopLaunchCommand,
        string? tailnetFingerprint,
        int? onboardingPort = null,
        string? updateChannel = null,
        bool? hideServerList = null,
        bool? firstRunSetupDone = null,
        DateTime? updatePendingSince = null,
        string? updatePendingFrom = null);

    /// The local runtime ceiling for hosted slots (docs/multi-slot.md).
    public const int MaxHostedSlot = 9;
}
