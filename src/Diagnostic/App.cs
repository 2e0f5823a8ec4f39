/*
 * Installs crash handlers when the application object is built. Exceptions on the UI thread are
 * logged to a file in the temp folder and reported in a message box, then the app shuts down with
 * exit code 1. AppDomain-level exceptions are only appended to the same log. Each step is wrapped
 * so that a failure while logging or showing the box is swallowed rather than raised from inside a
 * handler.
 */
using System.IO;
using System.Windows;

namespace SelleDex.Diagnostic;

public partial class App : Application
{
    public App()
    {
        this.DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
    }

    private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            LogCrash("Dispatcher", e.Exception);
            MessageBox.Show(
                $"Une erreur est survenue dans le diagnostic :\n\n{e.Exception.Message}\n\nUn rapport de crash a été écrit dans %TEMP%\\SelleDex-Diag-crash.log",
                "SelleDex Diagnostic — Erreur",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch { /* never nest an exception inside the handler */ }
        // Marking it handled stops WPF's default crash path, so Shutdown(1) alone decides how the
        // process ends.
        e.Handled = true;
        Shutdown(1);
    }

    private void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        try { LogCrash("AppDomain", e.ExceptionObject as Exception); }
        catch { }
    }

    private static void LogCrash(string source, Exception? ex)
    {
        // A non-Exception object thrown at AppDomain level arrives here as null and is not logged.
        if (ex == null) return;
        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "SelleDex-Diag-crash.log"),
                $"[{DateTime.Now:O}] [{source}] {ex.GetType().FullName}: {ex.Message}\n{ex}\n\n");
        }
        catch { }
    }
}
