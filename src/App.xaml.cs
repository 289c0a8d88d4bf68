/*
 * Either applies a staged update and exits with its result code, or shows the main window.
 */
namespace DalteRen.Launcher;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        if (LauncherUpdate.IsApplyInvocation(e.Args))
        {
            Shutdown(LauncherUpdate.Apply(e.Args));
            return;
        }

        base.OnStartup(e);
        LauncherUpdate.CleanupOldRuns();
        Text.Current.Load();
        // The last argument is true only when the sole argument is exactly --update-failed.
        MainWindow = new MainWindow(
            true,
            null,
            e.Args is ["--update-failed"]);
        MainWindow.Show();
    }
}
