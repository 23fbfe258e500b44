namespace BridgeTray;

/// <summary>
/// The tray's crash log: failures nobody else caught, appended with a UTC stamp. Writing it never
/// throws, since it is what runs when everything else already has.
/// </summary>
internal static class CrashLog
{
    public static string Path => System.IO.Path.Combine(LogFile.Directory, "crashlog.txt");

    static readonly object gate = new();

    /// <summary>
    /// Hooks every last-chance handler. A UI-thread exception is recorded and the tray keeps
    /// running; the other two can only be recorded.
    /// </summary>
    public static void Install()
    {
        // Runs first thing in Main, before any window exists, which is when the mode may be set.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Record("UI thread", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Record("Unhandled", e.ExceptionObject.ToString());
        TaskScheduler.UnobservedTaskException += (_, e) => Record("Unobserved task", e.Exception);
    }

    public static void Record(string where, Exception e) => Record(where, e.ToString());

    public static void Record(string where, string message)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(LogFile.Directory);
                File.AppendAllText(Path,
                    $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [{where}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nowhere left to report to.
        }
    }
}
