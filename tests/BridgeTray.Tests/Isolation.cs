/*
 * Shared helpers for the tests. Before any test runs, the module initializer points config, data,
 * repo root and agent pipe at a private temporary folder. WithEnv changes a variable for one
 * action. FreePort, Eventually, StartedWith and Kill find ports, poll, find processes through
 * /proc and end them. Because these settings are process-wide, the assembly attribute makes tests
 * run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridgeTray.Tests
{
    static class Isolation
    {
        /// <summary>The tests' own user folders, set before any test touches the tray's classes.</summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("BRIDGETRAY_TESTS_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "bridgetray-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A module initializer runs before any other code in this assembly, so Config sees the
        /// isolated folders from its first read.
        /// </summary>
        [ModuleInitializer]
        internal static void Isolate()
        {
            // Once a process: a second app domain finds the folders already set.
            if (Environment.GetEnvironmentVariable("BRIDGETRAY_TESTS_ROOT") is not null) return;
            // Publishing Root lets a second app domain read the same value and return early.
            Environment.SetEnvironmentVariable("BRIDGETRAY_TESTS_ROOT", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("BRIDGE_REPO_ROOT", Root);
            Environment.SetEnvironmentVariable("AGENT_SOCKET", "bridgetray-tests-" + Guid.NewGuid().ToString("N"));
            // Cleanup on exit ignores any error, for example a file still held open.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        }

        /// <summary>Runs with one environment variable set (or unset), then puts it back.</summary>
        public static void WithEnv(string name, string? value, Action action)
        {
            // The old value is put back even if the action throws, and a null old value unsets the
            // variable.
            var old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            try { action(); }
            finally { Environment.SetEnvironmentVariable(name, old); }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the caller can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Checks the condition before sleeping, so a met condition costs no wait. It then retries
        /// every 100 ms and throws "never: …" after the given seconds, 20 by default.
        /// </summary>
        public static void Eventually(Func<bool> condition, string what, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("never: " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>The processes whose environment holds this variable's value: a tray and all it
        /// started, even once the tray is gone. With their command lines, from /proc.</summary>
        public static List<(int Pid, string CommandLine)> StartedWith(string variable, string value)
        {
            var found = new List<(int, string)>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // environ is NUL-separated and matched as exact "name=value". Folders that are
                    // not processes, or that vanish meanwhile, throw and are skipped.
                    if (!File.ReadAllText(Path.Combine(dir, "environ")).Split('\0').Contains(variable + "=" + value)) continue;
                    found.Add((int.Parse(Path.GetFileName(dir)), File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ')));
                }
                catch { }
            }
            return found;
        }

        public static void Kill(IEnumerable<int> pids)
        {
            foreach (var pid in pids)
            {
                // A process already gone is ignored, and each kill waits up to 5 seconds for the
                // exit.
                try { using var process = Process.GetProcessById(pid); process.Kill(); process.WaitForExit(5000); } catch { }
            }
        }
    }
}
