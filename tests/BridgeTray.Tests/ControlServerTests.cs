/*
 * These tests start a ControlServer on a free port and send it hand-written HTTP over raw TCP.
 * They check route parsing with server ids, handler errors turned into 400 replies, 404s for
 * unknown routes, and a reply to input that is not HTTP.
 */
using System.Net.Sockets;
using System.Text;

namespace BridgeTray.Tests;

public class ControlServerTests
{
    /// <summary>
    /// Shutting down the send side gives the server end-of-input. The reply is then read until the
    /// server closes. The status is the second space-separated token and the body is everything
    /// after the first blank line: "HTTP/1.1 400 Bad Request\r\n…\r\n\r\n{…}" gives (400, "{…}").
    /// </summary>
    static (int Status, string Body) Send(int port, string request)
    {
        using var client = new TcpClient("127.0.0.1", port);
        var stream = client.GetStream();
        var bytes = Encoding.UTF8.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);
        client.Client.Shutdown(SocketShutdown.Send);
        var reply = new StreamReader(stream).ReadToEnd();
        return (int.Parse(reply.Split(' ')[1]), reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters.
    /// </summary>
    static string Post(string path, string token, string json) =>
        $"POST {path} HTTP/1.1\r\nX-Bridge-Onboard-Token: {token}\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}";

    [Fact]
    public void FoldsServerIdsIntoRoutesAndAnswersBadRequestsAndUnknownRoutes()
    {
        var port = Isolation.FreePort();
        (string Id, string Label)? labelled = null;
        using var server = new ControlServer
        {
            OnSetLabel = (id, label) => { labelled = (id, label); return null; },
            OnRemove = id => $"no server {id}",
        };
        // The port comes from the environment only while Start runs.
        Isolation.WithEnv("BRIDGE_ONBOARD_PORT", port.ToString(), server.Start);
        var token = server.Token;

        // Doubled and trailing slashes and a query string still reach the label route with id
        // "abc".
        Assert.Equal(200, Send(port, Post("//servers/abc/label/?x=1", token, "{\"label\":\"Home\"}")).Status);
        Assert.Equal(("abc", "Home"), labelled);

        Assert.Equal((400, "{\"error\":\"expected a \\u0022label\\u0022 field\"}"), Send(port, Post("/servers/abc/label", token, "{}")));
        // A message returned by OnRemove becomes a 400 carrying that text. The token header is
        // matched in lower case too.
        Assert.Equal((400, "{\"error\":\"no server xyz\"}"), Send(port, $"DELETE /servers/xyz HTTP/1.1\r\nx-bridge-onboard-token: {token}\r\n\r\n"));
        Assert.Equal(404, Send(port, $"GET /diagnostics HTTP/1.1\r\nx-bridge-onboard-token: {token}\r\n\r\n").Status);
        Assert.Equal(404, Send(port, $"GET /nothing HTTP/1.1\r\nx-bridge-onboard-token: {token}\r\n\r\n").Status);
        Assert.Equal(400, Send(port, "garbage").Status);
    }
}
