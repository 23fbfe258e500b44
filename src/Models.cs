using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BridgeTray;

// Status records exchanged with the UI as JSON.
// Keep property names: they are the JSON contract.
internal sealed record SharedRoot(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("servers")] List<string>? Servers = null)
{
    /// Whether a server may see this root: no list or an empty list means
    /// every server.
    public bool IsSharedWith(string id) => Servers is not { Count: > 0 } || Servers.Contains(id);
}

/// <summary>
/// One entry per server link; state and error are tracked per server, separate from the overall
/// agent state.
/// </summary>
internal sealed record AgentConnection(
    [property: JsonPropertyName("serverId")] string ServerId,
    [property: JsonPropertyName("state")] AgentState State,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("lastError")] string? LastError = null,
    [property: JsonPropertyName("agentOnly")] bool? AgentOnly = null);

/// <summary>
/// A null connections list is allowed and means no per-server entries were sent.
/// </summary>
internal sealed record AgentStatus(
    [property: JsonPropertyName("state")] AgentState State,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("connections")] List<AgentConnection>? Connections = null);

/// <summary>
/// One file operation by a tool; ok is false on failure, with detail carrying any message.
/// </summary>
internal sealed record ActivityEvent(
    [property: JsonPropertyName("tool")] string Tool,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("at")] double At,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>
/// Per shared root; ready and embedding report lexical and embedding stages separately, and
/// indexBytes may be absent.
/// </summary>
internal sealed record IndexProgress(
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("ready")] bool Ready,
    [property: JsonPropertyName("embedding")] bool Embedding,
    [property: JsonPropertyName("filesEmbedded")] int FilesEmbedded,
    [property: JsonPropertyName("chunksEmbedded")] int ChunksEmbedded,
    [property: JsonPropertyName("lexicalFiles")] int LexicalFiles,
    [property: JsonPropertyName("ragEnabled")] bool RagEnabled,
    [property: JsonPropertyName("indexBytes")] long? IndexBytes = null);

/// <summary>
/// TotalBytes may not be known early, so guard division when computing a download percentage.
/// </summary>
internal sealed record ModelStatus(
    [property: JsonPropertyName("phase")] ModelPhase Phase,
    [property: JsonPropertyName("downloadedBytes")] long DownloadedBytes,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("error")] string? Error);

// Requests the agent repeats in its activity frames until they are dealt with; each id is acted on
// once.

/// <summary>
/// Asks the tray to pick a folder to share; servers, when sent, scope the new root.
/// </summary>
internal sealed record PickFolderRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("servers")] List<string>? Servers = null);

/// <summary>A notice to show on the desktop.</summary>
internal sealed record DesktopNotice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body);

/// <summary>A message for this machine's user; clicking it opens the window.</summary>
internal sealed record ImRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("text")] string Text);

/// <summary>Asks the window to open at a route.</summary>
internal sealed record PopoutRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("route")] string Route);
