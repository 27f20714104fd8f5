using System.Windows;
using Velopack;

namespace Nordaren;

/// <summary>
/// Installing and updating, through Velopack: its installer hooks at start, and updates fetched from the feed under
/// the service's address, downloaded in the background and applied on a restart.
/// </summary>
static class Updates
{
    const string FeedPath = "/updates";

    /// <summary>
    /// How long after the last reading started, paused or stopped an update may install by itself.
    /// </summary>
    static readonly TimeSpan IdleFor = TimeSpan.FromMinutes(15);

    static UpdateManager? _manager;

    // Made on first use, so a test's own Net.Service is read and a copy that only runs its hooks builds none.
    static UpdateManager Manager => _manager ??= new UpdateManager(Net.Service + FeedPath);

    /// <summary>True on the first start after the installer ran.</summary>
    public static bool JustInstalled { get; private set; }

    /// <summary>The version downloaded and waiting for a restart, e.g. "1.4.2", or null.</summary>
    public static string? Waiting { get; private set; }

    /// <summary>False for a copy that was not installed (a build run in place), which can't update itself.</summary>
    public static bool Installed => Manager.IsInstalled;

    /// <summary>
    /// Velopack starts the program with its own arguments during install, update and uninstall; those runs do their
    /// part and exit inside Run, before any window or tray exists.
    /// </summary>
    public static void HandleInstallerEvents(string[] args) =>
        VelopackApp.Build().SetArgs(args).OnFirstRun(_ => JustInstalled = true).Run();

    /// <summary>Looks for a newer version and downloads it; returns its version, or null when there is none.</summary>
    public static async Task<string?> CheckAsync()
    {
        try
        {
            if (await Manager.CheckForUpdatesAsync() is not { } update)
            {
                return null;
            }

            await Manager.DownloadUpdatesAsync(update);
            Waiting = update.TargetFullRelease.Version.ToString();
            Log.Info("update: downloaded " + Waiting);
            return Waiting;
        }
        catch (Exception ex)
        {
            // Offline or a feed that can't be read: the next daily check tries again.
            Log.Error("update check", ex);
            return null;
        }
    }

    /// <summary>
    /// Whether a waiting update may install by itself: nothing is being read, none of Nordaren's windows is open and
    /// reading has been still long enough. Example: a reading that ended at 14:00 lets it install from 14:15.
    /// </summary>
    public static bool MayInstallNow(bool waiting, bool reading, bool windowShowing, DateTime lastBusy, DateTime now) =>
        waiting && !reading && !windowShowing && now - lastBusy >= IdleFor;

    /// <summary>
    /// Hands the waiting update to Velopack's updater, which applies it once this process has exited, and exits.
    /// </summary>
    public static void RestartToUpdate(bool idle)
    {
        // An idle install is done unseen and comes back in the tray; one asked for from the menu shows its progress
        // and opens the window, as a start by hand does.
        Manager.WaitExitThenApplyUpdates(null, silent: idle, restart: true, idle ? ["--background"] : []);
        Application.Current.Shutdown();
    }
}
