using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BridgeTray;

/// Diagnostics > "Report a problem". Gathers the logs, the install's identity,
/// the joined servers and a few machine facts, masks credentials, and sends it
/// all gzipped to the report receiver the moment the person asks.
internal static class ProblemReport
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// Lines kept from the end of each log.
    public const int TailLines = 2000;

    public sealed record Section(string Name, string Path);

    /// Everything worth collecting — the tray's own logs, every daemon's captured
    /// output, the tray's crash log and the desktop app's log. Files that don't
    /// exist are left out.
    public static List<Section> LogSections(IReadOnlyDictionary<string, string> daemonLogs)
    {
        var sections = new List<Section>();
        try
        {
            // Errors while listing the tray's log folder are swallowed, and the daemon, crash and
            // desktop logs are still gathered.
            if (Directory.Exists(LogFile.Directory))
                foreach (var f in Directory.EnumerateFiles(LogFile.Directory, "*.log").OrderBy(f => f,
                             StringComparer.OrdinalIgnoreCase))
                    sections.Add(new Section(System.IO.Path.GetFileNameWithoutExtension(f), f));
        }
        catch { }
        // Sorted by key so sections appear in a stable order from one report to the next.
        foreach (var (daemon, path) in daemonLogs.OrderBy(kv => kv.Key))
            if (File.Exists(path)) sections.Add(new Section($"daemon-{daemon}", path));
        if (File.Exists(CrashLog.Path))
            sections.Add(new Section("tray-crash", CrashLog.Path));
        // The desktop app keeps its own plain log.
        var desktopLog = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Bridge", "desktop.log");
        if (File.Exists(desktopLog))
            sections.Add(new Section("desktop", desktopLog));
        return sections;
    }

    /// A random id for this install, created on first use and kept in the tray's
    /// state folder.
    public static string ClientId
    {
        get
        {
            var file = System.IO.Path.Combine(Config.TrayStateDir, "report-client-id");
            try
            {
                // An empty or whitespace-only file is treated as missing, and a new id overwrites
                // it.
                if (File.Exists(file))
                {
                    var id = File.ReadAllText(file).Trim();
                    if (id.Length > 0) return id;
                }
                var fresh = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Config.TrayStateDir);
                File.WriteAllText(file, fresh);
                return fresh;
            }
            catch { return "unknown"; }
        }
    }

    /// Read a small text file, trimmed, or null when it isn't there.
    private static string? ReadTrimmed(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } s ? s : null : null; }
        catch { return null; }
    }

    /// The same identity everything else reports under, plus the versions involved.
    public static Dictionary<string, object?> Identity(string? machineId, bool hosts)
    {
        var id = new Dictionary<string, object?>
        {
            ["clientId"] = ClientId,
            ["platform"] = "windows",
            ["osVersion"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["arch"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ["trayVersion"] = Updater.DisplayVersion,
            ["profile"] = Config.Profile,
            ["hosts"] = hosts
        };
        if (!string.IsNullOrEmpty(machineId)) id["machineId"] = machineId;
        // The Headscale install id, present once the daemon has finished setup.
        if (ReadTrimmed(System.IO.Path.Combine(Config.ServerStateDir, "install-id")) is { } installId)
            id["installId"] = installId;
        // The bundled desktop app's version, when it can be read.
        if (Config.BundledDesktopExe is { } exe)
        {
            try
            {
                var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                if (!string.IsNullOrEmpty(v)) id["desktopVersion"] = v;
            }
            catch { }
        }
        return id;
    }

    /// Credentials that must never reach our server. The prefixed Headscale and
    /// Tailscale keys are matched first so their prefixes survive.
    private static readonly (Regex re, string repl)[] Patterns =
    {
        (new Regex(@"hskey-[A-Za-z0-9_\-]+"), "hskey-[redacted]"),
        (new Regex(@"tskey-[A-Za-z0-9_\-]+"), "tskey-[redacted]"),
        (new Regex(@"(?i)(auth-?key[=: ""]+)[A-Za-z0-9_\-]{16,}"), "$1[redacted]"),
        (new Regex(@"(?i)(bearer\s+)[A-Za-z0-9._\-~+/=]{8,}"), "$1[redacted]"),
        (new Regex(@"(?i)((?:SIDECAR_TOKEN|HEADSCALE_API_KEY|AGENT_ENROLL_SECRET|[A-Z_]*API_KEY|[A-Z_]*SECRET)\s*[=:]\s*)\S+"), "$1[redacted]"),
        (new Regex(@"(?i)(privkey:|nodekey:|mkey:|discokey:)[0-9a-f]{16,}"), "$1[redacted]")
    };

    /// Mask credentials and the user's profile path.
    public static string Redact(string text)
    {
        var result = text;
        foreach (var (re, repl) in Patterns)
            result = re.Replace(result, repl);

        // Logs carry full install paths, which on a per-user install include the
        // account's name.
        var me = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // A profile path of three characters or fewer would be a bare drive root such as "C:\",
        // and replacing that would turn every path on the drive into "~".
        if (me.Length > 3)
            result = result.Replace(me, "~", StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// The same treatment for nested values: dictionaries, lists and parsed JSON are walked,
    /// and only strings are masked — numbers, booleans and keys pass through untouched.
    public static object? RedactValue(object? value) => value switch
    {
        null => null,
        string s => Redact(s),
        JsonElement { ValueKind: JsonValueKind.String } j => Redact(j.GetString()!),
        JsonElement { ValueKind: JsonValueKind.Object } j => j.EnumerateObject().ToDictionary(p => p.Name, p => RedactValue(p.Value)),
        JsonElement { ValueKind: JsonValueKind.Array } j => j.EnumerateArray().Select(e => RedactValue(e)).ToList(),
        System.Collections.IDictionary d => d.Keys.Cast<object>()
            .ToDictionary(k => k.ToString() ?? "", k => RedactValue(d[k])),
        System.Collections.IEnumerable e => e.Cast<object>().Select(RedactValue).ToList(),
        _ => value
    };

    /// Every server entry this app has joined, without the agent id and with the
    /// tailnet fingerprint shortened.
    private static object ServersForReport()
    {
        try
        {
            if (!File.Exists(Servers.StorePath)) return new List<object>();
            using var doc = JsonDocument.Parse(File.ReadAllText(Servers.StorePath));
            var list = new List<Dictionary<string, object?>>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var entry = JsonSerializer.Deserialize<Dictionary<string, object?>>(el.GetRawText())
                    ?? new Dictionary<string, object?>();
                // Internal matching handles, not identifying — and never needed here.
                entry.Remove("agentId");
                // Keeps the first 8 characters and an ellipsis; values of 8 characters or fewer
                // pass through unchanged.
                if (entry.TryGetValue("tailnetFingerprint", out var fp) && fp?.ToString() is { Length: > 8 } f)
                    entry["tailnetFingerprint"] = f[..8] + "…"; // for matching the host's device list, not the full tailnet
                list.Add(entry);
            }
            return list;
        }
        catch { return new List<object>(); }
    }

    /// What's being sent, shown before the person clicks "Send".
    public static Dictionary<string, object?> Preview(
        Dictionary<string, object?> identity,
        List<Section> sections)
    {
        return new Dictionary<string, object?>
        {
            ["identity"] = identity,
            ["sections"] = sections.Select(s => new Dictionary<string, object?>
            {
                ["name"] = s.Name,
                ["bytes"] = File.Exists(s.Path) ? new FileInfo(s.Path).Length : 0L,
                ["path"] = Redact(s.Path)
            }).ToList(),
            ["tailLines"] = TailLines,
            ["includes"] = new[] { "Diagnostics (everything on the Diagnostics screen)",
                                   "The list of Bridges this machine has joined",
                                   "Free disk space and which Bridge ports are in use" },
            ["excludes"] = new[] { "Databases, chats and files", ".env and other settings files",
                                   "Private keys, tokens and invite keys" },
            ["url"] = Url
        };
    }

    /// The receiver's address. Overridable for testing; defaults to the report
    /// endpoint.
    public static string Url =>
        System.Environment.GetEnvironmentVariable("BRIDGE_REPORT_URL")
        is { Length: > 0 } u ? u : metrics;

    /// Above this many bytes of serialized report, the logs are cut down to a
    /// shorter tail.
    private const int MaxRawBytes = 24 * 1024 * 1024;

    /// Assemble the report and POST it gzipped. Returns the reference number, or a
    /// user-readable reason on failure.
    public static (string? ReportId, string? Error) Send(string note,
        string contact,
        Dictionary<string, object?> identity,
        Dictionary<string, object?> diagnostics,
        List<Section> sections,
        Dictionary<string, object?> summary)
    {
        try
        {
            // ToDictionary throws on duplicate names; the names come from tray log file names,
            // "daemon-" keys, "tray-crash" and "desktop", and any collision ends up in the general
            // catch below.
            var logs = sections.ToDictionary(s => s.Name,
                s => (object?)LogFile.Tail(s.Path, TailLines, 2_097_152).Select(Redact).ToList());

            var report = new Dictionary<string, object?>
            {
                ["version"] = 1,
                // UTC, so reports from any timezone line up.
                ["createdAt"] = DateTime.UtcNow.ToString("o"),
                ["identity"] = identity,
                ["note"] = note,
                ["diagnostics"] = RedactValue(diagnostics),
                ["servers"] = RedactValue(ServersForReport()),
                ["system"] = SystemFacts(),
                ["logs"] = logs
            };
            if (contact.Length > 0) report["contact"] = contact;

            var json = JsonSerializer.SerializeToUtf8Bytes(report);
            // The first pass keeps up to 2000 lines or 2 MB per log; if the total still passes 24
            // MB, every log is cut to 500 lines or 512 KB and the report is marked truncated.
            if (json.Length > MaxRawBytes)
            {
                // Too large: keep a shorter tail of each log.
                report["logs"] = sections.ToDictionary(s => s.Name,
                    s => (object?)LogFile.Tail(s.Path, 500, 524_288).Select(Redact).ToList());
                report["truncated"] = true;
                json = JsonSerializer.SerializeToUtf8Bytes(report);
            }
            byte[] gz;
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray, because disposal writes the
                // final block and trailer; leaveOpen keeps the MemoryStream readable afterwards.
                using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    gzip.Write(json);
                gz = ms.ToArray();
            }

            // A summary for the receiver travels in a header, redacted like the rest.
            var meta = new Dictionary<string, object?>(identity.ToDictionary(kv => kv.Key, kv => kv.Value))
            {
                ["note"] = note.Length > 4_000 ? note[..4_000] : note,
                ["summary"] = summary
            };
            meta.Remove("arch");
            if (contact.Length > 0) meta["contact"] = contact.Length > 200 ? contact[..200] : contact;
            // Base64url without padding, so the JSON fits in a header value; for example, 4 bytes
            // of JSON give 8 base64 characters ending "==", which are sent as 6.
            var header = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(RedactValue(meta)))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');

            using var request = new HttpRequestMessage(HttpMethod.Post, Url)
            {
                Content = new ByteArrayContent(gz)
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            request.Headers.TryAddWithoutValidation("X-Bridge-Report", header);

            using var response = Http.Send(request);
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A success status without a readable reportId is still treated as a failure, so the
            // caller always gets either a reference number or a reason.
            if (response.IsSuccessStatusCode && ParseReportId(text) is { } rid)
                return (rid, null);
            return (null, "Bridge didn't accept the report: " + (ParseError(text) ?? $"HTTP {(int)response.StatusCode}"));
        }
        catch (HttpRequestException e)
        {
            return (null, "Couldn't send the report: " + e.Message);
        }
        catch (TaskCanceledException)
        {
            return (null, "Sending the report timed out. Check your connection and try again.");
        }
        catch (Exception e)
        {
            CrashLog.Record("Problem report", e);
            return (null, "Could not assemble the report: " + e.Message);
        }
    }

    /// Free disk space where the tray keeps its state, and which Bridge ports have
    /// a listener.
    private static Dictionary<string, object?> SystemFacts()
    {
        var facts = new Dictionary<string, object?>();
        try
        {
            // If the free space can't be read, diskFreeBytes is left out of the report rather than
            // failing it.
            if (System.IO.Path.GetPathRoot(Config.TrayStateDir) is { Length: > 0 } root)
                facts["diskFreeBytes"] = new DriveInfo(root).AvailableFreeSpace;
        }
        catch { }
        // Bridge's own ports, plus those of every hosted slot (1-9) that has data.
        var p = Config.PortOffset;
        // Each fixed port is shifted by the configured offset; 5173 and the onboarding port are
        // not. Distinct below removes overlaps with the hosted slot ports.
        var ports = new List<int> { 2600 + p, 2620 + p, 2640 + p, 2660 + p, 2661 + p,
            2662 + p, 2687 + p, 5173, Config.OnboardingPort };
        for (var s = 1; s <= 9; s++)
            if (LocalReset.SlotHasData(s))
            {
                var hosted = Config.HostedPortsFor(s);
                ports.AddRange(new[] { hosted.Headscale, hosted.Sidecar, hosted.Socks, hosted.Server });
            }
        facts["portsListening"] = ports.Distinct().ToDictionary(p => p.ToString(), p => (object)ServerProcess.Listening(p));
        return facts;
    }

    private const string metrics = "https://metrics.report-intake.example/v1/report";

    private static string? ParseReportId(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("reportId", out var rid) ? rid.GetString() : null;
        }
        catch { return null; }
    }

    private static string? ParseError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch { return null; }
    }
}
