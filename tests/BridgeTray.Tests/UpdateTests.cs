/*
 * Exercises the tray's updater through a feed file named by BRIDGE_STUB_APPCAST. OfferUpdate
 * writes a feed offering version 9.9.9 whose installer only creates a marker file, so an install
 * shows up as that file existing and the tray exiting. HoldAnUpdate first makes the agent busy by
 * adding a folder that holds a FIFO, so an update asked for without "now" is held until the agent
 * goes idle; writing to the FIFO releases it. The channel tests and the tray.json stamps check
 * what is saved and how an old pending stamp is graded.
 */
using System.Diagnostics;
using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

/// <summary>Updates through the WinSparkle stand-in, which reads the appcast file that
/// BRIDGE_STUB_APPCAST names.</summary>
public class UpdateTests
{
    /// <summary>
    /// One feed path under Isolation.Root, shared by every test in the class.
    /// </summary>
    static readonly string Appcast = Path.Combine(Isolation.Root, "appcast.xml");

    /// <summary>
    /// The feed is deleted before the start so nothing is offered until OfferUpdate writes one.
    /// </summary>
    static Tray WithAppcast()
    {
        Directory.CreateDirectory(Isolation.Root);
        File.Delete(Appcast);
        return new(env: new() { ["BRIDGE_STUB_APPCAST"] = Appcast });
    }

    /// <summary>Offers version 9.9.9, whose installer leaves a file named installed behind.</summary>
    static string OfferUpdate(Tray tray)
    {
        // A shell script that only creates the marker file.
        var installer = Path.Combine(tray.Root, "install.sh");
        var installed = Path.Combine(tray.Root, "installed");
        File.WriteAllText(installer, $"#!/bin/sh\ntouch '{installed}'\n");
        // The script must be executable for the installer run to work.
        Process.Start("chmod", $"+x \"{installer}\"")!.WaitForExit();
        File.WriteAllText(Appcast,
            $"<rss><channel><item><enclosure url=\"file://{installer}\" sparkle:version=\"9.9.9\" length=\"0\"/></item></channel></rss>");
        return installed;
    }

    static void WriteTrayJson(Tray tray, object prefs)
    {
        var dir = Path.Combine(tray.ConfigHome, "Bridge");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "tray.json"), JsonSerializer.Serialize(prefs));
    }

    /// <summary>Offers an update while the agent is busy and checks that it is held. Reading
    /// the returned FIFO keeps the agent busy until something is written to it.</summary>
    static (string Fifo, string Installed) HoldAnUpdate(Tray tray)
    {
        // A separate folder holding only the FIFO, added below as the agent's root.
        var folder = Directory.CreateDirectory(Path.Combine(tray.Root, "busy")).FullName;
        var fifo = Path.Combine(folder, "fifo");
        // Reading a FIFO blocks until a writer appears, which keeps the agent busy.
        Process.Start("mkfifo", $"\"{fifo}\"")!.WaitForExit();
        // Adding the folder makes the agent read it, including the FIFO.
        tray.WithAgent(agent => agent.AddRootAsync(folder, null, []));
        Eventually(() => tray.Call("GET", "/status").Json.GetProperty("busy").GetBoolean(), "the agent is busy");

        var installed = OfferUpdate(tray);
        // With now set to false the update waits for an idle agent instead of installing at once.
        Assert.Equal(200, tray.Call("POST", "/update/install", new { now = false }).Status);
        // awaiting_idle is the held state, and the marker must not exist yet.
        Eventually(() => tray.Call("GET", "/update").Json.GetProperty("state").GetString() == "awaiting_idle", "the update is held");
        Assert.False(File.Exists(installed));
        return (fifo, installed);
    }

    [Fact]
    public void AnUpdateFoundWhileTheAgentIsBusyWaitsForAnIdleFrame()
    {
        using var tray = WithAppcast();
        var (fifo, installed) = HoldAnUpdate(tray);

        // Writing to the FIFO unblocks the agent's read, so it goes idle and the held update
        // proceeds.
        File.WriteAllText(fifo, "done");
        // The update installs and the tray exits for it.
        Eventually(() => File.Exists(installed) && tray.HasExited, "installed and quit for it");
    }

    [Fact]
    public void SwitchingChannelDropsTheUpdateHeldFromTheOldOne()
    {
        using var tray = WithAppcast();
        var (fifo, installed) = HoldAnUpdate(tray);
        // The new channel's feed offers nothing.
        File.Delete(Appcast);

        // Switching channel drops the held update, so the state returns to idle straight away.
        Assert.Equal(200, tray.Call("POST", "/update-channel", new { channel = "canary" }).Status);
        Assert.Equal("idle", tray.Call("GET", "/update").Json.GetProperty("state").GetString());
        File.WriteAllText(fifo, "done");
        Eventually(() => !tray.Call("GET", "/status").Json.GetProperty("busy").GetBoolean(), "the agent is idle");
        // A second's wait gives a still-held update time to install; neither the marker nor an
        // exit may appear.
        Thread.Sleep(1000);
        Assert.False(File.Exists(installed) || tray.HasExited);
    }

    [Fact]
    public void InstallWithNothingHeldChecksAndInstallsWhenIdle()
    {
        using var tray = WithAppcast();
        var installed = OfferUpdate(tray);

        // With nothing held and the agent idle, the install request checks the feed and installs.
        Assert.Equal(200, tray.Call("POST", "/update/install", new { now = false }).Status);
        Eventually(() => File.Exists(installed) && tray.HasExited, "installed and quit for it");
    }

    [Fact]
    public void SwitchingChannelIsSavedAndAnUnknownOneRefused()
    {
        using var tray = new Tray();

        Assert.Equal(200, tray.Call("POST", "/update-channel", new { channel = "canary" }).Status);
        Assert.Equal("canary", tray.Call("GET", "/update-channel").Json.GetProperty("channel").GetString());
        Assert.Contains("\"updateChannel\":\"canary\"", File.ReadAllText(Path.Combine(tray.ConfigHome, "Bridge", "tray.json")));
        // An unknown channel name is refused with 400.
        Assert.Equal(400, tray.Call("POST", "/update-channel", new { channel = "beta" }).Status);
    }

    [Fact]
    public void APendingStampGoesStaleAfterAWeekAndAnotherVersionsStampDoesNotCount()
    {
        // A stamp from eight days ago, from the running version, reads as stale.
        using (var stale = new Tray(t => WriteTrayJson(t, new { updatePendingSince = DateTime.UtcNow.AddDays(-8), updatePendingFrom = Updater.CurrentVersion })))
            Assert.Equal("stale", stale.Call("GET", "/update").Json.GetProperty("level").GetString());

        // The same age from another version reads as none.
        using var other = new Tray(t => WriteTrayJson(t, new { updatePendingSince = DateTime.UtcNow.AddDays(-8), updatePendingFrom = "0.0.1" }));
        Assert.Equal("none", other.Call("GET", "/update").Json.GetProperty("level").GetString());
    }
}
