// Stand-in for bridge-tailnet, the tailnet client: no tailnet here, only its reports.

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BridgeStubs;

static class TailnetClient
{
    /// <summary>
    /// With --authkey it takes an address (100.64.x.y, from a hash of what it was given) and saves
    /// it in its state folder. Without a key or a saved address it needs a login. Then it reports
    /// the address, running, and whether the control server answers, and stays until killed.
    /// </summary>
    public static int Run(string[] args)
    {
        string? Arg(string name)
        {
            var at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        var control = Arg("--control") ?? "";
        var stateDir = Arg("--state") ?? ".";
        var key = Arg("--authkey");
        Directory.CreateDirectory(stateDir);
        var addressFile = Path.Combine(stateDir, "address");
        if (key is not null)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{control}\n{Arg("--hostname")}\n{key}"));
            File.WriteAllText(addressFile, $"100.64.{hash[0]}.{hash[1]}");
        }
        if (!File.Exists(addressFile))
        {
            Report("state", "needs-login");
            return 1;
        }

        Report("state", "starting");
        Report("address", File.ReadAllText(addressFile).Trim());
        Report("state", "running");
        var target = Uri.TryCreate(control, UriKind.Absolute, out var uri) ? uri.Host : control;
        try
        {
            using var tcp = new TcpClient();
            if (uri is null || !tcp.ConnectAsync(uri.Host, uri.Port).Wait(3000)) throw new TimeoutException();
            Report("resolved", true);
        }
        catch (Exception)
        {
            Report("unresolved", target);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static void Report(string name, object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object> { [name] = value }));
        Console.Out.Flush();
    }
}
