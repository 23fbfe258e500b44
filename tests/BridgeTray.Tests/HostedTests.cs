using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

/// <summary>Bridges this machine hosts, run by the tray through the daemon stand-ins. Slot 0's
/// server listens on PORT here; the other ports are the slots' own.</summary>
public class HostedTests
{
    /// <summary>
    /// Shared by all the tests, with a 5-second timeout so a stuck server fails the call instead of
    /// hanging.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// The free port is handed to the tray as PORT, and returned so the test can reach slot 0's
    /// server.
    /// </summary>
    static Tray HostingTray(out int serverPort)
    {
        var port = FreePort();
        serverPort = port;
        return new Tray(env: new() { ["PORT"] = port.ToString() });
    }

    /// <summary>
    /// Null while nothing listens, because the refused connection throws HttpRequestException.
    /// </summary>
    static string? Team(int port)
    {
        try { return Http.GetStringAsync($"http://127.0.0.1:{port}/api/team").GetAwaiter().GetResult(); }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>
    /// Slot 0 uses the folder "default" and slot 2 uses "default.2".
    /// </summary>
    static string SlotDir(Tray tray, string kind, int slot) =>
        Path.Combine(tray.DataHome, "Bridge", kind, "default" + (slot == 0 ? "" : "." + slot));

    static void CreateTeam(Tray tray, string teamName) =>
        Assert.Equal(200, tray.Call("POST", "/team/create", new { username = "ada", teamName, displayName = "Ada L." }).Status);

    [Fact]
    public void ACreatedTeamRunsItsServerOnSlotZeroAndListsAsHosted()
    {
        using var tray = HostingTray(out var port);
        // A blank username is refused before anything is hosted.
        Assert.Equal(400, tray.Call("POST", "/team/create", new { username = " ", teamName = "Lab" }).Status);

        CreateTeam(tray, "Lab");

        Eventually(() => Team(port) is not null, "the server answers");
        Assert.Equal("{\"owner\":\"ada\",\"teamName\":\"Lab\",\"displayName\":\"Ada L.\"}", Team(port));
        // The owner's username is written into slot 0's tailnet-server folder.
        Assert.Equal("ada", File.ReadAllText(Path.Combine(SlotDir(tray, "tailnet-server", 0), "owner-claimed")));
        var entry = tray.Call("GET", "/servers").Json.GetProperty("servers")[0];
        Assert.Equal("hosted-0", entry.GetProperty("id").GetString());
        Assert.Equal("Lab", entry.GetProperty("name").GetString());
        Assert.True(entry.GetProperty("hosted").GetBoolean());
        Assert.True(entry.GetProperty("running").GetBoolean());
        Assert.True(tray.Call("GET", "/status").Json.GetProperty("firstRunSetupDone").GetBoolean());
    }

    [Fact]
    public void ASecondTeamTakesSlotOnesPorts()
    {
        using var tray = HostingTray(out _);
        CreateTeam(tray, "First");
        CreateTeam(tray, "Second");

        // The second team takes slot 1, whose server port comes from Config rather than PORT.
        var second = Config.HostedPortsFor(1).Server;
        Assert.Contains(tray.Call("GET", "/servers").Json.GetProperty("servers").EnumerateArray(),
            s => s.GetProperty("url").GetString() == $"http://127.0.0.1:{second}");
        Eventually(() => Team(second)?.Contains("\"teamName\":\"Second\"") == true, "slot 1's server answers");
    }

    [Fact]
    public void AbandoningTheCreateRemovesItsState()
    {
        using var tray = HostingTray(out var port);
        CreateTeam(tray, "Lab");
        Eventually(() => Team(port) is not null, "the server answers");

        Assert.Equal(200, tray.Call("POST", "/team/abandon").Status);
        Assert.False(Directory.Exists(SlotDir(tray, "server", 0)));
        Assert.Equal(0, tray.Call("GET", "/servers").Json.GetProperty("servers").GetArrayLength());
        // A second abandon finds nothing to abandon and is refused.
        Assert.Equal(400, tray.Call("POST", "/team/abandon").Status);
    }

    [Fact]
    public void RestartLeavesItListeningAgain()
    {
        using var tray = HostingTray(out var port);
        CreateTeam(tray, "Lab");
        Eventually(() => Team(port) is not null, "the server answers");
        // The process listening on the port before the restart, so the test can tell a new process
        // from the old one.
        var before = PortOwner.Find(port)!.Pid;

        Assert.Equal(200, tray.Call("POST", "/server/restart", new { id = "hosted-0" }).Status);
        Eventually(() => Team(port) is not null, "the server answers again");
        Assert.NotEqual(before, PortOwner.Find(port)!.Pid);
    }

    [Fact]
    public void DeletingStopsItAndRemovesItsStateFolders()
    {
        using var tray = HostingTray(out var port);
        CreateTeam(tray, "Lab");
        Eventually(() => Team(port) is not null, "the server answers");

        Assert.Equal(200, tray.Call("POST", "/hosted/delete", new { id = "hosted-0" }).Status);
        // Checked at once with no polling, so the delete is expected to have stopped the server
        // before it answers.
        Assert.False(ServerProcess.Listening(port));
        Assert.False(Directory.Exists(SlotDir(tray, "server", 0)));
        Assert.False(Directory.Exists(SlotDir(tray, "tailnet-server", 0)));
        Assert.Equal(0, tray.Call("GET", "/servers").Json.GetProperty("servers").GetArrayLength());
    }

    [Fact]
    public void AnIdThatIsUnknownOrNotHostedIsRefused()
    {
        // One joined server, so "joined" is known but not hosted, while "nope" is unknown.
        using var tray = new Tray(t =>
        {
            Directory.CreateDirectory(Path.Combine(t.DataHome, "Bridge"));
            File.WriteAllText(Path.Combine(t.DataHome, "Bridge", "servers.json"), "[{\"id\":\"joined\",\"url\":\"https://joined.example\"}]");
        });

        Assert.Equal(400, tray.Call("POST", "/server/start", new { id = "nope" }).Status);
        Assert.Equal(400, tray.Call("POST", "/server/restart", new { id = "joined" }).Status);
        Assert.Equal(400, tray.Call("POST", "/hosted/delete", new { id = "joined" }).Status);
    }
}
