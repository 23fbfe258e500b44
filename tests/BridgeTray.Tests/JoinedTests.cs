/*
 * Drives a tray process through its control API to cover joined Bridges, invite redemption, server
 * list edits, diagnostics and reset, and also calls LocalReset directly. Each test builds a Tray,
 * which starts the tray with its own folders and port; an optional prepare callback first lays
 * down servers.json, tray.json or state folders for the tray to find. Asynchronous effects such as
 * the tailnet client starting or a reset finishing are polled with Eventually instead of being
 * checked once. The shared TailnetKey is built once for the class, and Key is how every invite key
 * here is encoded.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

/// <summary>Joined Bridges, invites, diagnostics and reset through the tray's routes.</summary>
public class JoinedTests
{
    /// <summary>
    /// Encodes an invite as base64url: the JSON is UTF-8 encoded and base64 encoded, '=' padding is
    /// trimmed, and '+' and '/' become '-' and '_'. For example, a base64 string ending in "=="
    /// loses both characters.
    /// </summary>
    static string Key(object invite) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(invite))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Built once when the class loads, so every test shares the same key and the same loopback
    /// control URL on a port FreePort chose.
    /// </summary>
    static readonly string TailnetKey = Key(new { url = "https://lab.example", name = "Lab", controlUrl = $"http://127.0.0.1:{FreePort()}", authKey = "tskey-auth-1" });

    static void Store(Tray tray, string json)
    {
        // The directory is created first because File.WriteAllText throws when the folder is
        // missing.
        Directory.CreateDirectory(Path.Combine(tray.DataHome, "Bridge"));
        File.WriteAllText(Path.Combine(tray.DataHome, "Bridge", "servers.json"), json);
    }

    [Fact]
    public void ARedeemedInviteAddsTheBridgeAndStartsItsTailnetClientWithTheKey()
    {
        // Starting with the invite key makes it the tray's pending invite.
        using var tray = new Tray(inviteKey: TailnetKey);

        Assert.Equal(200, tray.Call("POST", "/invite", new { key = TailnetKey }).Status);
        // After the redemption no pending key is left to hand out.
        Assert.False(tray.Call("GET", "/pending-invite").Json.TryGetProperty("key", out _));
        // The new entry takes its name from the invite's name field.
        Assert.Equal("Lab", tray.Call("GET", "/servers").Json.GetProperty("servers")[0].GetProperty("name").GetString());
        // The tailnet client starts after the request returns, so its state is polled.
        Eventually(() => tray.Call("GET", "/status").Json.GetProperty("tailnetRunning").GetBoolean(), "the tailnet client runs");
        Assert.StartsWith("100.64.", tray.Call("GET", "/status").Json.GetProperty("tailnetAddress").GetString());

        // A key that doesn't decode is refused with 400 and a readable message.
        var (status, json) = tray.Call("POST", "/invite", new { key = "not-a-key" });
        Assert.Equal(400, status);
        Assert.Equal("That invite key isn't valid.", json.GetProperty("error").GetString());
    }

    [Fact]
    public void LabelAccentAndEnabledAreSavedAndListedAndDeleteRemoves()
    {
        // The stored entry has only an id and a URL, so no label, accent or enabled flag.
        using var tray = new Tray(t => Store(t, "[{\"id\":\"a\",\"url\":\"https://a.example\"}]"));

        // With no label the listed name falls back to the URL's host, here "a.example".
        Assert.Equal("a.example", tray.Call("GET", "/servers").Json.GetProperty("servers")[0].GetProperty("name").GetString());
        Assert.Equal(200, tray.Call("POST", "/servers/a/label", new { label = "Home" }).Status);
        Assert.Equal(200, tray.Call("POST", "/servers/a/accent", new { accent = "#f80" }).Status);
        Assert.Equal(200, tray.Call("POST", "/servers/a/enabled", new { enabled = false }).Status);
        var entry = tray.Call("GET", "/servers").Json.GetProperty("servers")[0];
        Assert.Equal(("Home", "#f80", false), (entry.GetProperty("name").GetString(), entry.GetProperty("accent").GetString(), entry.GetProperty("enabled").GetBoolean()));
        // The label reaches servers.json; the space after the colon in the match means the file is
        // written indented.
        Assert.Contains("\"label\": \"Home\"", File.ReadAllText(Path.Combine(tray.DataHome, "Bridge", "servers.json")));

        // An unknown id gets 400, not 404.
        Assert.Equal(400, tray.Call("POST", "/servers/b/label", new { label = "x" }).Status);
        Assert.Equal(200, tray.Call("DELETE", "/servers/a").Status);
        Assert.Equal(0, tray.Call("GET", "/servers").Json.GetProperty("servers").GetArrayLength());
        // A second delete of the same id is an unknown id, so 400 as well.
        Assert.Equal(400, tray.Call("DELETE", "/servers/a").Status);
    }

    [Fact]
    public void DiagnosticsListTheTailnetClientAHostedPortsOwnerAndWhatAResetRemoves()
    {
        // Set inside the prepare callback, because the tray's DataHome path is only known there.
        string serverState = "";
        // Port 0 makes the OS pick a free port, and because this test process holds the listener,
        // the tray's port-owner lookup should name this process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            using var tray = new Tray(t =>
                {
                    // One hosted entry in slot 0, disabled.
                    Store(t, "[{\"id\":\"hosted-0\",\"url\":\"http://127.0.0.1\",\"enabled\":false,\"hostedSlot\":0}]");
                    serverState = Directory.CreateDirectory(Path.Combine(t.DataHome, "Bridge", "server", "default")).FullName;
                    // An empty bridge.db gives the state folder something to hold, so it is listed
                    // among what a reset removes.
                    File.WriteAllText(Path.Combine(serverState, "bridge.db"), "");
                },
                env: new() { ["PORT"] = port.ToString() });
            // Redeeming the shared key starts a tailnet client, which the diagnostics then report.
            tray.Call("POST", "/invite", new { key = TailnetKey });
            Eventually(() => tray.Call("GET", "/diagnostics").Json.GetProperty("tailnet").GetProperty("running").GetBoolean(), "the client runs");

            var diagnostics = tray.Call("GET", "/diagnostics").Json;
            Assert.Contains(diagnostics.GetProperty("tailnet").GetProperty("recentLog").EnumerateArray(), l => l.GetString()!.Contains("100.64."));
            var server = diagnostics.GetProperty("hosted")[0].GetProperty("ports").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "server");
            Assert.Equal(port, server.GetProperty("port").GetInt32());
            // The owner string ends with this process's id in parentheses.
            Assert.EndsWith($"({Process.GetCurrentProcess().Id})", server.GetProperty("owner").GetString());
            // The test machine is expected to have no tailscale, so diagnostics report it missing.
            Assert.Equal("tailscale is not installed.", diagnostics.GetProperty("tailscale").GetString());
            // Targets are serialized with a capitalized "Path" property, unlike the other
            // camelCase fields.
            Assert.Contains(diagnostics.GetProperty("hosted")[0].GetProperty("removes").EnumerateArray(), t => t.GetProperty("Path").GetString() == serverState);
            var reset = diagnostics.GetProperty("reset");
            Assert.Contains(reset.GetProperty("removes").EnumerateArray(), t => t.GetProperty("Path").GetString() == Path.Combine(tray.DataHome, "Bridge", "servers.json"));
            Assert.NotEqual(0, reset.GetProperty("keeps").GetArrayLength());
        }
        finally
        {
            // Stopped in finally so the port is freed even when an assertion fails.
            listener.Stop();
        }
    }

    [Fact]
    public void ResetRemovesTheTraysStateButKeepsTheChannelAndTheModels()
    {
        using var tray = new Tray(t =>
        {
            Store(t, "[{\"id\":\"a\",\"url\":\"https://a.example\"}]");
            Directory.CreateDirectory(Path.Combine(t.ConfigHome, "Bridge"));
            File.WriteAllText(Path.Combine(t.ConfigHome, "Bridge", "tray.json"), "{\"updateChannel\":\"canary\",\"hideServerList\":true}");
            // Lowercase "bridge" is a different folder from "Bridge" on a case-sensitive file
            // system; it holds models and an index.
            Directory.CreateDirectory(Path.Combine(t.DataHome, "bridge", "rag", "models"));
            File.WriteAllText(Path.Combine(t.DataHome, "bridge", "rag", "models", "model.bin"), "weights");
            File.WriteAllText(Path.Combine(t.DataHome, "bridge", "rag", "index.db"), "index");
        });
        // Written after the start, into the logs folder the running tray has created.
        var oldLog = Path.Combine(tray.DataHome, "Bridge", "logs", "default", "old.log");
        File.WriteAllText(oldLog, "from before");

        // The reset completes after the response, so the emptied list is polled for.
        Assert.Equal(200, tray.Call("POST", "/reset").Status);
        // A reset leaves servers.json holding an empty array rather than deleting it.
        Eventually(() => File.Exists(Path.Combine(tray.DataHome, "Bridge", "servers.json"))
                         && File.ReadAllText(Path.Combine(tray.DataHome, "Bridge", "servers.json")) == "[]", "the list is emptied");
        Assert.False(File.Exists(oldLog));
        // The index is removed while the models beside it are kept.
        Assert.False(File.Exists(Path.Combine(tray.DataHome, "bridge", "rag", "index.db")));
        Assert.True(File.Exists(Path.Combine(tray.DataHome, "bridge", "rag", "models", "model.bin")));
        Assert.Equal("canary", tray.Call("GET", "/update-channel").Json.GetProperty("channel").GetString());
        // shareServerList reads true again because hideServerList was removed with tray.json's
        // other state.
        Assert.True(tray.Call("GET", "/status").Json.GetProperty("shareServerList").GetBoolean());
        // The agent is restarted by the reset and reconnects.
        Eventually(() => tray.Call("GET", "/status").Json.GetProperty("agent").GetString() == "connected", "the agent is back");
    }

    [Fact]
    public void LocalResetListsOnlyDefaultLocationsThatHoldSomething()
    {
        // A state folder set through BRIDGE_STATE_DIR must not be offered for a reset; only
        // default locations are.
        var elsewhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridgeOld", "server");
        WithEnv("BRIDGE_STATE_DIR", elsewhere, () =>
            Assert.DoesNotContain(LocalReset.HostedTargets(0), t => t.Path == elsewhere));
        Assert.Contains(LocalReset.HostedTargets(0), t => t.Path == Config.ServerStateDirFor(0));

        var rag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "bridge", "rag");
        // An empty models folder alone does not make the rag folder count as holding something.
        Directory.CreateDirectory(Path.Combine(rag, "models"));
        try
        {
            Assert.DoesNotContain(LocalReset.Existing(), t => t.Path == rag);
            File.WriteAllText(Path.Combine(rag, "index.db"), "index");
            // Once index.db exists, the rag folder is listed.
            Assert.Contains(LocalReset.Existing(), t => t.Path == rag);
        }
        finally
        {
            // The folder lives under the real LocalApplicationData, so it is removed in finally.
            Directory.Delete(rag, true);
        }
    }
}
