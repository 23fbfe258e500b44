using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

/// <summary>The agent the tray keeps running, its activity, and the shared folders reached
/// through it.</summary>
public class AgentTests
{
    static void Joined(Tray tray, params string[] ids)
    {
        var dir = Path.Combine(tray.DataHome, "Bridge");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "servers.json"),
            JsonSerializer.Serialize(ids.Select(id => new { id, url = $"https://{id}.example" })));
    }

    [Fact]
    public void StatusShowsTheAgentTheTrayStarted()
    {
        using var tray = new Tray();

        var status = tray.Call("GET", "/status").Json;
        Assert.Equal("connected", status.GetProperty("agent").GetString());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("machineId").GetString()));
    }

    [Fact]
    public void RootsAreListedAndScopedPerServer()
    {
        // Two joined servers, a and b, so a root can be shared with one and not the other.
        using var tray = new Tray(t => Joined(t, "a", "b"));
        var folder = Directory.CreateDirectory(Path.Combine(tray.Root, "Projects")).FullName;
        tray.WithAgent(agent => agent.AddRootAsync(folder, null, []));

        var root = tray.Call("GET", "/roots").Json.GetProperty("roots")[0];
        Assert.Equal(folder, root.GetProperty("root").GetString());
        Assert.Equal("Projects", root.GetProperty("name").GetString());

        // No list means every server, so unsharing from one leaves the other.
        Assert.Equal(200, tray.Call("POST", "/servers/a/roots/scope", new { root = folder, shared = false }).Status);
        // After unsharing from a, the stored list names only b.
        Assert.Equal("[\"b\"]", tray.Call("GET", "/roots").Json.GetProperty("roots")[0].GetProperty("servers").GetRawText());
        Assert.Equal(200, tray.Call("POST", "/servers/a/roots/scope", new { root = folder, shared = true }).Status);
        // Re-sharing appends a after b, so the list order is ["b","a"], not the join order.
        Assert.Equal("[\"b\",\"a\"]", tray.Call("GET", "/roots").Json.GetProperty("roots")[0].GetProperty("servers").GetRawText());
        // A path that was never added as a root is refused rather than created.
        Assert.Equal(400, tray.Call("POST", "/servers/a/roots/scope", new { root = "/not/shared", shared = true }).Status);

        // Unsharing from the last server stops the share, rather than leaving the list that means every server.
        tray.Call("POST", "/servers/a/roots/scope", new { root = folder, shared = false });
        Assert.Equal(200, tray.Call("POST", "/servers/b/roots/scope", new { root = folder, shared = false }).Status);
        // The root itself is gone from the listing, not just left with an empty server list.
        Assert.Equal(0, tray.Call("GET", "/roots").Json.GetProperty("roots").GetArrayLength());
    }

    [Fact]
    public void RestartBringsBackAnAgentThatStoppedAnswering()
    {
        using var tray = new Tray();
        // Only the agent process is killed, so the tray stays up to answer with its own error.
        tray.Kill("bridge-agent.exe");

        var (status, json) = tray.Call("GET", "/roots");
        Assert.Equal(502, status);
        Assert.Equal("Bridge's agent isn't running on this machine.", json.GetProperty("error").GetString());

        // The restart call answers before the agent is back, so the next /roots is polled rather
        // than checked once.
        Assert.Equal(200, tray.Call("POST", "/agent/restart").Status);
        Eventually(() => tray.Call("GET", "/roots").Status == 200, "the agent answers again");
    }

    [Fact]
    public void RequestsRepeatedInSeveralFramesAreActedOnOnce()
    {
        using var tray = new Tray();
        var log = Path.Combine(tray.DataHome, "Bridge", "logs", "default", "tray.log");
        string Log() => File.Exists(log) ? File.ReadAllText(log) : "";

        tray.CallAgent("POST", "/api/requests", "{\"kind\":\"desktopNotices\",\"id\":\"n1\",\"title\":\"Hello\",\"body\":\"first\"}");
        tray.CallAgent("POST", "/api/requests", "{\"kind\":\"popoutRequests\",\"id\":\"p1\",\"route\":\"chats\"}");
        tray.CallAgent("POST", "/api/requests", "{\"kind\":\"desktopNotices\",\"id\":\"n2\",\"title\":\"Hello\",\"body\":\"second\"}");
        Eventually(() => Log().Contains("notice: Hello: second"), "the second notice");

        // The first notice must appear exactly once in the log, even after later requests arrive.
        Assert.Single(Regex.Matches(Log(), "notice: Hello: first"));
        // The window opened at the start, and once more for the popout.
        Eventually(() => File.ReadAllLines(tray.DesktopLog).Length >= 2, "the popout's window");
        // Then it must be exactly 2, so the popout opened one window and no more.
        Assert.Equal(2, File.ReadAllLines(tray.DesktopLog).Length);
        // The popout's route is reported back in /status.
        Assert.Equal("chats", tray.Call("GET", "/status").Json.GetProperty("request").GetString());
    }

    [Fact]
    public void AgentErrorsCarryTheAgentsMessageElseTheStatusCode()
    {
        // A fresh pipe name, so this fake agent does not clash with the one the isolation settings
        // point at.
        var pipe = "bridgetray-test-" + Guid.NewGuid().ToString("N");
        // Replies are served in call order: the 400 with a JSON error goes to GetRootsAsync, and
        // the 500 with a plain body goes to GetStatusAsync.
        var replies = new Queue<string>(new[]
        {
            "HTTP/1.1 400 Bad Request\r\nContent-Type: application/json\r\nContent-Length: 16\r\n\r\n{\"error\":\"nope\"}",
            "HTTP/1.1 500 Internal Server Error\r\nContent-Length: 4\r\n\r\noops",
        });
        var server = Task.Run(() =>
        {
            while (replies.Count > 0)
            {
                // One server instance per reply. Disposing it at the end of each pass closes the
                // pipe, which ends the reply for the client.
                using var connection = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1);
                connection.WaitForConnection();
                var reader = new StreamReader(connection);
                // Reads the request head up to its blank line, and reads no body.
                while (reader.ReadLine() is { Length: > 0 }) { }
                var reply = Encoding.ASCII.GetBytes(replies.Dequeue());
                connection.Write(reply, 0, reply.Length);
            }
        });

        // The bare pipe name goes in AGENT_SOCKET, so the new AgentClient connects to this fake.
        WithEnv("AGENT_SOCKET", pipe, () =>
        {
            var client = new AgentClient();
            // A JSON error field becomes the exception message.
            Assert.Equal("nope", Assert.Throws<AgentClient.ApiException>(() => client.GetRootsAsync().GetAwaiter().GetResult()).Message);
            // With no JSON error, the message falls back to the status code.
            Assert.Equal("request failed (500)", Assert.Throws<AgentClient.ApiException>(() => client.GetStatusAsync().GetAwaiter().GetResult()).Message);
        });
        // A bounded wait: the server task is not left blocking past the test.
        server.Wait(5000);
    }
}
