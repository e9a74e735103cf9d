using Velopack;

namespace Evrizo.App.Services;

/// <summary>
/// The desktop <see cref="IUpdateChecker"/> over Velopack. One instance is one
/// check-and-apply cycle: <see cref="CheckForUpdatesAsync"/> asks the feed for a newer
/// release; <see cref="ApplyUpdatesAndRestart"/> then hands the downloaded package to the
/// updater, which quits, installs, and relaunches.
/// </summary>
public sealed class VelopackUpdateChecker : IUpdateChecker
{
    private readonly UpdateManager _manager;
    private UpdateInfo? _pending;

    public VelopackUpdateChecker(string feedUrl)
    {
        _manager = new UpdateManager(feedUrl);
    }

    /// <summary>False when the app was launched from the raw build output — there is no
    /// install directory to update.</summary>
    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// The token is not passed on to Velopack, so cancelling does not stop a check already started.
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync(CancellationToken ct)
    {
        var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // A check that finds nothing sets the pending update back to null, so a later download or
        // apply does nothing.
        _pending = update;
        return update is not null;
    }

    public async Task DownloadUpdatesAsync(CancellationToken ct)
    {
        if (_pending is not null)
            await _manager.DownloadUpdatesAsync(_pending).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a prior successful check this returns without restarting.
    /// </summary>
    public void ApplyUpdatesAndRestart()
    {
        if (_pending is not null)
            _manager.ApplyUpdatesAndRestart(_pending);
    }
}
