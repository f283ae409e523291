/*
 * Routes startup by command-line arguments. An apply-update request that carries a numeric process
 * id runs the staged update and exits without opening a window. Any other start opens the main
 * window first, and a cleanup request then starts in the background without being awaited.
 */
using System.Windows;

namespace IxdaRo.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args is ["--apply-launcher-update", var parentId] &&
                int.TryParse(parentId, out var processId))
            {
                LauncherUpdater.ApplyStagedUpdate(processId);
                Shutdown();
                return;
            }

            var main = new MainWindow();
            MainWindow = main;
            main.Show();

            if (e.Args is ["--clean-launcher-update", var targetDirectory])
            {
                _ = LauncherUpdater.CleanFromStartupAsync(targetDirectory);
            }
        }
    }
}
