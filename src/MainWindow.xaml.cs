/*
 * Shows the core's state and the startup mode, and can start the core and stage a launcher update.
 * The constructor fills every label from the loaded UI strings, restores the stored mode and shows
 * the snapshot it was given. When startCore is set, loading the window asks the core to start,
 * with progress lines written to the status line, and then the reply's snapshot replaces the first
 * one. The snapshot field keeps whatever was shown last, so the update button always acts on the
 * newest update file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DalteRen.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last snapshot passed to ShowSnapshot, null included; OnUpdateClick reads its UpdateFile when
    /// clicked.
    /// </summary>
    private CoreSnapshot? snapshot;

    internal MainWindow(bool startCore, CoreSnapshot? snapshot, bool updateFailed)
    {
        InitializeComponent();
        Title = Text.Current["Title"];
        UpdateFailedNotice.Text = Text.Current["UpdateFailed"];
        if (updateFailed) UpdateFailedNotice.Visibility = Visibility.Visible;
        ModeBox.Header = Text.Current["StartupMode"];
        ModeOne.Content = Text.Current["Mode1"];
        ModeTwo.Content = Text.Current["Mode2"];
        // The stored mode is checked before the handlers are joined, so showing it stores nothing.
        (LauncherSettings.LoadMode() == 2 ? ModeTwo : ModeOne).IsChecked = true;
        ModeOne.Checked += (_, _) => LauncherSettings.SaveMode(1);
        ModeTwo.Checked += (_, _) => LauncherSettings.SaveMode(2);
        ShowSnapshot(snapshot);
        // Without startCore the window only shows the snapshot passed in and never contacts the
        // core.
        if (startCore) Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A Progress<T> made on the UI thread posts each report back to that thread, so the
            // handler may set StatusLine; Stage and Percent fill format slots 0 and 1.
            var reply = await CoreClient.StartAsync(LauncherSettings.LoadMode(),
                new Progress<StartupProgress>(progress => StatusLine.Text =
                    string.Format(Text.Current["Progress"], progress.Stage, progress.Percent)));
            // First non-null wins: the startup message, then the reply message; with neither, an
            // Ok reply clears the line and a failed one shows its Code.
            StatusLine.Text = reply.Startup?.Message ?? reply.Message ?? (reply.Ok ? "" : reply.Code);
            ShowSnapshot(reply.Snapshot);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or JsonException)
        {
            // Only timeout, pipe and JSON failures are caught here; the window stays open with the
            // reason in the status line.
            StatusLine.Text = string.Format(Text.Current["CoreUnreachable"], exception.Message);
        }
    }

    private void ShowSnapshot(CoreSnapshot? snapshot)
    {
        this.snapshot = snapshot;
        // The field is set before this return, so a null snapshot leaves the old text on screen
        // but makes a later update click do nothing.
        if (snapshot == null) return;
        StateLine.Text = string.Format(Text.Current["State"], YesNo(snapshot.Configured),
            YesNo(snapshot.Connected), YesNo(snapshot.Authenticated), snapshot.Account);
        AnnouncementLine.Text = snapshot.Announcement;
        VersionLine.Text = string.Format(Text.Current["Version"], snapshot.Version, snapshot.LatestVersion);
        ProductList.ItemsSource = snapshot.Products.Select(product => product.Name).ToList();
        UpdateButton.Content = string.Format(Text.Current["Update"], snapshot.LatestVersion);
        // Visible only when the core offers a file and IsNewer accepts LatestVersion; an
        // unparseable version keeps it collapsed.
        UpdateButton.Visibility = snapshot.UpdateFile != null && LauncherUpdate.IsNewer(snapshot.LatestVersion)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static string YesNo(bool value) => Text.Current[value ? "Yes" : "No"];

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        if (snapshot?.UpdateFile is not { } file) return;
        // Disabled so a second click cannot stage twice; only the failure path enables it again.
        UpdateButton.IsEnabled = false;
        try
        {
            await LauncherUpdate.StageAndStartAsync(file);
            // The helper waits for this process to exit before it replaces the executable.
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or CryptographicException or HttpRequestException or TaskCanceledException
            or UnauthorizedAccessException or Win32Exception)
        {
            StatusLine.Text = string.Format(Text.Current["UpdateError"], exception.Message);
            UpdateButton.IsEnabled = true;
        }
    }
}
