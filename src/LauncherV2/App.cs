/*
 * Appends unhandled exceptions to a log file in the application's base directory; UI-thread
 * exceptions are also shown in a message box and marked handled so the app keeps running.
 */
using System.IO;
using System.Windows;
using LauncherV2.Properties;

namespace LauncherV2;

public partial class App : Application
{
    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                LogCrash(ex);
            }
        };
        DispatcherUnhandledException += (_, e) =>
        {
            LogCrash(e.Exception);
            MessageBox.Show(e.Exception.Message, Strings.General_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
    }

    private static void LogCrash(Exception ex)
    {
        // Errors while writing the log are swallowed so the crash handler itself cannot throw.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, Strings.App_LogFile);
            File.AppendAllText(path, $"--- CRASH {DateTime.Now:O} ---{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
