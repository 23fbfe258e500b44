using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BridgeTray;

/// <summary>
/// Signed auto-update through WinSparkle. It checks the appcast on startup and
/// then once an hour. A downloaded installer is held while the agent is busy
/// and started once the agent is idle.
/// </summary>
sealed class Updater
{
    const string Dll = "WinSparkle.dll";

    /// <summary>
    /// Signatures mirror WinSparkle's C callbacks; Cdecl must match how the DLL calls them back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int CanShutdownCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ShutdownRequestCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void DidFindUpdateCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ErrorCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void DidNotFindUpdateCallback();

    /// <summary>
    /// The installer path arrives as a wide string, so Unicode marshalling and LPWStr must stay
    /// paired.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int RunInstallerCallback([MarshalAs(UnmanagedType.LPWStr)] string installerPath);

    // The callbacks must stay referenced for the whole time they're registered.
    // Otherwise the marshalled thunk can be garbage-collected and WinSparkle
    // then calls a dead function pointer.
    static CanShutdownCallback canShutdownThunk;
    static ShutdownRequestCallback shutdownRequestThunk;
    static DidFindUpdateCallback didFindUpdateThunk;
    static ErrorCallback errorThunk;
    static RunInstallerCallback runInstallerThunk;
    static DidNotFindUpdateCallback didNotFindUpdateThunk;

    // Automatic checks recur once an hour.
    const int CheckIntervalSeconds = 3600;

    readonly SynchronizationContext uiContext;
    readonly Action onShutdownRequested;
    readonly Action<string> onUpdateFound;
    readonly Action<string> onError;
    bool started;
    bool shuttingDownForUpdate;

    // A downloaded installer is held here until the agent is idle, instead of
    // firing a UAC prompt the user did not ask for. Guarded by `postponeGate`.
    readonly object postponeGate = new();
    string postponedInstaller;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_init();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_cleanup();
    /// <summary>
    /// Appcast URL and key are passed as narrow strings, unlike the app details below, which go as
    /// wide strings.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern void win_sparkle_set_appcast_url(string url);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern int win_sparkle_set_eddsa_public_key(string publicKey);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    static extern void win_sparkle_set_app_details(string companyName, string appName, string appVersion);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_automatic_check_for_updates(int state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_update_check_interval(int interval);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_check_update_with_ui();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_check_update_without_ui();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_shutdown_request_callback(ShutdownRequestCallback callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_did_find_update_callback(DidFindUpdateCallback callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_error_callback(ErrorCallback callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_did_not_find_update_callback(DidNotFindUpdateCallback callback);
    // Registered: when an update is ready, WinSparkle calls this with the
    // downloaded installer and waits for the result instead of running it.
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void win_sparkle_set_user_run_installer_callback(RunInstallerCallback callback);

    /// <summary>
    /// Auto-update needs a non-dev profile, a feed and a signing key; any one missing disables
    /// Start entirely.
    /// </summary>
    public static bool IsAvailable =>
        !Config.IsDevProfile &&
        !string.IsNullOrEmpty(UpdateConfig.FeedUrl) &&
        !string.IsNullOrEmpty(UpdateConfig.PublicEdKey);

    static string ResolveCurrentVersion()
    {
        // An environment override wins over the version file and the built-in constant.
        var injected = Environment.GetEnvironmentVariable("BRIDGE_TRAY_VERSION");
        if (!string.IsNullOrWhiteSpace(injected))
            return injected.Trim();
        try
        {
            var versionFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bridge",
                Config.IsDevProfile ? $"version-{Config.ProfileSuffix}" : "version");
            if (System.IO.File.Exists(versionFile))
            {
                var text = System.IO.File.ReadAllText(versionFile).Trim();
                // Only a short file starting with a digit is trusted as a version; an empty or
                // garbled file falls through to the built-in constant.
                if (text.Length > 0 && text.Length <= 64 && char.IsDigit(text[0]))
                    return text;
            }
        }
        catch { }
        return UpdateConfig.Version;
    }

    static string ResolveBuildCommit()
    {
        var injected = Environment.GetEnvironmentVariable("BRIDGE_TRAY_BUILD_COMMIT");
        if (!string.IsNullOrWhiteSpace(injected))
            return injected.Trim();
        return UpdateConfig.BuildCommit;
    }

    /// <summary>
    /// Resolved once per process; a version file written later is not seen until restart.
    /// </summary>
    public static string CurrentVersion { get; } = ResolveCurrentVersion();
    public static string BuildCommit { get; } = ResolveBuildCommit();
    /// <summary>
    /// With an empty commit the display is just the version, e.g. "0.1.80"; with commit "abc" it
    /// becomes "0.1.80-abc".
    /// </summary>
    public static string DisplayVersion =>
        (string.IsNullOrEmpty(BuildCommit) ? CurrentVersion : $"{CurrentVersion}-{BuildCommit}") + (IsDevFlavor ? " (dev)" : "");

    public static bool IsDevFlavor => false;

    /// <summary>
    /// Canary falls back to the stable feed when no canary URL is configured.
    /// </summary>
    public static string ActiveFeedUrl =>
        Config.IsOnCanaryChannel && !string.IsNullOrEmpty(UpdateConfig.CanaryFeedUrl)
            ? UpdateConfig.CanaryFeedUrl
            : UpdateConfig.FeedUrl;

    /// <summary>How long an update may stay pending before it counts as stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    public bool UpdatePending { get; private set; }

    public Action OnStateChanged { get; set; }

    public UpdateLevel Level
    {
        get
        {
            // A held installer counts as pending even if UpdatePending was cleared.
            if (!UpdatePending && !IsAwaitingIdle)
                return UpdateLevel.None;
            // Staleness is measured from the persisted pending time, so it survives restarts; with
            // no timestamp the level stays Available.
            return Config.UpdatePendingSince is DateTime since && DateTime.UtcNow - since >= StaleAfter
                ? UpdateLevel.Stale
                : UpdateLevel.Available;
        }
    }

    void NoteUpdateFound()
    {
        UpdatePending = true;
        Config.MarkUpdatePending();
        OnStateChanged?.Invoke();
    }

    public Func<bool> IsAgentBusy { get; set; }

    public bool IsAwaitingIdle
    {
        get
        {
            lock (postponeGate)
                return postponedInstaller is not null;
        }
    }

    /// <summary>
    /// uiContext may be null, in which case callbacks run on WinSparkle's thread directly.
    /// </summary>
    public Updater(
        SynchronizationContext uiContext,
        Action onShutdownRequested,
        Action<string> onUpdateFound,
        Action<string> onError)
    {
        this.uiContext = uiContext;
        this.onShutdownRequested = onShutdownRequested;
        this.onUpdateFound = onUpdateFound;
        this.onError = onError;
    }

    public void Start()
    {
        // Start is a no-op when unavailable or already started, so repeated calls do not
        // re-register callbacks.
        if (!IsAvailable || started)
            return;

        try
        {
            win_sparkle_set_appcast_url(ActiveFeedUrl);
            // A rejected key aborts before init, leaving started false so every later call is a
            // no-op.
            if (win_sparkle_set_eddsa_public_key(UpdateConfig.PublicEdKey) != 1)
            {
                onError("Update signing key is invalid; auto-update is disabled.");
                return;
            }
            win_sparkle_set_app_details("Bridge", "Bridge Tray", CurrentVersion);
            win_sparkle_set_automatic_check_for_updates(1);
            win_sparkle_set_update_check_interval(CheckIntervalSeconds);

            // Always allows shutdown; holding back a busy agent is done in RunInstaller instead.
            canShutdownThunk = () => 1;
            // WinSparkle invokes these on its own thread, so every state change is posted to the
            // UI context.
            shutdownRequestThunk = () =>
            {
                Post(() =>
                {
                    shuttingDownForUpdate = true;
                    AgentClient.AnnounceGoingAway("update");
                    onShutdownRequested();
                });
            };
            didFindUpdateThunk = () =>
            {
                Post(() =>
                {
                    // Surface the pending dot right away. WinSparkle's
                    // user_run_installer_callback only fires when the user
                    // clicks Install — until then nothing else marks the icon.
                    NoteUpdateFound();
                    onUpdateFound("A new version of Bridge Tray is available.");
                });
            };
            didNotFindUpdateThunk = () =>
            {
                Post(() =>
                {
                    UpdatePending = false;
                    Config.ClearUpdatePending();
                    OnStateChanged?.Invoke();
                });
            };
            errorThunk = () =>
            {
                Post(() => onError("The update check failed. See the update window for details."));
            };
            // Assigned to a static field before registration so the thunk outlives the native
            // reference.
            runInstallerThunk = RunInstaller;

            win_sparkle_set_can_shutdown_callback(canShutdownThunk);
            win_sparkle_set_shutdown_request_callback(shutdownRequestThunk);
            win_sparkle_set_did_find_update_callback(didFindUpdateThunk);
            win_sparkle_set_error_callback(errorThunk);
            win_sparkle_set_user_run_installer_callback(runInstallerThunk);
            // Older vendored WinSparkle builds may not export this symbol. Keep
            // tray startup alive if we ever ship a DLL without it.
            try { win_sparkle_set_did_not_find_update_callback(didNotFindUpdateThunk); }
            catch (EntryPointNotFoundException) { }

            // Callbacks and settings must be set before init, which starts WinSparkle's checking.
            win_sparkle_init();
            started = true;

            // A build can carry a pending update dot from the previous process.
            if (Config.UpdatePendingSince is not null)
            {
                // Seed the pending state but stay silent until the user takes an
                // explicit update action.
                UpdatePending = true;
                OnStateChanged?.Invoke();
            }
        }
        catch (DllNotFoundException)
        {
            // The DLL ships with release builds; a local dev build without it
            // simply runs without auto-update.
        }
        catch (EntryPointNotFoundException)
        {
            // Same, for an unexpected WinSparkle build.
        }
    }

    int RunInstaller(string installerPath)
    {
        bool busy;
        // A missing or throwing busy probe counts as idle, so the installer runs rather than being
        // held forever.
        try { busy = IsAgentBusy?.Invoke() ?? false; }
        catch { busy = false; }

        if (!busy)
            return 0; // idle — let WinSparkle run the installer now

        lock (postponeGate)
            postponedInstaller = installerPath;

        Post(() =>
        {
            NoteUpdateFound();
            onUpdateFound("Update ready — it will install when the agent is idle.");
        });
        return 1; // handled — WinSparkle will not run it
    }

    /// <summary>The agent's busy flag changed; once it is idle a held installer
    /// is started.</summary>
    public void AgentDidUpdateActivity(bool busy)
    {
        if (busy)
            return;
        RunHeldInstaller();
    }

    /// <summary>Structured update state.</summary>
    public Dictionary<string, object> Snapshot() => new()
    {
        ["available"] = IsAvailable && started,
        ["current"] = CurrentVersion,
        ["state"] = IsAwaitingIdle ? "awaiting_idle" : UpdatePending ? "available" : "idle",
        ["level"] = Level.ToString().ToLowerInvariant(),
    };

    /// <summary>Install now — held if busy unless forced; else check for updates.
    /// Returns non-null on failure.</summary>
    public string InstallNow(bool force)
    {
        if (!started)
            return "This build of Bridge does not update itself.";
        if (IsAwaitingIdle)
        {
            if (!force)
                return "The update is ready and will install as soon as the agent is idle.";
            RunHeldInstaller();
            return null;
        }
        CheckForUpdates();
        return null;
    }

    // Run the installer held behind `postponeGate`, if any.
    void RunHeldInstaller()
    {
        string path;
        lock (postponeGate)
        {
            // Taking and clearing the path under the lock ensures a held installer starts at most
            // once, even if idle and forced install race.
            path = postponedInstaller;
            postponedInstaller = null;
        }
        if (path is null)
            return;

        try
        {
            // UseShellExecute lets the installer trigger its own elevation prompt.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = UpdateConfig.InstallerArguments,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // On a launch failure the path is already cleared, so the update will not be retried
            // until WinSparkle delivers it again.
            onError($"The update could not be started: {ex.Message}");
            return;
        }

        // Mark the update shutdown before quitting so Stop skips the cleanup that could hang the
        // installer.
        shuttingDownForUpdate = true;
        AgentClient.AnnounceGoingAway("update");
        onShutdownRequested();
    }

    /// <summary>Manual check with WinSparkle's own UI.</summary>
    public void CheckForUpdates()
    {
        if (!started)
            return;
        // Cleared before the check; a found update sets it again through the callback.
        UpdatePending = false;
        try { win_sparkle_check_update_with_ui(); }
        catch (DllNotFoundException) { }
    }

    /// <summary>Switch Stable ↔ Canary. A changed channel clears any pending
    /// update from the previous channel and schedules an immediate re-check
    /// against the new feed.</summary>
    public void SetChannel(string channel)
    {
        // Same channel means no save, no state reset and no re-check.
        if (channel == Config.UpdateChannel)
            return;

        Config.SaveUpdateChannel(channel);
        UpdatePending = false;
        lock (postponeGate)
            postponedInstaller = null;
        Config.ClearUpdatePending();
        OnStateChanged?.Invoke();

        if (!started)
            return;
        try
        {
            // The feed URL is swapped before the silent check so it queries the new channel.
            win_sparkle_set_appcast_url(ActiveFeedUrl);
            win_sparkle_check_update_without_ui();
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    public void Stop()
    {
        if (!started)
            return;
        // Cleared first so repeated Stop calls do nothing.
        started = false;

        // When quit was caused by an update's installer closing the tray,
        // win_sparkle_cleanup() can deadlock WinSparkle's own thread and hang
        // the installer. Skip it in that path.
        if (shuttingDownForUpdate)
            return;

        try { win_sparkle_cleanup(); }
        catch (DllNotFoundException) { }
    }

    void Post(Action action)
    {
        if (uiContext is not null)
            uiContext.Post(_ => action(), null);
        else
            action();
    }
}
