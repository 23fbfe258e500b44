using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridgeTray;

internal sealed record Activity(
    [property: JsonPropertyName("busy")] bool Busy,
    [property: JsonPropertyName("inFlight")] int InFlight,
    [property: JsonPropertyName("counters")] Dictionary<string, int> Counters,
    [property: JsonPropertyName("recent")] List<ActivityEvent> Recent,
    [property: JsonPropertyName("indexing")] List<IndexProgress> Indexing,
    [property: JsonPropertyName("model")] ModelStatus Model,
    [property: JsonPropertyName("imRequests")] List<ImRequest>? ImRequests = null,
    [property: JsonPropertyName("popoutRequests")] List<PopoutRequest>? PopoutRequests = null,
    [property: JsonPropertyName("pickFolderRequests")] List<PickFolderRequest>? PickFolderRequests = null,
    [property: JsonPropertyName("desktopNotices")] List<DesktopNotice>? DesktopNotices = null);

internal sealed class AgentClient
{
    // The agent listens on a NAMED PIPE, not TCP: no port allocation, no firewall prompt,
    // no exposure to the network or other apps.
    static SocketsHttpHandler PipeHandler() => new()
    {
        ConnectCallback = async (_, ct) =>
        {
            var pipe = new NamedPipeClientStream(".", Config.AgentPipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // The 2000 ms connect wait is separate from the HttpClient timeout; a pipe that is
            // busy or absent fails here before any request is sent.
            await pipe.ConnectAsync(2000, ct).ConfigureAwait(false);
            return pipe;
        }
    };

    // An agent is considered present when its pipe accepts a connection.
    public static bool IsListening()
    {
        try
        {
            using var p = new NamedPipeClientStream(".", Config.AgentPipeName,
                PipeDirection.InOut);
            // The 500 ms probe opens and immediately closes a real connection, so the agent sees
            // one short-lived client on each check.
            p.Connect(500);
            return true;
        }
        catch { return false; }
    }

    // Action calls use a short 4 s timeout.
    readonly HttpClient http = new(PipeHandler()) { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(4) };
    static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// BaseAddress is declared after the instance field http that reads it, but static initializers
    /// run before any instance is built, so http always sees the finished Uri.
    /// </summary>
    static readonly Uri BaseAddress = new("http://agent/"); // placeholder; SocketsHttpHandler routes to the pipe

    public async Task<AgentStatus> GetStatusAsync(CancellationToken ct = default)
    {
        using var resp = await http.GetAsync("/api/status", ct).ConfigureAwait(false);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<AgentStatus>(JsonOpts, ct).ConfigureAwait(false)
               ?? throw new ApiException("empty status response");
    }

    public async Task<Activity> GetActivityAsync(CancellationToken ct = default)
    {
        using var resp = await http.GetAsync("/api/activity", ct).ConfigureAwait(false);
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadFromJsonAsync<Activity>(JsonOpts, ct).ConfigureAwait(false)
               ?? throw new ApiException("empty activity response");
    }

    /// <summary>
    /// Subscribe to the agent's SSE stream (/api/events) and hand each activity frame to
    /// <paramref name="onEvent"/>. Returns when the server closes the stream or the token is
    /// cancelled; reconnecting is up to the caller.
    /// </summary>
    public async Task StreamActivityAsync(Action<Activity> onEvent, CancellationToken ct)
    {
        // Streams need an unbounded timeout (the 4 s action timeout would sever the stream).
        using var streamHttp = new HttpClient(PipeHandler()) { BaseAddress = BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        // ResponseHeadersRead so reads hand us each SSE line as it lands instead of buffering the
        // whole infinite response; one StreamReader per connection, not per line.
        using var resp = await streamHttp.GetAsync("/api/events",
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Unlike the other calls this uses EnsureSuccessStatusCode, so a failed subscribe surfaces
        // as HttpRequestException rather than ApiException, and any error body is not read.
        resp.EnsureSuccessStatusCode();
        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // ReadLineAsync returns null only at end of stream, which is the server closing;
            // cancellation throws instead of returning null.
            if (line is null) break; // server closed the stream
            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
            // Six characters is the length of the "data: " prefix, so the payload is everything
            // after it on the same line; a frame spread over several data lines is not joined.
            var payload = line[6..];
            try
            {
                var act = JsonSerializer.Deserialize<Activity>(payload, JsonOpts);
                if (act is not null) onEvent(act);
            }
            catch { /* malformed frame — skip it, the next one will catch us up */ }
        }
    }

    /// <summary>
    /// ReadRootsAsync runs EnsureOkAsync first, so error statuses raise ApiException here too.
    /// </summary>
    public async Task<List<SharedRoot>> GetRootsAsync(CancellationToken ct = default)
    {
        using var resp = await http.GetAsync("/api/roots", ct).ConfigureAwait(false);
        return await ReadRootsAsync(resp, ct).ConfigureAwait(false);
    }

    public async Task<List<SharedRoot>> AddRootAsync(string path, string? name,
        IReadOnlyCollection<string> servers, string? pickId = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["root"] = path };
        if (!string.IsNullOrEmpty(name)) body["name"] = name;
        // Servers are sent only when non-empty, so an empty collection leaves the scoping to the
        // agent's default rather than sending an empty list.
        if (servers.Count > 0) body["servers"] = servers;
        // Optional batch tag sent along with the root.
        if (!string.IsNullOrEmpty(pickId)) body["pickId"] = pickId;
        using var resp = await SendJsonAsync(HttpMethod.Post, "/api/roots", body, ct).ConfigureAwait(false);
        return await ReadRootsAsync(resp, ct).ConfigureAwait(false);
    }

    public async Task<List<SharedRoot>> RemoveRootAsync(string path, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["root"] = path };
        using var resp = await SendJsonAsync(HttpMethod.Delete, "/api/roots", body, ct).ConfigureAwait(false);
        return await ReadRootsAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Re-scopes an existing root's servers.</summary>
    public async Task<List<SharedRoot>> SetRootServersAsync(string path,
        IReadOnlyCollection<string> servers, CancellationToken ct = default)
    {
        // Here servers is always sent, even when empty, since re-scoping must be able to clear the
        // list.
        var body = new Dictionary<string, object?> { ["root"] = path, ["servers"] = servers };
        using var resp = await SendJsonAsync(HttpMethod.Patch, "/api/roots", body, ct).ConfigureAwait(false);
        return await ReadRootsAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort: tells the agent this process is on its way out and expected back within
    /// two minutes. Fire-and-forget over the /api/going-away route with a 2.5 s cap; never throws.
    /// </summary>
    public static void AnnounceGoingAway(string reason = "update")
    {
        try
        {
            // Task.Run keeps the async send off any UI synchronization context, so blocking with
            // Wait cannot deadlock on a continuation that needs the calling thread.
            Task.Run(async () =>
            {
                using var client = new HttpClient(PipeHandler()) { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(2) };
                // 120_000 ms is the two-minute return window promised to the agent.
                var body = new Dictionary<string, object?> { ["reason"] = reason, ["expectBackMs"] = 120_000 };
                // The 2 s client timeout sits inside the 2.5 s wait, so the request normally ends
                // before the wait gives up; the response is disposed unread, and a failed status
                // is ignored.
                using var resp = await client.PostAsync("/api/going-away", JsonContent.Create(body, options: JsonOpts))
                    .ConfigureAwait(false);
            }).Wait(TimeSpan.FromMilliseconds(2500));
        }
        catch { }
    }

    async Task<HttpResponseMessage> SendJsonAsync(HttpMethod method, string path,
        Dictionary<string, object?> body, CancellationToken ct)
    {
        // Web defaults give camelCase names and case-insensitive reads; the dictionary keys are
        // sent exactly as written.
        var req = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body, options: JsonOpts) };
        return await http.SendAsync(req, ct).ConfigureAwait(false);
    }

    static async Task<List<SharedRoot>> ReadRootsAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await EnsureOkAsync(resp, ct).ConfigureAwait(false);
        // A successful body that is null or lacks "roots" yields an empty list instead of
        // throwing, unlike status and activity, which throw ApiException.
        return (await resp.Content.ReadFromJsonAsync<RootsResponse>(JsonOpts, ct).ConfigureAwait(false))?.Roots
               ?? [];
    }

    static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        string? message = null;
        try
        {
            // Reading the error body may throw on non-JSON content; that is caught so the
            // status-code message is used.
            var err = await resp.Content.ReadFromJsonAsync<ErrorResponse>(JsonOpts, ct).ConfigureAwait(false);
            message = err?.Error;
        }
        catch { /* non-JSON error body */ }
        // When the body has no usable "error" field the status code is given instead, for example
        // "request failed (404)".
        throw new ApiException(message ?? $"request failed ({(int)resp.StatusCode})");
    }

    sealed record RootsResponse([property: JsonPropertyName("roots")] List<SharedRoot> Roots);
    sealed record ErrorResponse([property: JsonPropertyName("error")] string? Error);

    public sealed class ApiException(string message) : Exception(message);
}
