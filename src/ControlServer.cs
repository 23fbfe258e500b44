/*
 * Runs a small JSON-over-HTTP server on the loopback interface and answers one request per
 * connection by calling delegates that the host assigns. The accept loop starts a concurrent
 * handler for each connection. Each handler buffers bytes until HttpRequest.TryParse sees a
 * complete head and body, then checks the token header in fixed time. Route then folds any server
 * id into a route shape, and a switch picks the delegate. Three locks guard the shared state: gate
 * covers listener and cts, routeGate covers the route queue, and inviteGate covers the single
 * invitation slot. Start must run before anything can connect, and Stop cancels everything so that
 * Start can run again.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BridgeTray;

/// <summary>
/// A loopback-only HTTP endpoint through which the tray's companion UI reads status and asks the
/// agent to act. Every request must carry <see cref="Token"/>. Routes queued with
/// <see cref="Request"/> are handed out, oldest first, in the next <c>/status</c> reply as
/// <c>{request: "...", requests: [...], ...}</c>.
/// </summary>
internal sealed class ControlServer : IDisposable {
    /// <summary>
    /// Guards listener and cts, so Start and Stop cannot interleave and a second Start while the
    /// server is running returns early.
    /// </summary>
    private readonly object gate = new();

    // Surfaces that open straight to a setting ask for it by a short route name; the tray picks
    // these up from /status, and nothing happens without the shared token.
    private const int MaxPendingRoutes = 8;
    /// <summary>
    /// Kept in insertion order with no duplicates and at most MaxPendingRoutes entries. With 8
    /// routes queued, a new ninth route pushes out the oldest one.
    /// </summary>
    private readonly List<string> pendingRoutes = new();
    /// <summary>
    /// A separate lock from gate, so queuing a route never waits on Start or Stop and the reverse.
    /// </summary>
    private readonly object routeGate = new();
    /// <summary>
    /// A single slot, not a queue; it is read and written only under inviteGate.
    /// </summary>
    private string? pendingInvite;

    /// <summary>
    /// Non-null exactly while the server is listening; Start checks it to stay idempotent.
    /// </summary>
    private TcpListener? listener;
    /// <summary>
    /// Its token is passed to the accept loop and to every connection handler, so one Cancel in
    /// Stop reaches all of them.
    /// </summary>
    private CancellationTokenSource? cts;

    /// <summary>A random secret minted for each run; every request has to present it.</summary>
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Takes the invitation key from the body. Most handlers of this shape return a failure
    /// message, which becomes a 400, or null, which becomes {"ok":true}. An unset handler answers
    /// 404, as if the endpoint did not exist.
    /// </summary>
    public Func<string, string>? OnInvite { get; set; }
    /// <summary>
    /// The returned dictionary is used as the /status reply itself, and pending routes are added to
    /// it as "request" and "requests".
    /// </summary>
    public Func<Dictionary<string, object?>>? StatusProvider { get; set; }
    public Func<List<Dictionary<string, object?>>>? ServersProvider { get; set; }
    /// <summary>
    /// The first argument is the id taken from the path, and the second is the field read from the
    /// JSON body.
    /// </summary>
    public Func<string, string, string?>? OnSetLabel { get; set; }
    public Func<string, string, string?>? OnSetAccent { get; set; }
    public Func<string, bool, string?>? OnSetEnabled { get; set; }
    /// <summary>
    /// Receives the id from DELETE /servers/{id}; it is never given a body.
    /// </summary>
    public Func<string, string?>? OnRemove { get; set; }

    /// <summary>
    /// A non-null offline message wins over the list and turns the reply into a 502 carrying that
    /// message.
    /// </summary>
    public Func<Task<(List<Dictionary<string, object?>>?, string? offline)>>? RootsProvider { get; set; }
    /// <summary>
    /// Awaited inline on the connection. Its result string follows the same failure-or-null rule as
    /// the synchronous handlers.
    /// </summary>
    public Func<string, Task<string?>>? OnAddRoot { get; set; }
    public Func<string, string, bool, Task<string?>>? OnSetRootShared { get; set; }

    public Func<Dictionary<string, object?>>? DiagnosticsProvider { get; set; }
    /// <summary>
    /// Called synchronously before the 200 is written, so the reply waits until it returns.
    /// </summary>
    public Action? OnRestartAgent { get; set; }
    public Action? OnRestartTailnet { get; set; }
    /// <summary>
    /// Unlike the restart actions, this one runs only after its 200 reply has been flushed.
    /// </summary>
    public Action? OnReset { get; set; }

    public Func<Dictionary<string, object?>>? ReportPreviewProvider { get; set; }
    /// <summary>
    /// A non-null reportId means the report went through and yields 200; otherwise the reply is a
    /// 502 carrying the error, or a default message.
    /// </summary>
    public Func<string, string, (string? reportId, string? error)>? OnSendReport { get; set; }
    public Func<string?>? OnOpenLogs { get; set; }
    public Func<string?>? OnOpenNotices { get; set; }

    public Func<Dictionary<string, object?>>? UpdateChannelProvider { get; set; }
    public Func<string, string?>? OnSetUpdateChannel { get; set; }

    public Func<Dictionary<string, object?>>? UpdateStatusProvider { get; set; }
    /// <summary>
    /// The flag comes from the body's "now" field; a missing or non-boolean value is passed as
    /// false.
    /// </summary>
    public Func<bool, string?>? OnInstallUpdate { get; set; }

    /// <summary>
    /// Arguments are username, which is required, then teamName and displayName, which default to
    /// empty strings when absent.
    /// </summary>
    public Func<string, string, string, string?>? OnCreateTeam { get; set; }
    public Func<string?>? OnAbandonCreate { get; set; }

    /// <summary>(id) -> an error or <c>null</c> on success.</summary>
    public Func<string, string?>? OnStartServer { get; set; }
    /// <summary>
    /// Gets its id from the body's "id" field rather than from the path, because "/server/..." does
    /// not match the "servers" prefix that Route folds.
    /// </summary>
    public Func<string, string?>? OnRestartServer { get; set; }
    public Func<string, string?>? OnDeleteHosted { get; set; }

    /// <summary>
    /// Re-requesting a route that is already queued keeps its original position instead of moving
    /// it to the back. Adding a new route past the cap drops the oldest entry.
    /// </summary>
    public void Request(string route) {
        lock (routeGate) {
            if (pendingRoutes.Contains(route)) return;
            pendingRoutes.Add(route);
            if (pendingRoutes.Count > MaxPendingRoutes) pendingRoutes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Copies and clears under one lock, so a Request racing with /status lands in either this
    /// reply or the next one and is never dropped.
    /// </summary>
    private List<string> TakePendingRoutes() {
        lock (routeGate) {
            var taken = new List<string>(pendingRoutes);
            pendingRoutes.Clear();
            return taken;
        }
    }

    /// <summary>Always latest-wins. A second invitation sent while a first is still waiting replaces
    /// it.</summary>
    public void SetPendingInvite(string key) { lock (inviteGate) pendingInvite = key; }

    /// <summary>Hands back the waiting invitation and clears it.</summary>
    public string? TakePendingInvite() { lock (inviteGate) { var k = pendingInvite; pendingInvite = null; return k; } }

    /// <summary>
    /// As a field initializer, this runs at construction, before any method can lock on it, so its
    /// place in the class does not matter.
    /// </summary>
    private readonly object inviteGate = new();
    /// <summary>Hands back this exact waiting invitation and clears it if it is still present.
    /// <c>false</c> means no exact copy remains.</summary>
    public bool TakePendingInvite(string key) { lock (inviteGate) { if (pendingInvite != key) return false; pendingInvite = null; return true; } }

    /// <summary>
    /// Binds to IPAddress.Loopback only, so other machines cannot reach the port.
    /// </summary>
    public void Start() {
        lock (gate) {
            // A second call while the server is listening does nothing.
            if (listener is not null) return;
            try {
                var l = new TcpListener(IPAddress.Loopback, Config.OnboardingPort);
                l.Start();
                listener = l;
                cts = new CancellationTokenSource();
                // The loop is deliberately not awaited and keeps running until the token is
                // cancelled.
                _ = AcceptLoopAsync(l, cts.Token);
            } catch (Exception) {
                // A port that is taken leaves the server off rather than taking the tray down.
                listener = null;
            }
        }
    }

    /// <summary>
    /// Cancels first, so that pending accepts and in-flight handlers see cancellation, and only
    /// then stops the socket. Fields are cleared so that a later Start binds afresh; calling Stop
    /// twice is harmless.
    /// </summary>
    public void Stop() {
        lock (gate) {
            // Each teardown step is wrapped separately, so a failure in one does not skip the
            // others or leave stale fields behind.
            try { cts?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
            cts?.Dispose();
            cts = null;
            listener = null;
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Takes the listener and token as arguments instead of reading the fields, so a Stop followed
    /// by a new Start cannot redirect an old loop onto the new listener.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener l, CancellationToken token) {
        while (!token.IsCancellationRequested) {
            TcpClient client;
            try { client = await l.AcceptTcpClientAsync(token).ConfigureAwait(false); }
            // Stop() disposed the listener; that is the normal way for this loop to end, not an
            // error worth recording.
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { break; }
            catch (Exception e) {
                // One connection failing says nothing about the next; record it and keep listening.
                CrashLog.Record("Control server accept", e);
                // A short pause keeps a repeating accept failure from spinning. Cancellation
                // during the pause ends the loop.
                try { await Task.Delay(200, token).ConfigureAwait(false); } catch { break; }
                continue;
            }
            // Connections are served concurrently; HandleAsync catches its own exceptions, so the
            // discarded task never faults unobserved.
            _ = HandleAsync(client, token);   // fire-and-forget per connection
        }
    }

    /// <summary>Enough to parse a request line, the headers, and the body -- nothing more. The body
    /// is read up to <c>Content-Length</c> rather than until the peer closes the connection.</summary>
    private sealed class HttpRequest {
        public string Method { get; private init; } = "";
        public string Path { get; private init; } = "";
        /// <summary>
        /// Built with a case-insensitive comparer, so Header("Content-Length") and
        /// Header("content-length") find the same entry.
        /// </summary>
        private Dictionary<string, string> Headers { get; init; } = new();
        public byte[] Body { get; private init; } = Array.Empty<byte>();
        public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

        /// <summary>
        /// Returns false both when more bytes are needed and when the head cannot be used. In
        /// either case the reader keeps reading until the peer closes or the size cap is reached,
        /// and then answers 400.
        /// </summary>
        public static bool TryParse(byte[] data, int length, out HttpRequest? request) {
            request = null;
            var span = data.AsSpan(0, length);
            ReadOnlySpan<byte> terminator = "\r\n\r\n"u8;
            // The position of the first blank line; everything before it is the request line and
            // headers.
            var headerEnd = span.IndexOf(terminator);
            if (headerEnd < 0) return false;              // need more bytes

            string head;
            try { head = Encoding.UTF8.GetString(span[..headerEnd]); } catch { return false; }

            var lines = head.Split("\r\n");
            if (lines.Length == 0) return false;
            // For "POST /invite HTTP/1.1", only the method and the target are used, and the
            // version is ignored.
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) return false;
            var target = requestLine[1];
            var q = target.IndexOf('?');
            // For example, "/servers/abc/label?x=1" becomes "/servers/abc/label".
            var path = q >= 0 ? target[..q] : target;   // query strings are not used here

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++) {
                var colon = lines[i].IndexOf(':');
                // Lines without a colon are skipped, and a repeated header keeps its last value.
                // Names and values are trimmed, so "Content-Length:  12 " yields "12".
                if (colon >= 0) headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
            }
            // A missing or unparseable length means no body, and a negative one is clamped to 0.
            var bodyLength = headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n) ? Math.Max(0, n) : 0;

            var bodyStart = headerEnd + terminator.Length;
            // With headerEnd 60, the body starts at 64, so Content-Length 5 needs at least 69
            // buffered bytes. Any bytes past the body are ignored.
            if (length - bodyStart < bodyLength) return false;  // need more bytes

            // Copies the body out, so the caller can reuse its read buffer without affecting a
            // request that is still being handled.
            request = new HttpRequest {
                Method = requestLine[0].ToUpperInvariant(),
                Path = path,
                Headers = headers,
                Body = span.Slice(bodyStart, bodyLength).ToArray(),
            };
            return true;
        }
    }

    /// <summary>
    /// Handles exactly one request and then disposes the client, which matches the "Connection:
    /// close" that every reply sends.
    /// </summary>
    private async Task HandleAsync(TcpClient client, CancellationToken token) {
        using (client) {
            try {
                client.ReceiveTimeout = 10_000;
                client.SendTimeout = 10_000;
                using var stream = client.GetStream();

                // Null covers a malformed head, an oversized request and a peer that closed early.
                var request = await ReadRequestAsync(stream, token).ConfigureAwait(false);
                if (request is null) {
                    await RespondAsync(stream, "400 Bad Request", new() { ["error"] = "malformed request" }, token).ConfigureAwait(false);
                    return;
                }

                // Checked before routing, so a caller without the token gets 403 on every path and
                // cannot tell which routes exist.
                if (!FixedTimeEquals(request.Header("x-bridge-onboard-token"), Token)) {
                    await RespondAsync(stream, "403 Forbidden", new() { ["error"] = "bad or missing onboarding token" }, token).ConfigureAwait(false);
                    return;
                }

                // "/servers/abc/label" becomes ("POST /servers/:id/label", "abc"); every other
                // path comes back with an empty id.
                var (route, id) = Route(request.Method, request.Path);
                switch (route) {
                    case "GET /status": {
                        // Without a provider, the reply is still a JSON object: {} plus any queued
                        // routes.
                        var status = StatusProvider?.Invoke() ?? new Dictionary<string, object?>();
                        var taken = TakePendingRoutes();
                        // "request" is the oldest queued route and "requests" is the whole list in
                        // order; both keys are left out when nothing is queued.
                        if (taken.Count > 0) { status["request"] = taken[0]; status["requests"] = taken; }
                        await RespondAsync(stream, "200 OK", status, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /invite": {
                        // The key must be a JSON string. A number, a non-object body or an empty
                        // body all count as missing and get a 400.
                        var key = StringField(request.Body, "key");
                        if (key is null) { await BadRequestAsync(stream, "expected a JSON body with a \"key\" field", token).ConfigureAwait(false); return; }
                        var handler = OnInvite;
                        await ReplyAsync(stream, handler is not null, handler?.Invoke(key), token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /pending-invite": {
                        var payload = new Dictionary<string, object?>();
                        // Reading consumes the slot, so a second GET right after returns {}.
                        var k = TakePendingInvite();
                        if (k is not null) payload["key"] = k;
                        await RespondAsync(stream, "200 OK", payload, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /team/create": {
                        var username = StringField(request.Body, "username");
                        if (username is null) { await BadRequestAsync(stream, "expected a JSON body with a \"username\" field", token).ConfigureAwait(false); return; }
                        var handler = OnCreateTeam;
                        if (handler is null) { await ReplyAsync(stream, false, null, token).ConfigureAwait(false); return; }
                        var teamName = StringField(request.Body, "teamName") ?? "";
                        var displayName = StringField(request.Body, "displayName") ?? "";
                        // The handler runs on a thread-pool thread. The token only keeps it from
                        // starting after cancellation and cannot interrupt it once running.
                        var failure = await Task.Run(() => handler(username, teamName, displayName), token).ConfigureAwait(false);
                        await ReplyAsync(stream, true, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /team/abandon": {
                        var handler = OnAbandonCreate;
                        if (handler is null) { await ReplyAsync(stream, false, null, token).ConfigureAwait(false); return; }
                        var failure = await Task.Run(handler, token).ConfigureAwait(false);
                        await ReplyAsync(stream, true, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /server/start": {
                        var handler = OnStartServer;
                        if (handler is null) { await ReplyAsync(stream, false, null, token).ConfigureAwait(false); return; }
                        var startId = StringField(request.Body, "id");
                        // The id comes from the body's "id" field, and it is null when that field
                        // is missing or not a string.
                        var failure = await Task.Run(() => handler(startId!), token).ConfigureAwait(false);
                        await ReplyAsync(stream, true, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /hosted/delete": {
                        var handler = OnDeleteHosted;
                        if (handler is null) { await ReplyAsync(stream, false, null, token).ConfigureAwait(false); return; }
                        var deleteId = StringField(request.Body, "id");
                        var failure = await Task.Run(() => handler(deleteId!), token).ConfigureAwait(false);
                        await ReplyAsync(stream, true, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /server/restart": {
                        var handler = OnRestartServer;
                        if (handler is null) { await ReplyAsync(stream, false, null, token).ConfigureAwait(false); return; }
                        var restartId = StringField(request.Body, "id");
                        var failure = await Task.Run(() => handler(restartId!), token).ConfigureAwait(false);
                        await ReplyAsync(stream, true, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /servers": {
                        // With no provider, the reply is an empty servers list rather than a 404.
                        var list = ServersProvider?.Invoke() ?? new List<Dictionary<string, object?>>();
                        await RespondAsync(stream, "200 OK", new() { ["servers"] = list }, token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /diagnostics":
                        // An unset provider breaks out of the switch, and the request falls
                        // through to the 404 below.
                        if (DiagnosticsProvider is { } diagnostics) {
                            await RespondAsync(stream, "200 OK", diagnostics(), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /agent/restart":
                        if (OnRestartAgent is { } restartAgent) {
                            restartAgent();
                            await RespondAsync(stream, "200 OK", new() { ["ok"] = true }, token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /tailnet/restart":
                        if (OnRestartTailnet is { } restartTailnet) {
                            restartTailnet();
                            await RespondAsync(stream, "200 OK", new() { ["ok"] = true }, token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /reset":
                        if (OnReset is { } reset) {
                            // The reply is flushed before reset runs, so the caller gets its 200
                            // before the reset begins.
                            await RespondAsync(stream, "200 OK", new() { ["ok"] = true }, token).ConfigureAwait(false);
                            reset();
                            return;
                        }
                        break;
                    case "GET /report/preview":
                        if (ReportPreviewProvider is { } preview) {
                            await RespondAsync(stream, "200 OK", preview(), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /report":
                        if (OnSendReport is { } sendReport) {
                            var note = StringField(request.Body, "note") ?? "";
                            var contact = StringField(request.Body, "contact") ?? "";
                            // Sending may block, so it runs on a thread-pool thread. Note and
                            // contact are optional and default to empty strings.
                            var (reportId, sendFailure) = await Task.Run(() => sendReport(note, contact), token).ConfigureAwait(false);
                            if (reportId is not null) await RespondAsync(stream, "200 OK", new() { ["ok"] = true, ["reportId"] = reportId }, token).ConfigureAwait(false);
                            else await RespondAsync(stream, "502 Bad Gateway", new() { ["error"] = sendFailure ?? "The report was not sent." }, token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /logs/open": {
                        // When the handler is unset, failure is null, but ReplyAsync checks
                        // handled first and answers 404.
                        var failure = OnOpenLogs?.Invoke();
                        await ReplyAsync(stream, OnOpenLogs is not null, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /notices/open": {
                        var failure = OnOpenNotices?.Invoke();
                        await ReplyAsync(stream, OnOpenNotices is not null, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /update-channel":
                        if (UpdateChannelProvider is { } channel) {
                            await RespondAsync(stream, "200 OK", channel(), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /update-channel": {
                        var requestedChannel = StringField(request.Body, "channel");
                        if (requestedChannel is null) { await BadRequestAsync(stream, "expected a \"channel\" field", token).ConfigureAwait(false); return; }
                        var failure = OnSetUpdateChannel?.Invoke(requestedChannel);
                        await ReplyAsync(stream, OnSetUpdateChannel is not null, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /update":
                        if (UpdateStatusProvider is { } update) {
                            await RespondAsync(stream, "200 OK", update(), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /update/install": {
                        // Only a JSON true sets now; a missing field, false, or a value such as
                        // "true" in quotes all mean false.
                        var now = BoolField(request.Body, "now") == true;
                        var failure = OnInstallUpdate?.Invoke(now);
                        await ReplyAsync(stream, OnInstallUpdate is not null, failure, token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /servers/:id/label": {
                        var label = StringField(request.Body, "label");
                        if (label is null) { await BadRequestAsync(stream, "expected a \"label\" field", token).ConfigureAwait(false); return; }
                        var handler = OnSetLabel;
                        // The id is the path segment that Route folded into ":id".
                        await ReplyAsync(stream, handler is not null, handler?.Invoke(id, label), token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /servers/:id/accent": {
                        var accent = StringField(request.Body, "accent");
                        if (accent is null) { await BadRequestAsync(stream, "expected an \"accent\" field", token).ConfigureAwait(false); return; }
                        var handler = OnSetAccent;
                        await ReplyAsync(stream, handler is not null, handler?.Invoke(id, accent), token).ConfigureAwait(false);
                        return;
                    }
                    case "POST /servers/:id/enabled": {
                        // Must be a JSON boolean literal; the string "true" gets a 400.
                        var enabled = BoolField(request.Body, "enabled");
                        if (enabled is null) { await BadRequestAsync(stream, "expected a boolean \"enabled\" field", token).ConfigureAwait(false); return; }
                        var handler = OnSetEnabled;
                        await ReplyAsync(stream, handler is not null, handler?.Invoke(id, enabled.Value), token).ConfigureAwait(false);
                        return;
                    }
                    case "DELETE /servers/:id": {
                        var handler = OnRemove;
                        await ReplyAsync(stream, handler is not null, handler?.Invoke(id), token).ConfigureAwait(false);
                        return;
                    }
                    case "GET /roots":
                        if (RootsProvider is { } rootsProvider) {
                            // The provider is awaited without the connection's token, so Stop does
                            // not cut it short.
                            var (roots, offline) = await rootsProvider().ConfigureAwait(false);
                            if (offline is not null) await RespondAsync(stream, "502 Bad Gateway", new() { ["error"] = offline }, token).ConfigureAwait(false);
                            else await RespondAsync(stream, "200 OK", new() { ["roots"] = roots ?? new List<Dictionary<string, object?>>() }, token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /servers/:id/roots":
                        if (OnAddRoot is { } addRoot) {
                            // The result follows ReplyAsync's rule: null gives {"ok":true} and a
                            // message gives a 400.
                            await ReplyAsync(stream, true, await addRoot(id).ConfigureAwait(false), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                    case "POST /servers/:id/roots/scope":
                        if (OnSetRootShared is { } setRootShared) {
                            var root = StringField(request.Body, "root");
                            var shared = BoolField(request.Body, "shared");
                            // Both fields are checked together, so the root string and the boolean
                            // shared flag must each be present and well-typed.
                            if (root is null || shared is null) { await BadRequestAsync(stream, "expected a \"root\" string and a boolean \"shared\"", token).ConfigureAwait(false); return; }
                            await ReplyAsync(stream, true, await setRootShared(id, root, shared.Value).ConfigureAwait(false), token).ConfigureAwait(false);
                            return;
                        }
                        break;
                }
                // Reached by any route the switch does not name and by each case whose delegate is
                // unset.
                await RespondAsync(stream, "404 Not Found", new() { ["error"] = "no such endpoint" }, token).ConfigureAwait(false);
            } catch {
                // one malformed connection must not stop the agent
            }
        }
    }

    /// <summary>Folds a server id in the path into <c>:id</c>, so the dispatch switch above names
    /// route shapes; the id itself is returned alongside.</summary>
    private static (string Route, string Id) Route(string method, string path) {
        // Empty entries are dropped, so "//servers//abc/" routes the same as "/servers/abc".
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var id = "";
        // Only the second segment is folded. "/servers" alone stays "GET /servers" with an empty
        // id.
        if (segments.Length >= 2 && segments[0] == "servers") { id = segments[1]; segments[1] = ":id"; }
        // The rebuilt path always has a single leading slash and no trailing one.
        return (method + " /" + string.Join('/', segments), id);
    }

    /// <summary>
    /// Maps each handler outcome to a reply: no handler gives 404, a failure message gives 400 with
    /// that message, and null gives 200 {"ok":true}.
    /// </summary>
    private static Task ReplyAsync(NetworkStream stream, bool handled, string? failure, CancellationToken token) {
        if (!handled) return RespondAsync(stream, "404 Not Found", new() { ["error"] = "no such endpoint" }, token);
        if (failure is not null) return BadRequestAsync(stream, failure, token);
        return RespondAsync(stream, "200 OK", new() { ["ok"] = true }, token);
    }
    private static Task BadRequestAsync(NetworkStream stream, string message, CancellationToken token)
        => RespondAsync(stream, "400 Bad Request", new() { ["error"] = message }, token);

    /// <summary>
    /// Parses the whole body on every call, so a route that reads three fields parses the body
    /// three times. An empty or invalid body makes Parse throw JsonException and yields null.
    /// </summary>
    private static string? StringField(byte[] body, string name) {
        try {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty(name, out var el)) return null;
            // A present field that is not a string, such as a number or null, counts as missing.
            return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        } catch (JsonException) { return null; }
    }

    /// <summary><c>null</c> distinguishes "missing" from an explicit <c>false</c>.</summary>
    private static bool? BoolField(byte[] body, string name) {
        try {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty(name, out var el)) return null;
            // Any JSON value other than true or false, including the string "false", returns null.
            return el.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
        } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads in 4 KiB chunks into a growing buffer and tries to parse after each chunk, so a
    /// request split across several packets is still assembled.
    /// </summary>
    private static async Task<HttpRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken token) {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        // Once more than 65,536 bytes are buffered, the loop ends and null comes back, which
        // HandleAsync answers with a 400.
        while (buffer.Length <= 64 * 1024) {   // no request here comes anywhere near this
            // GetBuffer returns the backing array, which can be longer than the data; the explicit
            // length keeps the parse within the written bytes.
            if (HttpRequest.TryParse(buffer.GetBuffer(), (int)buffer.Length, out var request)) return request;
            int n;
            try { n = await stream.ReadAsync(chunk, token).ConfigureAwait(false); } catch { return null; }
            // A read of 0 bytes means the peer closed its side.
            if (n <= 0) return null;                // the peer gave up before the request was complete
            buffer.Write(chunk, 0, n);
        }
        return null;
    }

    /// <summary>
    /// Content-Length is taken from the serialized bytes, so the header always matches the body
    /// that follows.
    /// </summary>
    private static async Task RespondAsync(NetworkStream stream, string status, Dictionary<string, object?> payload, CancellationToken token) {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        var head = new StringBuilder();
        head.Append($"HTTP/1.1 {status}\r\n");
        head.Append("Content-Type: application/json\r\n");
        head.Append($"Content-Length: {body.Length}\r\n");
        head.Append("Connection: close\r\n\r\n");
        // The head is written as ASCII; the status lines passed in here are plain ASCII text.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), token).ConfigureAwait(false);
        await stream.WriteAsync(body, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing header compares as false and leads to a 403.
    /// </summary>
    private static bool FixedTimeEquals(string? a, string b) {
        if (a is null) return false;
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // For equal-length inputs, the comparison takes the same time wherever the bytes differ.
        // The token is always 32 hex characters, so only the length check can end the comparison
        // early.
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
