/*
 * These tests read Config's settings under changed environment variables: the onboarding port, the
 * agent pipe name, a named profile's ports and names, and each hosted slot's ports and state
 * folders. WithEnv restores every variable afterwards, so one test's settings do not leak into the
 * next.
 */
using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

public class ConfigTests
{
    [Fact]
    public void OnboardingPortTakesAPositiveEnvironmentValueElseTheProfileDefault()
    {
        // 0 and text that is not a number both fall back to the default profile's 8801.
        WithEnv("BRIDGE_ONBOARD_PORT", "12345", () => Assert.Equal(12345, Config.OnboardingPort));
        WithEnv("BRIDGE_ONBOARD_PORT", "0", () => Assert.Equal(8801, Config.OnboardingPort));
        WithEnv("BRIDGE_ONBOARD_PORT", "not a port", () => Assert.Equal(8801, Config.OnboardingPort));
    }

    [Fact]
    public void AgentPipeNameDropsThePipePrefixElseNamesTheUser()
    {
        // An upper-case \\.\PIPE\ prefix is still removed, leaving "custom".
        WithEnv("AGENT_SOCKET", @"\\.\PIPE\custom", () => Assert.Equal("custom", Config.AgentPipeName));
        WithEnv("AGENT_SOCKET", null, () => Assert.Equal("bridge-agent-" + Environment.UserName, Config.AgentPipeName));
        Assert.Equal("default", Config.Profile);
        Assert.False(Config.IsDevProfile);
    }

    /// <summary>The profile is fixed once a process, so a named one is read in an app domain of its own.</summary>
    [Fact]
    public void ANamedProfileShiftsThePortsAndSuffixesTheNames()
    {
        var domain = AppDomain.CreateDomain("profile", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // The padded name is trimmed, so the profile reads as "staging".
            WithEnv("BRIDGE_PROFILE", "  staging ", () =>
                WithEnv("AGENT_SOCKET", null, () => domain.DoCallBack(ReadProfileRules)));
            // For example, the onboarding port moves from the default 8801 to 8901 for staging.
            Assert.Equal(
                $"staging|8901|2760|2787|bridge-agent-{Environment.UserName}-stag|BridgeTailscaledStaging|{Path.Combine("Bridge", "staging")}",
                domain.GetData("rules"));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Runs inside the new domain, which has its own Config. The values come back as one "|"-joined
    /// string through the domain's data. Only the tail of TrayStateDir is kept, so the check does
    /// not depend on the test root.
    /// </summary>
    static void ReadProfileRules() => AppDomain.CurrentDomain.SetData("rules", string.Join("|",
        Config.Profile, Config.OnboardingPort, Config.HostedPortsFor(0).Headscale, Config.HostedPortsFor(0).Server,
        Config.AgentPipeName, Config.TailnetServiceName,
        Config.TrayStateDir.Substring(Config.TrayStateDir.Length - Path.Combine("Bridge", "staging").Length)));

    [Fact]
    public void EachHostedSlotAboveZeroOwnsABlockOfTenPortsAndASiblingFolder()
    {
        var slot1 = Config.HostedPortsFor(1);
        Assert.Equal((2800, 2801, 2802, 2807), (slot1.Headscale, slot1.Sidecar, slot1.Socks, slot1.Server));
        // Each slot's block is ten ports wide: slot 3's server is 2807 + 2 × 10 = 2827.
        Assert.Equal(2827, Config.HostedPortsFor(3).Server);
        Assert.Equal(new[] { 2807 }, slot1.Admitted);
        // Slot 0 admits 5173 and the PORT value, while slot 1 admits only its server port.
        WithEnv("PORT", "4000", () => Assert.Equal(new[] { 5173, 4000 }, Config.HostedPortsFor(0).Admitted));

        Assert.Equal(Config.ServerStateDirFor(0) + ".2", Config.ServerStateDirFor(2));
        Assert.Equal(Config.TailnetServerStateDirFor(0) + ".2", Config.TailnetServerStateDirFor(2));
        // BRIDGE_STATE_DIR replaces the base, and the slot suffix is still added to it.
        WithEnv("BRIDGE_STATE_DIR", "/srv/bridge", () => Assert.Equal("/srv/bridge.1", Config.ServerStateDirFor(1)));
    }
}
