using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace BridgeTray;

/// <summary>Single-instance bookkeeping for the tray itself, plus forwarding a clicked invite link to a running copy.
/// Two mutex levels:
/// - A per-session mutex (<c>Local\BridgeTray.&lt;profile&gt;</c>) collapses accidental double launches.
/// - A per-user mutex (<c>Global\BridgeTray.&lt;profile&gt;.&lt;sid&gt;</c>) keeps a user from ending up with
///   two trays per profile, even across sessions. When another session holds it, the new instance signals a per-user
///   quit event and waits for the old tray to let go; if it never does, the new tray starts alongside it.</summary>
internal static class SingleInstance
{
    /// <summary>
    /// Local\ names are scoped to the current Windows session, so this only catches a second launch
    /// in the same session.
    /// </summary>
    static string SessionMutexName => "Local\\BridgeTray." + Config.Profile;
    static string ShowEventName => "Local\\BridgeTray." + Config.Profile + ".show";
    /// <summary>
    /// Global\ plus the user's SID spans every session but stays per user, so two different users
    /// on one machine never collide.
    /// </summary>
    static string UserMutexName => "Global\\BridgeTray." + Config.Profile + "." + UserKey;
    static string QuitEventName => "Global\\BridgeTray." + Config.Profile + "." + UserKey + ".quit";

    static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(3); // ride out an old tray's graceful shutdown
    static readonly TimeSpan TakeoverWait = TimeSpan.FromSeconds(15); // ride out a tray finishing a graceful per-instance stop after quitting

    static Mutex? sessionMutex, userMutex;
    static bool ownsUserMutex;
    static EventWaitHandle? showEvent, quitEvent;
    static RegisteredWaitHandle? showRegistration, quitRegistration;
    static string? userKey;

    /// <summary>
    /// Falls back to the user name when the token has no SID; the result is cached so every name
    /// built from it stays identical.
    /// </summary>
    static string UserKey =>
        userKey ??= WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;

    /// <summary>Returns false if this session already has a tray running. If another session of the SAME user has one
    /// (the common Remote-Desktop-disconnect case), that tray is asked to quit so this instance can take over.</summary>
    public static bool TryAcquire()
    {
        try
        {
            // Waiting up to StartupGrace instead of failing at once lets a tray that is still
            // shutting down release the mutex to this launch.
            if (!AcquireOrWait(ref sessionMutex, SessionMutexName, StartupGrace)) return false; // double launch in this same session
        }
        catch (Exception ex) { CrashLog.Record("Single instance", ex); return true; }

        try
        {
            if (AcquireOrWait(ref userMutex, UserMutexName, StartupGrace)) { ownsUserMutex = true; return true; }

            LogFile.Named("tray").Append("another session of this user is running Bridge; asking it to quit so this session can take over");
            // If no tray has created the quit event yet, nothing is signalled, and the wait below
            // just runs out after TakeoverWait.
            SignalQuit(); // ask the other session's tray to quit, then wait for it to release the per-user mutex
            // Leaving ownsUserMutex false on timeout means ListenForQuitRequests does nothing, so
            // this tray can never be asked to quit in turn.
            if (Wait(userMutex, TakeoverWait)) { ownsUserMutex = true; return true; }

            CrashLog.Record("Single instance", "a tray in another session did not quit when asked; starting alongside it");
            return true;
        }
        catch (Exception ex) { CrashLog.Record("Single instance (per user)", ex); return true; }
    }

    static bool AcquireOrWait(ref Mutex? slot, string name, TimeSpan grace)
    {
        // The Mutex object is stored in the slot even when it isn't owned, so the later Wait on
        // userMutex still has a handle to wait on.
        slot = new Mutex(initiallyOwned: true, name, out bool owned);
        // Waiting on a mutex returns true only when it is acquired, which gives this instance
        // ownership the same as creating it owned.
        return owned || Wait(slot, grace);
    }

    static bool Wait(Mutex mutex, TimeSpan timeout)
    {
        try { return mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; } // a crashed owner left it abandoned - we own it now
    }

    static void SignalQuit()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(QuitEventName, out var evt))
                using (evt) evt.Set();
        }
        catch (Exception ex) { CrashLog.Record("Single instance (signal quit)", ex); }
    }

    /// <summary>Wakes the already-running tray's "open dashboard" action, if one is listening.</summary>
    public static void SignalExisting()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ShowEventName, out var evt))
                using (evt) evt.Set();
        }
        catch { }
    }

    /// <summary>Listens for dashboard-open requests from later launches.</summary>
    public static void ListenForShowRequests(Action onShow)
    {
        try
        {
            // The same name opens an existing event or creates a new one. Auto-reset means each
            // Set wakes the listener once.
            showEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowEventName);
            showRegistration = Register(showEvent, onShow, "show request");
        }
        catch (Exception ex) { CrashLog.Record("Single instance (listen)", ex); }
    }

    /// <summary>Per-user quit-request listener. Only meaningful when <see cref="ownsUserMutex"/> is true (a
    /// successful <see cref="TryAcquire"/> on both levels); calling it otherwise is a no-op for that reason. Auto-
    /// reset - each Set() wakes exactly one waiting tray to take things down gracefully.</summary>
    public static void ListenForQuitRequests(Action onQuit)
    {
        if (!ownsUserMutex) return;
        try
        {
            quitEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, QuitEventName);
            // The event may already exist and be signalled from a request aimed at an earlier
            // owner; without the Reset, this tray would quit as soon as it registered.
            quitEvent.Reset(); // a stale Set() left over from a previous owner - we DO own, so it's OK to drop it
            quitRegistration = Register(quitEvent, onQuit, "quit request");
        }
        catch (Exception ex) { CrashLog.Record("Single instance (listen for quit)", ex); }
    }

    /// <summary>
    /// Timeout -1 means the wait never times out, and executeOnlyOnce false keeps the wait
    /// registered after each signal.
    /// </summary>
    static RegisteredWaitHandle Register(EventWaitHandle handle, Action action, string what) =>
        ThreadPool.RegisterWaitForSingleObject(handle, (_, timedOut) =>
        {
            if (timedOut) return;
            try { action(); }
            catch (Exception ex) { CrashLog.Record("Single instance (" + what + ")", ex); }
        }, state: null, millisecondsTimeOutInterval: -1, executeOnlyOnce: false);

    // One-way, single-shot invite forward: a link clicked while this profile's tray is already running is handed
    // to THAT tray over a per-user named pipe instead of starting a second one.
    const int MaxInviteBytes = 4096;
    static string InvitePipeName => "BridgeTray." + Config.Profile + "." + UserKey + ".invite";

    public static bool SendInvite(string url)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(url);
        // The limit is on encoded UTF-8 bytes, not characters, to match the receiver's buffer of
        // MaxInviteBytes + 1.
        if (bytes.Length > MaxInviteBytes) return false;
        try
        {
            // CurrentUserOnly refuses to connect to a pipe created under a different user account.
            using var client = new NamedPipeClientStream(".", InvitePipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // One second is enough for a live receiver. When nothing is listening, this throws and
            // the method returns false.
            client.Connect(1000);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch { return false; } // no receiver / timed out / pipe hiccup - the caller falls back to starting normally
    }

    static CancellationTokenSource? inviteListenCts;

    /// <summary>Listens for invites handed over from later launches until <see cref="Stop"/> is called.</summary>
    public static void ListenForInvites(Action<string> onInvite)
    {
        inviteListenCts = new CancellationTokenSource();
        var ct = inviteListenCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // maxNumberOfServerInstances is 1, so senders are served one at a time and a
                    // fresh server is made for each pass of the loop.
                    using var server = new NamedPipeServerStream(InvitePipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Linked to ct, so stopping also ends a read that is still in progress.
                    readCts.CancelAfter(TimeSpan.FromSeconds(5)); // stop accepting, don't just wait, on a stalled/abandoned sender
                    var buffer = new byte[MaxInviteBytes + 1]; // +1 byte so "already full == too big" without ever buffering the payload itself
                    int total = 0;
                    // The loop stops at end of stream or once the buffer is full. A sender of 4097
                    // bytes or more fills all 4097, and the check below rejects it.
                    while (total < buffer.Length)
                    {
                        int read = await server.ReadAsync(buffer.AsMemory(total), readCts.Token).ConfigureAwait(false);
                        if (read == 0) break;
                        total += read;
                    }
                    // continue still disposes the server at the end of this scope, and the loop
                    // makes a new one.
                    if (total == 0 || total > MaxInviteBytes) continue; // nothing sent, or too large - ignore
                    var url = System.Text.Encoding.UTF8.GetString(buffer, 0, total).Trim();
                    try { onInvite(url); }
                    catch (Exception ex) { CrashLog.Record("Single instance (invite)", ex); }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    CrashLog.Record("Single instance (invite pipe)", ex);
                    // Back off rather than spin hot on a persistent pipe failure.
                    try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, ct);
    }

    public static void Stop()
    {
        try
        {
            // Listening stops at the next cancellation check or pending await; the pipe task is
            // not awaited here.
            inviteListenCts?.Cancel();
            inviteListenCts = null;
            // Unregister(null) does not wait for a callback that is already running before the
            // handle is disposed.
            showRegistration?.Unregister(null); showRegistration = null;
            showEvent?.Dispose(); showEvent = null;
            quitRegistration?.Unregister(null); quitRegistration = null;
            quitEvent?.Dispose(); quitEvent = null;
        }
        catch { }
    }
}
