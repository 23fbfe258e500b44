namespace BridgeTray;

/// <summary>The tray's set of tailscale connections - one (<see cref="TailnetProcess"/>) per server that actually uses
/// Tailscale. Stamped out of the per-profile server store (see <see cref="Servers"/>). Aggregates over them so the rest
/// of the app can ask one object ("any of them running?", "all of them running?"); the lookups by server id exist for
/// callers that mean one specific server.</summary>
internal sealed class TailnetManager
{
    readonly object gate = new();
    readonly Dictionary<string, TailnetProcess> instances = new(StringComparer.OrdinalIgnoreCase);
    bool addressLearnedPending;

    public event Action? StateChanged;
    public event Action<ServerEntry, string>? TargetUnresolved;
    public event Action? AddressLearned;

    /// <summary>Whether a tailscale client is available to run at all.</summary>
    public static bool IsAvailable => TailnetProcess.IsAvailable;
    /// <summary>Whether the service-mode runtime parts are in place.</summary>
    public static bool ServiceInstalled => TailnetProcess.ServiceInstalled;
    /// <summary>The tailscaled service's current status (null when it isn't installed).</summary>
    public static System.ServiceProcess.ServiceControllerStatus? ServiceStatus => TailnetProcess.ServiceStatus;

    /// <summary>Snapshot of the current set - nothing should expect this list to stay in sync after it returns.</summary>
    private TailnetProcess[] All()
    {
        lock (gate) return instances.Values.ToArray();
    }

    /// <summary>The instance for a specific server, or null if there isn't one (server gone, or it doesn't use Tailscale).</summary>
    public TailnetProcess? Instance(string id)
    {
        lock (gate) return instances.TryGetValue(id, out var i) ? i : null;
    }

    TailnetProcess InstanceFor(ServerEntry server)
    {
        lock (gate)
        {
            if (instances.TryGetValue(server.Id, out var existing)) return existing;
            var proc = new TailnetProcess(server);
            // The manager re-raises the instance's events, so subscribers keep one subscription
            // across instances being added and removed.
            proc.StateChanged += () => StateChanged?.Invoke();
            proc.TargetUnresolved += detail => TargetUnresolved?.Invoke(proc.Server, detail);
            proc.AddressLearned += ScheduleAddressLearned;
            instances[server.Id] = proc;
            return proc;
        }
    }

    void ScheduleAddressLearned()
    {
        lock (gate)
        {
            // Every AddressLearned from every instance inside the same one-second window turns
            // into a single raise.
            if (addressLearnedPending) return; // one debounce timer at a time - a second event inside the window is enough
            addressLearnedPending = true;
        }
        Task.Delay(1000).ContinueWith(_ =>
        {
            // The flag is cleared before the event is raised, so a handler that causes a new
            // address event schedules a fresh raise.
            lock (gate) addressLearnedPending = false;
            // This runs on a thread-pool thread, not the UI thread.
            AddressLearned?.Invoke();
        });
    }

    /// <summary>Brings the running set in line with the current server list for this profile: starts every enabled
    /// server that uses Tailscale, stops (see <see cref="TailnetProcess.Stop"/>) any instance whose server is no
    /// longer among them. A disabled server counts as gone.</summary>
    public void SyncWithStore()
    {
        if (!TailnetProcess.IsAvailable) return; // nothing to run an instance with
        var wanted = Servers.Enabled().Where(s => s.UsesTailnet).ToList();
        var wantedIds = wanted.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // All() returns a snapshot, so removing from the dictionary inside this loop is allowed.
        foreach (var gone in All().Where(i => !wantedIds.Contains(i.Server.Id)))
        {
            // The entry is removed under the lock, but Stop runs outside it so a slow stop doesn't
            // block other lookups.
            lock (gate) instances.Remove(gone.Server.Id);
            gone.Stop();
        }
        // Existing instances are reused as they are, so Start has to handle being called on one
        // that is already running.
        foreach (var server in wanted) InstanceFor(server).Start();
    }

    public void StopAll() { foreach (var i in All()) i.Stop(); }

    /// <summary>Restarts every running instance, each on its own.</summary>
    public void RestartAll() { foreach (var i in All()) i.Restart(); }

    /// <summary>Starts a server that was just added (or is redeeming a key again) with the given key. Replaces any
    /// previous instance for the same id rather than starting on top of one.</summary>
    public void StartRedeeming(ServerEntry server, string preauthKey)
    {
        // This clears out an instance built from an older ServerEntry. Otherwise InstanceFor would
        // hand it back unchanged.
        Forget(server.Id);
        InstanceFor(server).StartRedeeming(preauthKey);
    }

    /// <summary>Brings one server back in line with the store after its definition changed: stops and forgets the old
    /// instance (which was created from the old <see cref="ServerEntry"/>), then syncs with the store so a fresh one
    /// starts if the server still uses Tailscale.</summary>
    public void Reload(string id) { Forget(id); SyncWithStore(); }

    /// <summary>Stops and forgets one server's instance if there is one. Unfiltered by <see cref="Servers.Enabled"/>
    /// on purpose, so an instance for a disabled server is caught too.</summary>
    public void Forget(string id)
    {
        TailnetProcess? removed;
        // Remove and fetch happen as one step under the lock, so two concurrent Forget calls can't
        // both stop the same instance.
        lock (gate) instances.Remove(id, out removed);
        removed?.Stop();
    }

    // --- aggregates over the running set ---

    public bool IsRunning => All() is { Length: > 0 } all && all.All(i => i.IsRunning);
    public bool AnyRunning => All().Any(i => i.IsRunning);

    /// <summary>The tailnet address of the first enabled server that uses Tailscale.</summary>
    public string? BoundAddress => Primary?.BoundAddress;
    /// <summary>The relay currently used by the first enabled server that uses Tailscale.</summary>
    public string? ActiveRelay => Primary?.ActiveRelay;

    /// <summary>The first instance whose target address is still unresolved, with that target; null if none.</summary>
    public (ServerEntry server, string target)? AwaitingAddress =>
        All().Select(i => i.UnresolvedTarget is { } t ? (i.Server, t) : ((ServerEntry, string)?)null)
            .FirstOrDefault(x => x is not null);

    /// <summary>
    /// This follows store order, not dictionary order. It is null when that server's instance
    /// hasn't been created yet.
    /// </summary>
    TailnetProcess? Primary => Servers.Enabled().FirstOrDefault(s => s.UsesTailnet) is { } s ? Instance(s.Id) : null;

    /// <summary>Combined recent output across the running set - one section per server when there are several, plain
    /// when there is exactly one.</summary>
    public string[] RecentLog
    {
        get
        {
            var running = All().OrderBy(i => i.Server.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            // With exactly one server the output has no header. With none, the loop below returns
            // an empty array.
            if (running.Count == 1) return running[0].RecentLog;
            var all = new List<string>();
            foreach (var i in running)
            {
                var lines = i.RecentLog;
                if (lines.Length == 0) continue;
                all.Add("=== " + i.Server.DisplayName + " ===");
                all.AddRange(lines);
            }
            return all.ToArray();
        }
    }
}
