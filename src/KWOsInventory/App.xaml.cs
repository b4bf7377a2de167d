/*
 * Sets up the application: starts the session log, installs handlers for unhandled exceptions,
 * shows the license dialog and then the main window. Errors on the UI thread are logged, shown in
 * a message box and marked handled so the app keeps running, while errors on other threads are
 * only logged.
 */
using System;
using System.Reflection;
using System.Windows;

namespace KWOsInventory
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            SessionLog.Start("AD OS Inventory",
                             Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

            // OnExplicitShutdown keeps the app alive when the EULA dialog closes before any main
            // window exists; it switches to OnMainWindowClose once the main window is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            DispatcherUnhandledException += (s, ex) =>
            {
                Report("Unexpected error", ex.Exception);
                ex.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                SessionLog.Write("ERROR", "Unhandled: " + ex.ExceptionObject);
            };

            try
            {
                // EULA is modal and shown before the main window opens
                if (new EulaWindow().ShowDialog() != true)
                {
                    SessionLog.Write("INFO", "License agreement declined - exiting without making any changes.");
                    Shutdown();
                    return;
                }
                SessionLog.Write("INFO", "License agreement accepted.");

                MainWindow = new MainWindow();
                MainWindow.Show();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex)
            {
                Report("Failed to start", ex);
                // Exit code 1 marks a failed start, and OnExit still logs the end of the session
                // and closes the log.
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SessionLog.Write("INFO", "Session ended.");
            SessionLog.Close();
            base.OnExit(e);
        }

        private static void Report(string title, Exception ex)
        {
            SessionLog.Write("ERROR", title + ": " + ex);

            // The log path is added to the message only when the log has a file.
            string where = SessionLog.FilePath != null
                ? "\n\nDetails are in the session log:\n" + SessionLog.FilePath
                : "";

            MessageBox.Show((ex?.Message ?? "unknown error").Trim() + where,
                            "AD OS Inventory - " + title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
