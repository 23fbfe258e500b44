// Stand-in for bridge-agent, this machine's agent: its HTTP API on the named pipe AGENT_SOCKET.
// Shared folders and the machine id are kept in agent-state.json; adding a folder walks it,
// reading every file, and the agent is busy until the walk ends.

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridgeStubs;

static class Agent
{
    /// The four kinds of request a Bridge can ask this machine for, as the activity frames name them.
    static readonly string[] RequestKinds = ["imRequests", "popoutRequests", "pickFolderRequests", "desktopNotices"];

    static readonly object gate = new();
    static readonly Dictionary<string, JsonObject> indexing = new();
    static readonly Dictionary<string, JsonArray> requests = RequestKinds.ToDictionary(k => k, _ => new JsonArray());
    static string statePath = "";
    static string descriptorPath = "";
    static JsonObject state = new();
    static int walking;
    static int version;

    public static int Run()
    {
        var pipe = Environment.GetEnvironmentVariable("AGENT_SOCKET") ?? "bridge-agent";
        statePath = Environment.GetEnvironmentVariable("BRIDGE_AGENT_STATE") ?? "agent-state.json";
        descriptorPath = Environment.GetEnvironmentVariable("BRIDGE_SERVERS_FILE") ?? "servers.json";
        state = (File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject : null) ?? new JsonObject();
        state["machineId"] ??= Guid.NewGuid().ToString("N");
        state["roots"] ??= new JsonArray();
        Save();
        Console.WriteLine($"bridge-agent: serving {pipe}");
        Http.ServePipe(pipe, Handle);
        return 0;
    }

    static void Handle(Request request, Stream stream)
    {
        switch ($"{request.Method} {request.Path}")
        {
            case "GET /api/status": Http.Reply(stream, 200, Status()); break;
            case "GET /api/activity": Http.Reply(stream, 200, Activity()); break;
            case "GET /api/events": Events(stream); break;
            case "GET /api/roots": Http.Reply(stream, 200, Roots()); break;
            case "POST /api/roots": AddRoot(request, stream); break;
            case "PATCH /api/roots": ScopeRoot(request, stream); break;
            case "DELETE /api/roots": Change(() => Shared().Remove(Find(request.Field("root")))); Http.Reply(stream, 200, Roots()); break;
            case "POST /api/going-away":
                Console.WriteLine($"bridge-agent: the tray is going away ({request.Field("reason")})");
                Http.Reply(stream, 200, new JsonObject());
                break;
            case "POST /api/requests": Ask(request, stream); break;
            default: Http.Error(stream, 404, $"no route {request.Method} {request.Path}"); break;
        }
    }

    static JsonArray Shared() => (JsonArray)state["roots"]!;

    static JsonNode? Find(string? root) => Shared().FirstOrDefault(r => (string?)r?["root"] == root);

    static JsonObject Roots()
    {
        lock (gate) return new JsonObject { ["roots"] = Shared().DeepClone() };
    }

    /// <summary>Connected, with one connection for each enabled Bridge in the tray's list.</summary>
    static JsonObject Status()
    {
        var joined = File.Exists(descriptorPath) ? JsonNode.Parse(File.ReadAllText(descriptorPath)) as JsonArray : null;
        lock (gate)
        {
            var connections = new JsonArray();
            foreach (var entry in joined ?? [])
                if ((bool?)entry?["enabled"] != false)
                    connections.Add(new JsonObject { ["serverId"] = (string?)entry?["id"], ["state"] = "connected", ["machineId"] = (string?)state["machineId"] });
            return new JsonObject { ["state"] = "connected", ["machineId"] = (string?)state["machineId"], ["connections"] = connections };
        }
    }

    static JsonObject Activity()
    {
        lock (gate)
        {
            var frame = new JsonObject
            {
                ["busy"] = walking > 0,
                ["inFlight"] = walking,
                ["counters"] = new JsonObject { ["sharedFolders"] = Shared().Count },
                ["recent"] = new JsonArray(),
                ["indexing"] = new JsonArray(indexing.Values.Select(p => p.DeepClone()).ToArray()),
                ["model"] = new JsonObject { ["phase"] = "absent", ["downloadedBytes"] = 0, ["totalBytes"] = 0, ["error"] = null },
            };
            foreach (var kind in RequestKinds) frame[kind] = requests[kind].DeepClone();
            return frame;
        }
    }

    /// <summary>Server-sent events: the activity now, then again on every change, until the client goes.</summary>
    static void Events(Stream stream)
    {
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        while (true)
        {
            int seen;
            lock (gate) seen = version;
            var frame = Encoding.UTF8.GetBytes($"data: {Activity().ToJsonString()}\n\n");
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
            lock (gate)
                while (version == seen) Monitor.Wait(gate);
        }
    }

    static void AddRoot(Request request, Stream stream)
    {
        var root = request.Field("root");
        if (root is null || !Directory.Exists(root))
        {
            Http.Error(stream, 400, $"{root} is not a folder on this machine");
            return;
        }
        var pickId = request.Field("pickId");
        Change(() =>
        {
            Shared().Remove(Find(root));
            var entry = new JsonObject { ["root"] = root, ["name"] = request.Field("name") ?? Path.GetFileName(root.TrimEnd('/', '\\')) };
            if (request.Json() is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("servers", out var servers))
                entry["servers"] = JsonNode.Parse(servers.GetRawText());
            Shared().Add(entry);
            // A folder picked for a Bridge's request answers it.
            var picks = requests["pickFolderRequests"];
            picks.Remove(picks.FirstOrDefault(r => pickId is not null && (string?)r?["id"] == pickId));
            walking++;
        });
        Console.WriteLine($"bridge-agent: sharing {root}{(pickId is null ? "" : $" (picked for {pickId})")}");
        Task.Run(() => Walk(root));
        Http.Reply(stream, 200, Roots());
    }

    static void Walk(string root)
    {
        int files = 0;
        long bytes = 0;
        var buffer = new byte[81920];
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try
            {
                using var content = File.OpenRead(file);
                for (int n; (n = content.Read(buffer, 0, buffer.Length)) > 0;) bytes += n;
                files++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"bridge-agent: skipped {file}: {e.Message}");
            }
        }
        Change(() =>
        {
            indexing[root] = new JsonObject
            {
                ["root"] = root, ["ready"] = true, ["embedding"] = false, ["filesEmbedded"] = 0, ["chunksEmbedded"] = 0,
                ["lexicalFiles"] = files, ["ragEnabled"] = false, ["indexBytes"] = bytes,
            };
            walking--;
        });
    }

    static void ScopeRoot(Request request, Stream stream)
    {
        var found = false;
        Change(() =>
        {
            if (Find(request.Field("root")) is not JsonObject entry) return;
            found = true;
            entry["servers"] = request.Json() is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("servers", out var servers)
                ? JsonNode.Parse(servers.GetRawText())
                : new JsonArray();
        });
        if (found) Http.Reply(stream, 200, Roots());
        else Http.Error(stream, 404, $"{request.Field("root")} is not a shared folder");
    }

    /// <summary>Queues a request into the frames, the way a Bridge asks: {kind, id, ...}.</summary>
    static void Ask(Request request, Stream stream)
    {
        var kind = request.Field("kind");
        if (kind is null || !requests.ContainsKey(kind) || JsonNode.Parse(request.Body) is not JsonObject ask)
        {
            Http.Error(stream, 400, $"kind must be one of {string.Join(", ", RequestKinds)}");
            return;
        }
        ask.Remove("kind");
        ask["id"] ??= Guid.NewGuid().ToString("N");
        Change(() => requests[kind].Add(ask));
        Http.Reply(stream, 200, new JsonObject { ["id"] = ask["id"]!.DeepClone() });
    }

    /// <summary>Changes the state under the lock, saves it, and wakes every event stream.</summary>
    static void Change(Action change)
    {
        lock (gate)
        {
            change();
            Save();
            version++;
            Monitor.PulseAll(gate);
        }
    }

    static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
        File.WriteAllText(statePath, state.ToJsonString());
    }
}
