// Part of the stand-in exe: just enough HTTP/1.1 for its servers, one request a connection, on a
// TCP port or a named pipe.

using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BridgeStubs;

sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)
{
    public JsonElement Json()
    {
        try { return JsonDocument.Parse(Body).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    public string? Field(string name) =>
        Json() is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

static class Http
{
    /// <summary>Serves each connection on the port with <paramref name="handle"/>, until killed.</summary>
    public static void ServeTcp(int port, Action<Request, Stream> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => { using (client) Serve(client.GetStream(), handle); });
        }
    }

    public static void ServePipe(string name, Action<Request, Stream> handle)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipe.WaitForConnection();
            Task.Run(() => { using (pipe) Serve(pipe, handle); });
        }
    }

    static void Serve(Stream stream, Action<Request, Stream> handle)
    {
        try
        {
            if (Read(stream) is { } request) handle(request, stream);
        }
        catch (IOException)
        {
            // The client went away.
        }
    }

    static Request? Read(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var b = stream.ReadByte();
            if (b < 0) return null;
            head.Append((char)b);
        }
        var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var start = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        }
        // Only Content-Length sizes the body here, whereas HTTP/1.1 also allows a chunked body; a
        // chunked request gets an empty body, and its chunks are left unread on the stream.
        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        for (var read = 0; read < body.Length;)
        {
            var n = stream.Read(body, read, body.Length - read);
            if (n <= 0) return null;
            read += n;
        }
        return new Request(start[0], start.Length > 1 ? start[1].Split('?')[0] : "/", headers, body);
    }

    public static void Reply(Stream stream, int status, object body, string contentType = "application/json")
    {
        var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? JsonSerializer.Serialize(body));
        // The reason phrase here is always OK below 400 and Error from 400 up, where HTTP/1.1 uses
        // phrases such as Not Found for 404 or Bad Request for 400.
        var head = $"HTTP/1.1 {status} {(status < 400 ? "OK" : "Error")}\r\nContent-Type: {contentType}\r\n" +
                   $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(head);
        stream.Write(headBytes, 0, headBytes.Length);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    public static void Error(Stream stream, int status, string message) =>
        Reply(stream, status, new Dictionary<string, string> { ["error"] = message });
}
