// Replacement (net48, Mono): SocketsHttpHandler exists only from .NET Core 2.1 on. This one opens
// each request's stream through ConnectCallback and speaks HTTP/1.1 on it, one request a
// connection. The response body is read as it arrives (Content-Length, chunked, or until the peer
// closes), so a stream that never ends can be followed line by line.

using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http;

internal sealed class SocketsHttpHandler : HttpMessageHandler
{
    /// <summary>Opens the connection a request is sent on.</summary>
    public Func<HttpRequestMessage, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // When ConnectCallback is null this stub throws InvalidOperationException, while the .NET
        // SocketsHttpHandler opens its own socket to the request's host.
        var connect = ConnectCallback ?? throw new InvalidOperationException("ConnectCallback is not set");
        var stream = await connect(request, ct).ConfigureAwait(false);
        try
        {
            var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var head = new StringBuilder();
            // This stub writes HTTP/1.1 whatever the request's Version says, while the .NET class
            // can use HTTP/2 when the request and its version policy allow it.
            head.Append($"{request.Method.Method} {request.RequestUri!.PathAndQuery} HTTP/1.1\r\n");
            head.Append($"Host: {request.RequestUri.Authority}\r\n");
            var headers = request.Content is null ? request.Headers : request.Headers.Concat(request.Content.Headers);
            foreach (var header in headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
            if (body is not null) head.Append($"Content-Length: {body.Length}\r\n");
            // Each request here asks the peer to close afterwards, while the .NET class keeps
            // connections alive and pools them between requests.
            head.Append("Connection: close\r\n\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
            if (body is not null) await stream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);

            var status = (await ReadLineAsync(stream, ct).ConfigureAwait(false)).Split(new[] { ' ' }, 3);
            if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(status[1], out var code))
                throw new HttpRequestException("The server's reply is not HTTP.");
            var response = new HttpResponseMessage((HttpStatusCode)code)
            {
                ReasonPhrase = status.Length > 2 ? status[2] : "",
                RequestMessage = request,
            };
            var contentHeaders = new List<(string Name, string Value)>();
            long length = -1;
            var chunked = false;
            for (var line = await ReadLineAsync(stream, ct).ConfigureAwait(false); line.Length > 0;
                 line = await ReadLineAsync(stream, ct).ConfigureAwait(false))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) long.TryParse(value, out length);
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) chunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!response.Headers.TryAddWithoutValidation(name, value)) contentHeaders.Add((name, value));
            }
            response.Content = new StreamContent(new BodyStream(stream, chunked ? -1 : length, chunked));
            foreach (var (name, value) in contentHeaders) response.Content.Headers.TryAddWithoutValidation(name, value);
            return response;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>One CRLF-terminated line, read a byte at a time so nothing of the body is taken.</summary>
    static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, 0, 1, ct).ConfigureAwait(false) == 0)
                throw new HttpRequestException("The connection closed before the reply was complete.");
            if (one[0] == '\n') break;
            if (one[0] != '\r') line.Add(one[0]);
        }
        return Encoding.ASCII.GetString(line.ToArray());
    }

    /// <summary>A response body: <c>length</c> bytes, chunks, or (length -1) all until the peer
    /// closes. Disposing it closes the connection.</summary>
    sealed class BodyStream(Stream inner, long length, bool chunked) : Stream
    {
        long left = length;
        bool done;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (done || count == 0) return 0;
            if (chunked && left <= 0)
            {
                if (left == 0) ReadLineAsync(inner, CancellationToken.None).GetAwaiter().GetResult(); // the CRLF after a chunk
                var size = ReadLineAsync(inner, CancellationToken.None).GetAwaiter().GetResult().Split(';')[0].Trim();
                left = Convert.ToInt64(size, 16);
                if (left == 0) { done = true; return 0; }
            }
            var n = inner.Read(buffer, offset, left >= 0 ? (int)Math.Min(count, left) : count);
            if (n == 0) { done = true; return 0; }
            if (left >= 0)
            {
                left -= n;
                if (left == 0 && !chunked) done = true;
            }
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
