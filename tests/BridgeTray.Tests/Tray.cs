using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BridgeTray.Tests;

/// <summary>
/// BridgeTray.exe started the way a user starts it, with an invite link so that it opens the window
/// stand-in, which writes the control API's port and token to desktop.log. Each has its own user
/// folders, port and agent pipe name; disposing it kills it and everything it started, found by
/// those folders in their environment.
/// </summary>
sealed class Tray : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly Process process;

    public string Root { get; } = Path.Combine(Isolation.Root, "tray-" + Guid.NewGuid().ToString("N"));
    public int Port { get; } = Isolation.FreePort();
    public string Pipe { get; } = "bridgetray-test-" + Guid.NewGuid().ToString("N");
    public string Token { get; }

    public string ConfigHome => Path.Combine(Root, "config");
    public string DataHome => Path.Combine(Root, "data");
    public string DesktopLog => Path.Combine(DataHome, "Bridge", "desktop.log");

    /// <param name="prepare">Runs before the start, to lay down what the tray finds.</param>
    public Tray(Action<Tray>? prepare = null, string inviteKey = "start", Dictionary<string, string>? env = null)
    {
        Directory.CreateDirectory(Root);
        prepare?.Invoke(this);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BridgeTray.exe"), "bridgeapp://join/" + inviteKey)
        {
            UseShellExecute = false,
            WorkingDirectory = Root,
        };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
        start.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
        start.EnvironmentVariables["BRIDGE_REPO_ROOT"] = Root;
        start.EnvironmentVariables["BRIDGE_ONBOARD_PORT"] = Port.ToString();
        start.EnvironmentVariables["AGENT_SOCKET"] = Pipe;
        foreach (var pair in env ?? new()) start.EnvironmentVariables[pair.Key] = pair.Value;
        process = Process.Start(start)!;

        Match? line = null;
        Isolation.Eventually(() => File.Exists(DesktopLog)
            && (line = Regex.Match(File.ReadAllText(DesktopLog), @"port (\d+) token ([0-9a-f]+)")).Success, "the window stand-in started");
        Assert.Equal(Port.ToString(), line!.Groups[1].Value);
        Token = line.Groups[2].Value;
        // The window is opened just after the control server starts listening.
        Isolation.Eventually(() => Call("GET", "/status").Status == 200, "the control API answers");
    }

    public (int Status, JsonElement Json) Call(string method, string path, object? body = null, bool withToken = true)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{Port}{path}");
        if (withToken) request.Headers.Add("x-bridge-onboard-token", Token);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return ((int)response.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    public bool HasExited => process.HasExited;

    /// <summary>Kills the programs the tray started whose command line names <paramref name="program"/>.</summary>
    public void Kill(string program) =>
        Isolation.Kill(Isolation.StartedWith("XDG_DATA_HOME", DataHome).Where(p => p.CommandLine.Contains(program)).Select(p => p.Pid));

    /// <summary>Sends one request straight to the agent the tray started, on its pipe.</summary>
    public (int Status, string Body) CallAgent(string method, string path, string json = "")
    {
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", Pipe, System.IO.Pipes.PipeDirection.InOut);
        pipe.Connect(5000);
        var request = Encoding.UTF8.GetBytes($"{method} {path} HTTP/1.1\r\nHost: agent\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}");
        pipe.Write(request, 0, request.Length);
        var reply = new StreamReader(pipe).ReadToEnd();
        return (int.Parse(reply.Split(' ')[1]), reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
    }

    /// <summary>Runs with the tray's agent pipe as this process's, for the tray's own AgentClient.</summary>
    public T WithAgent<T>(Func<AgentClient, Task<T>> call)
    {
        var result = default(T)!;
        Isolation.WithEnv("AGENT_SOCKET", Pipe, () => result = call(new AgentClient()).GetAwaiter().GetResult());
        return result;
    }

    public void Dispose()
    {
        Isolation.Kill(Isolation.StartedWith("XDG_DATA_HOME", DataHome).Select(p => p.Pid));
        process.Dispose();
    }
}
