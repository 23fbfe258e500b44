namespace BridgeTray;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Before anything else, so that even a failure in the first few
        // instructions leaves a trace.
        CrashLog.Install();

        // bridgeapp:// links arrive as a process argument.
        var inviteArg = args.FirstOrDefault(a => a.StartsWith("bridgeapp:", StringComparison.OrdinalIgnoreCase));

        // A second launch hands its link to the running instance and exits.
        if (inviteArg is not null
            && BridgeTray.SingleInstance.SendInvite(inviteArg))
            return;

        // Without a link, a second launch only signals the existing instance and exits.
        if (!BridgeTray.SingleInstance.TryAcquire())
        {
            BridgeTray.SingleInstance.SignalExisting();
            return;
        }

        ApplicationConfiguration.Initialize();

        try
        {
            Application.Run(new TrayContext(inviteArg));
        }
        catch (Exception e)
        {
            // The loop itself threw — this is what kills the tray. ThreadException
            // normally absorbs handler failures, so reaching here means the
            // framework gave up.
            CrashLog.Record("Fatal (message loop)", e);
            // Rethrown after logging so the process still terminates with the original exception.
            throw;
        }
    }
}
