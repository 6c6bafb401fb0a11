/*
 * Starts the WinUI app. On launch it appends one startup line to a probe log, initializes
 * notifications, creates the main window and points AppState's Dispatch at that window's
 * dispatcher queue. It then activates the window, enables file drop and starts the update check.
 * The log goes to the path in JALDERIA_PROBE_LOG, or to probe-run.log beside the app when that
 * variable is blank.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT;

namespace Jalderia.App
{
    public partial class App : Application
    {
        private Window _window;

        public Window? Window => _window;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            WriteStartupLog();
            Notifications.Initialize();
            _window = new MainWindow();

            // Dispatch queues each action on the window's UI thread. TryEnqueue's result is
            // discarded, so an action the queue refuses is simply not run.
            AppState.Current.Dispatch = action =>
                _window.DispatcherQueue.TryEnqueue(() => action());

            _window.Activate();
            MainWindow.EnableFileDrop();
            UpdateService.CheckAsync();
        }

        private static void WriteStartupLog()
        {
            try
            {
                var path = Environment.GetEnvironmentVariable("JALDERIA_PROBE_LOG");
                if (string.IsNullOrWhiteSpace(path))
                    path = Path.Combine(AppContext.BaseDirectory, "probe-run.log");

                var line = $"{DateTimeOffset.Now:O} | Jalderia.App start | .NET {Environment.Version} | " +
                           $"RID {RuntimeInformation.RuntimeIdentifier} | OS {RuntimeInformation.OSDescription}";
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Startup probe logging must never block app launch.
            }
        }
    }
}
