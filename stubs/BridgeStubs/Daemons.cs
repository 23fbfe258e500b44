// Stand-ins for a hosted Bridge's daemons: headscale (the tailnet control plane), tailnet-sidecar
// (the Bridge's node on it) and bridge-server. There is no tailnet here: the first two only listen
// on their ports, answer GET / with their name and keep a state folder.

using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridgeStubs;

static class Daemons
{
    public static int Headscale() => Listen("headscale", "HEADSCALE_STATE_DIR", "HEADSCALE_PORT");

    public static int Sidecar() => Listen("tailnet-sidecar", "SIDECAR_STATE_DIR", "SIDECAR_PORT", "SIDECAR_SOCKS_PORT");

    static int Listen(string name, string stateVariable, params string[] portVariables)
    {
        var stateDir = Environment.GetEnvironmentVariable(stateVariable) ?? name;
        Directory.CreateDirectory(stateDir);
        var settings = new JsonObject();
        foreach (var variable in new[] { stateVariable }.Concat(portVariables).Append("SIDECAR_CONTROL_URL").Append("SIDECAR_ADMIT_PORTS"))
            if (Environment.GetEnvironmentVariable(variable) is { } value) settings[variable] = value;
        File.WriteAllText(Path.Combine(stateDir, name + ".json"), settings.ToJsonString());
        foreach (var variable in portVariables)
        {
            var port = int.Parse(Environment.GetEnvironmentVariable(variable) ?? throw new ArgumentException($"{variable} is not set"));
            Task.Run(() => Http.ServeTcp(port, (_, stream) => Http.Reply(stream, 200, name, "text/plain")));
            Console.WriteLine($"{name}: listening on {port}");
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Listens on PORT. The team set-up it was first started with (BRIDGE_TEAM_OWNER,
    /// BRIDGE_TEAM_NAME, BRIDGE_TEAM_DISPLAY_NAME) is kept in settings.json in BRIDGE_STATE_DIR
    /// and answered at GET /api/team.
    /// </summary>
    public static int Server()
    {
        var stateDir = Environment.GetEnvironmentVariable("BRIDGE_STATE_DIR") ?? "server";
        var port = int.Parse(Environment.GetEnvironmentVariable("PORT") ?? "2687");
        Directory.CreateDirectory(stateDir);
        var settingsPath = Path.Combine(stateDir, "settings.json");
        if (!File.Exists(settingsPath))
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["owner"] = Environment.GetEnvironmentVariable("BRIDGE_TEAM_OWNER"),
                ["teamName"] = Environment.GetEnvironmentVariable("BRIDGE_TEAM_NAME"),
                ["displayName"] = Environment.GetEnvironmentVariable("BRIDGE_TEAM_DISPLAY_NAME"),
            }));
        Console.WriteLine($"bridge-server: listening on {port}");
        Http.ServeTcp(port, (request, stream) =>
        {
            if (request.Path == "/api/team") Http.Reply(stream, 200, File.ReadAllText(settingsPath));
            else Http.Reply(stream, 200, "bridge-server", "text/plain");
        });
        return 0;
    }
}
