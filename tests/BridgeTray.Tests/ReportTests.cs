/*
 * Sends problem reports from a tray to a report receiver started from bridge-server.exe, and
 * checks ProblemReport.Redact on its own. The receiver writes each report as <reportId>.json, with
 * a .meta.json beside it, into its working folder, which the test reads back to confirm what
 * arrived. A second tray pointed at a path the receiver doesn't serve shows how a refusal comes
 * back.
 */
using System.Diagnostics;
using static BridgeTray.Tests.Isolation;

namespace BridgeTray.Tests;

/// <summary>Problem reports, sent to the report-receiver stand-in.</summary>
public class ReportTests
{
    [Fact]
    public void ASentReportReachesTheReceiverRedactedAndARefusalIsABadGateway()
    {
        var port = FreePort();
        // The receiver's working folder, where it saves the reports it accepts.
        var saved = Directory.CreateDirectory(Path.Combine(Isolation.Root, "reports-" + Guid.NewGuid().ToString("N"))).FullName;
        var receiver = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "server", "bridge-server.exe"), $"report-receiver {port}")
        {
            UseShellExecute = false,
            WorkingDirectory = saved,
        })!;
        try
        {
            // The receiver starts asynchronously, so its port is polled until something listens.
            Eventually(() => ServerProcess.Listening(port), "the receiver listens");
            using (var tray = new Tray(t =>
                   {
                       var logs = Directory.CreateDirectory(Path.Combine(t.DataHome, "Bridge", "logs", "default")).FullName;
                       // Secrets in a log file the tray will include in the report.
                       File.WriteAllText(Path.Combine(logs, "secret.log"), "joined with tskey-auth-k3y and authkey=ABCDEFGHIJKLMNOPQRSTUV\n");
                       // A secret in the stored server list, which must not reach the report
                       // either.
                       File.WriteAllText(Path.Combine(t.DataHome, "Bridge", "servers.json"), "[{\"id\":\"a\",\"url\":\"https://a.example\",\"authKey\":\"tskey-auth-s4ved\"}]");
                   }, env: new() { ["BRIDGE_REPORT_URL"] = $"http://127.0.0.1:{port}/v1/report" }))
            {
                var preview = tray.Call("GET", "/report/preview").Json;
                // Each log file is a section named after the file without its extension.
                Assert.Contains(preview.GetProperty("sections").EnumerateArray(), s => s.GetProperty("name").GetString() == "secret");

                var (status, json) = tray.Call("POST", "/report", new { note = "it broke", contact = "ada@example.com" });
                Assert.Equal(200, status);
                var report = File.ReadAllText(Path.Combine(saved, json.GetProperty("reportId").GetString() + ".json"));
                // Redaction keeps the "tskey-" and "authkey=" prefixes and masks only the values.
                Assert.Contains("joined with tskey-[redacted] and authkey=[redacted]", report);
                Assert.DoesNotContain("k3y", report);
                // The stored authKey from servers.json is masked as well as the log's.
                Assert.DoesNotContain("s4ved", report);
                // The user's note goes to the meta file, not the report body.
                Assert.Contains("it broke", File.ReadAllText(Path.Combine(saved, json.GetProperty("reportId").GetString() + ".meta.json")));
            }

            // Same receiver, wrong path, so the report is refused.
            using var refused = new Tray(env: new() { ["BRIDGE_REPORT_URL"] = $"http://127.0.0.1:{port}/v1/elsewhere" });
            var (refusedStatus, refusal) = refused.Call("POST", "/report", new { note = "again" });
            // A refusal by the receiver comes back as 502, with the receiver's explanation in the
            // error.
            Assert.Equal(502, refusedStatus);
            Assert.Equal("Bridge didn't accept the report: reports go to POST /v1/report", refusal.GetProperty("error").GetString());
        }
        finally
        {
            // Killed in finally so the receiver doesn't outlive a failed test.
            Kill(new[] { receiver.Id });
        }
    }

    [Fact]
    public void RedactMasksKeysTokensSecretsAndTheProfilePath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Known key prefixes stay and the rest of the key is masked.
        Assert.Equal("hskey-[redacted] tskey-[redacted]", ProblemReport.Redact("hskey-abc_123 tskey-auth-xyz"));
        Assert.Equal("auth-key: [redacted]", ProblemReport.Redact("auth-key: ABCDEFGHIJKLMNOPQRST"));
        // A short value after authkey= is left as it is, while the 20-character one above is
        // masked.
        Assert.Equal("authkey=short", ProblemReport.Redact("authkey=short"));
        Assert.Equal("Authorization: Bearer [redacted]", ProblemReport.Redact("Authorization: Bearer abc.def-ghi"));
        // Variables whose names end in KEY or SECRET have their values masked.
        Assert.Equal("HEADSCALE_API_KEY=[redacted] MY_SECRET: [redacted]", ProblemReport.Redact("HEADSCALE_API_KEY=k1 MY_SECRET: s2"));
        Assert.Equal("nodekey:[redacted]", ProblemReport.Redact("nodekey:0123456789abcdef0123"));
        // The user's profile folder becomes "~".
        Assert.Equal("~/logs", ProblemReport.Redact(home + "/logs"));
    }
}
