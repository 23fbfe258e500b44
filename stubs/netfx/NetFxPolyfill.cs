// Replacement (net48): the few .NET 5+ members the tray calls that neither .NET Framework 4.8 nor
// the Polyfill package provides. On .NET Framework they are no-ops or fall back to what it has.

using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    internal static class StringPolyfill
    {
        /// <summary>Every occurrence of <paramref name="oldValue"/>, found under
        /// <paramref name="comparisonType"/>, replaced.</summary>
        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new StringBuilder();
            var from = 0;
            for (var at = text.IndexOf(oldValue, comparisonType); at >= 0; at = text.IndexOf(oldValue, from, comparisonType))
            {
                result.Append(text, from, at - from).Append(newValue);
                from = at + oldValue.Length;
            }
            return result.Append(text, from, text.Length - from).ToString();
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>The per-monitor DPI modes of newer WinForms; net48 takes its DPI mode from the
    /// app manifest instead.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class ApplicationPolyfill
    {
        extension(Application)
        {
            /// <summary>Does nothing on net48 and says so.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System.Net.Http
{
    internal static class HttpMethodPolyfill
    {
        extension(HttpMethod)
        {
            public static HttpMethod Patch => new("PATCH");
        }
    }
}

namespace System.IO.Pipes
{
    internal static class PipeOptionsPolyfill
    {
        extension(PipeOptions)
        {
            /// <summary>net48 has no such option and refuses unknown bits, so it adds nothing
            /// there; a pipe keeps its default access.</summary>
            public static PipeOptions CurrentUserOnly => PipeOptions.None;
        }
    }
}

namespace System.Net.Sockets
{
    internal static class TcpListenerPolyfill
    {
        /// <summary>Cancelling stops the listener, which is how net48 ends a pending accept.</summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            using (ct.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
            }
        }
    }
}
