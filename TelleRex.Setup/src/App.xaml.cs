/*
 * Startup registers three global error handlers, runs the base startup, then parses the arguments
 * and resolves the running executable's path. One of three branches then runs. The uninstall
 * worker runs on the thread pool and exits with 0 or 1. Silent mode goes through RunSilentAsync,
 * which maps the install or uninstall outcome to an exit code. Otherwise the setup window opens
 * and its closing ends the app. Since OnStartup is async void, the try block is what turns an
 * exception from any branch, including after an await, into a message box and exit code 1.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TelleRex.Setup.Core;

namespace TelleRex.Setup
{
    public partial class App : Application
    {
        /// <summary>
        /// Minimal startup: parse arguments and choose a mode.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Register handlers FIRST before any operations
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            base.OnStartup(e);

            try
            {
                // Parse arguments synchronously
                var options = SetupCliParser.Parse(e.Args);
                // The fallback chain ends at AppContext.BaseDirectory, which is a folder rather
                // than an executable, so currentExe can be a directory path.
                var currentExe = Environment.ProcessPath
                    ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                    ?? AppContext.BaseDirectory;

                if (options.IsUninstallWorker)
                {
                    // Run uninstall and exit immediately
                    var success = await System.Threading.Tasks.Task.Run(() =>
                        WindowsIntegration.RunUninstallWorker(options.UninstallTargetDirectory, options.ParentProcessId));
                    // The worker's boolean result becomes the exit code: true gives 0, false gives
                    // 1.
                    Shutdown(success ? 0 : 1);
                    return;
                }

                if (options.IsSilent)
                {
                    // Run silent operation and exit immediately
                    var result = await RunSilentAsync(currentExe, options);
                    // No window exists in silent mode, so Shutdown must be called explicitly or
                    // the process would keep running.
                    Shutdown(result);
                    return;
                }

                // GUI MODE: Create and show window
                var mainWindow = new MainWindow(currentExe, options);
                MainWindow = mainWindow;
                // With OnMainWindowClose, closing this window ends the app even if other windows
                // are still open.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                // Last-resort error handling
                try
                {
                    MessageBox.Show(
                        $"TelleRex Setup encountered an unexpected startup error: {ex.Message}",
                        "TelleRex Setup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                    // Ignore MessageBox errors
                }

                Shutdown(1);
            }
        }

        private static async System.Threading.Tasks.Task<int> RunSilentAsync(string exePath, SetupOptions options)
        {
            if (options.IsUninstall)
            {
                // A directory equal to the default is treated as not given and sent as null. For
                // example, a silent uninstall with only the default path set passes null, while a
                // custom path is forwarded as the target.
                var uninstallTarget = options.InstallDirectory != SetupOptions.DefaultInstallDirectory
                    ? options.InstallDirectory
                    : null;

                // A silent run has no window to start the worker after closing, so the cleanup starts it.
                var uninstall = await SetupOrchestrator.RunUninstallAsync(exePath, uninstallTarget, deferSelfDeletion: false);
                return uninstall.Success ? 0 : 1;
            }

            var result = await SetupOrchestrator.RunInstallAsync(exePath, options);
            if (result.Success)
            {
                return 0;
            }

            // Exit codes: 0 means success, 3 means cancelled, 1 means failed with payload
            // verification passed, and 2 covers every other verification status.
            if (result.WasCancelled)
            {
                return 3;
            }

            return result.VerificationStatus == PayloadVerificationStatus.Ok ? 1 : 2;
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher and the app running after the
            // warning is shown.
            e.Handled = true;
            try
            {
                MessageBox.Show(
                    "Setup encountered an unexpected error: " + e.Exception.Message,
                    "TelleRex Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                // Ignore if MessageBox fails
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Marks the task's exception as observed.
            e.SetObserved();
        }
    }
}
