// Stand-in for the problem-report receiver: `report-receiver <port>` takes POST /v1/report, a
// gzipped JSON report with a base64url JSON summary in X-Bridge-Report, checks both, saves them in
// the working folder as <reportId>.json and <reportId>.meta.json, and answers {"reportId"}.

using System.IO.Compression;
using System.Text.Json;

namespace BridgeStubs;

static class ReportReceiver
{
    public static int Run(string[] args)
    {
        var port = int.Parse(args[1]);
        Console.WriteLine($"report-receiver: listening on {port}");
        Http.ServeTcp(port, (request, stream) =>
        {
            if (request is not { Method: "POST", Path: "/v1/report" })
            {
                Http.Error(stream, 404, "reports go to POST /v1/report");
                return;
            }
            try
            {
                using var gzip = new GZipStream(new MemoryStream(request.Body), CompressionMode.Decompress);
                using var report = JsonDocument.Parse(gzip);
                var root = report.RootElement;
                if (!root.TryGetProperty("version", out var version) || version.GetInt32() != 1
                    || !root.TryGetProperty("identity", out var identity) || identity.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("logs", out var logs) || logs.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("a report needs version 1, an identity and logs");
                var header = request.Headers.TryGetValue("X-Bridge-Report", out var h) ? h.Replace('-', '+').Replace('_', '/') : "";
                using var meta = JsonDocument.Parse(Convert.FromBase64String(header.PadRight(header.Length + (4 - header.Length % 4) % 4, '=')));

                var reportId = "r-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                File.WriteAllText(reportId + ".json", root.GetRawText());
                File.WriteAllText(reportId + ".meta.json", meta.RootElement.GetRawText());
                Console.WriteLine($"report-receiver: saved {reportId}");
                Http.Reply(stream, 200, new Dictionary<string, string> { ["reportId"] = reportId });
            }
            catch (Exception e) when (e is InvalidDataException or JsonException or FormatException or InvalidOperationException)
            {
                Http.Error(stream, 400, "not a report: " + e.Message);
            }
        });
        return 0;
    }
}
