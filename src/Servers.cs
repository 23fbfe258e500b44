using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridgeTray;

/// <summary>
/// One Bridge this machine has joined or hosts. A controlUrl means the Bridge is reached over its
/// tailnet; a hostedSlot means this machine runs it.
/// </summary>
internal sealed record ServerEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("accent")] string? Accent = null,
    [property: JsonPropertyName("enabled")] bool Enabled = true,
    [property: JsonPropertyName("agentId")] string? AgentId = null,
    [property: JsonPropertyName("tailnetFingerprint")] string? TailnetFingerprint = null,
    [property: JsonPropertyName("controlUrl")] string? ControlUrl = null,
    [property: JsonPropertyName("hostedSlot")] int? HostedSlot = null)
{
    /// <summary>The label, else the url's host, else the url as written.</summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? Label!
        : Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host : Url;

    [JsonIgnore]
    public bool UsesTailnet => !string.IsNullOrEmpty(ControlUrl);
}

/// <summary>
/// The per-profile store of joined Bridges: a JSON array in servers.json, read on every call so
/// that the agent's and the tray's views never drift. A missing or unreadable file is an empty
/// list.
/// </summary>
internal static class Servers
{
    static readonly object gate = new();
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// Beside the default profile's folders, or in a folder of the profile's own name.
    public static string BaseDir => Config.IsDevProfile
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge", Config.Profile)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge");

    public static string StorePath => Path.Combine(BaseDir, "servers.json");

    /// The file the agent reads its server list from: the store itself.
    public static string DescriptorPath => StorePath;

    public static List<ServerEntry> All()
    {
        lock (gate) return Load();
    }

    /// In store order.
    public static List<ServerEntry> Enabled() => All().Where(s => s.Enabled).ToList();

    public static ServerEntry? Find(string id) =>
        All().FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the entry, or replaces the one with its id in place.</summary>
    public static void Save(ServerEntry entry)
    {
        lock (gate)
        {
            var list = Load();
            var at = list.FindIndex(s => string.Equals(s.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) list[at] = entry;
            else list.Add(entry);
            Write(list);
        }
    }

    /// <summary>Changes one entry; false when there is no entry with that id.</summary>
    public static bool Update(string id, Func<ServerEntry, ServerEntry> change)
    {
        lock (gate)
        {
            var list = Load();
            var at = list.FindIndex(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (at < 0) return false;
            list[at] = change(list[at]);
            Write(list);
            return true;
        }
    }

    /// <summary>False when there was no entry with that id.</summary>
    public static bool Remove(string id)
    {
        lock (gate)
        {
            var list = Load();
            if (list.RemoveAll(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) == 0) return false;
            Write(list);
            return true;
        }
    }

    static List<ServerEntry> Load()
    {
        try
        {
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<ServerEntry>>(File.ReadAllText(StorePath), JsonOpts) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    static void Write(List<ServerEntry> list)
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(list, JsonOpts));
    }
}
