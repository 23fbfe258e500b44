// Stand-in for the programs an installed tray starts: bridge-agent, bridge-tailnet, headscale,
// tailnet-sidecar, bridge-server and the Bridge window, plus a receiver for problem reports. One
// exe, copied under each name; it acts by the name it was started under.

using System.Reflection;

namespace BridgeStubs;

static class Program
{
    static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location);
        if (args.Length > 0 && args[0] == "report-receiver") name = "report-receiver";
        switch (name)
        {
            case "bridge-agent": return Agent.Run();
            case "bridge-tailnet": return TailnetClient.Run(args);
            case "headscale": return Daemons.Headscale();
            case "tailnet-sidecar": return Daemons.Sidecar();
            case "bridge-server": return Daemons.Server();
            case "Bridge": return Window(args);
            case "report-receiver": return ReportReceiver.Run(args);
            default:
                Console.Error.WriteLine($"{name}: not a program this stand-in plays");
                return 2;
        }
    }

    /// <summary>The window: says how it was started, on stdout and in desktop.log, and exits.</summary>
    static int Window(string[] args)
    {
        var line = $"Bridge window: port {Environment.GetEnvironmentVariable("BRIDGE_ONBOARD_PORT")} " +
                   $"token {Environment.GetEnvironmentVariable("BRIDGE_ONBOARD_TOKEN")} args [{string.Join(" ", args)}]";
        Console.WriteLine(line);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, "desktop.log"), line + Environment.NewLine);
        return 0;
    }
}
