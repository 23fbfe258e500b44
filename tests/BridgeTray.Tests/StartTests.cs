/*
 * Starts the tray and checks its control API, its token and its one-time pending invite, then
 * exercises parts the tray is built on inside this test process: TailnetManager starting a client
 * from a key and again from the stored entry, PortOwner and ServerProcess.Listening on a real
 * listener, and CrashLog's entry format.
 */
using System.Net;
using System.Net.Sockets;

namespace BridgeTray.Tests;

/// <summary>The tray's start: the control API, the window, invite links, tailnet clients, and
/// the pieces these rest on.</summary>
public class StartTests
{
    [Fact]
    public void StartsAndOpensTheWindowWithThePortAndTokenTheApiWants()
    {
        using var tray = new Tray();

        var (status, json) = tray.Call("GET", "/status");
        Assert.Equal(200, status);
        Assert.Equal("default", json.GetProperty("profile").GetString());
        // The token read from desktop.log is 32 characters long.
        Assert.Equal(32, tray.Token.Length);
        // A request without the token header is refused with 403.
        Assert.Equal(403, tray.Call("GET", "/status", withToken: false).Status);
    }

    [Fact]
    public void AnInviteLinkBecomesThePendingInviteOnce()
    {
        using var tray = new Tray(inviteKey: "abc123");

        Assert.Equal("abc123", tray.Call("GET", "/pending-invite").Json.GetProperty("key").GetString());
        // The second read finds no key, so an invite is handed out only once.
        Assert.False(tray.Call("GET", "/pending-invite").Json.TryGetProperty("key", out _));
    }

    [Fact]
    public void ATailnetClientRedeemsItsKeyThenRunsFromTheStoredEntry()
    {
        // A unique id keeps this entry apart from others in the store.
        var entry = new ServerEntry("tailnet-" + Guid.NewGuid().ToString("N"), "http://127.0.0.1:9/",
            ControlUrl: $"http://127.0.0.1:{Isolation.FreePort()}");
        Servers.Save(entry);
        var manager = new TailnetManager();
        try
        {
            // A fresh client with no key would need a login; the key gives it an address.
            manager.StartRedeeming(entry, "key-1");
            Isolation.Eventually(() => manager.Instance(entry.Id)?.IsRunning == true, "running after redeeming");
            var address = manager.Instance(entry.Id)!.BoundAddress;
            Assert.StartsWith("100.64.", address);

            // Forget drops the running instance; SyncWithStore then starts it again from the
            // stored entry alone, with no key, and it gets back the same address.
            manager.Forget(entry.Id);
            manager.SyncWithStore();
            Isolation.Eventually(() => manager.Instance(entry.Id)?.IsRunning == true, "running from the store");
            Assert.Equal(address, manager.Instance(entry.Id)!.BoundAddress);
        }
        finally
        {
            // StopAll and the removal run in finally so no client or entry is left behind.
            manager.StopAll();
            Servers.Remove(entry.Id);
        }
    }

    [Fact]
    public void PortOwnerNamesThisProcessAsTheListener()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Port 0 gave an OS-chosen port; the owner lookup should find this process.
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, PortOwner.Find(port)?.Pid);
            Assert.True(ServerProcess.Listening(port));
        }
        finally
        {
            listener.Stop();
        }
        // Once the listener stops, the same port no longer reads as listening.
        Assert.False(ServerProcess.Listening(((IPEndPoint)listener.LocalEndpoint).Port));
    }

    [Fact]
    public void CrashLogRecordsAStampedEntry()
    {
        var message = "boom " + Guid.NewGuid();
        CrashLog.Record("Test", message);

        // An entry is an ISO UTC timestamp ending in Z, the source in brackets, then the message.
        Assert.Matches(@"\d{4}-\d\d-\d\dT[\d:.]+Z \[Test\] " + message, File.ReadAllText(CrashLog.Path));
    }
}
