using Velopack;
using Velopack.Sources;

namespace Evrizo.App.Services;

/// <summary>
/// Checks for and applies app updates via Velopack. Runs entirely in the
/// background: check → download silently → apply and restart on request.
/// </summary>
public sealed class UpdateService
{
    private IUpdateChecker mChecker;

    // Seam for update checking.
    // Production uses a Velopack implementation; unit tests inject a fake.
    public UpdateService(IUpdateChecker checker)
    {
        mChecker = checker;
    }

    /// <summary>True once a downloaded update is waiting to be applied.</summary>
    public bool UpdateReady { get; private set; }

    /// <summary>
    /// Background check for a newer release. Downloads the delta silently if
    /// one is found. Safe to call from app startup; never throws.
    /// </summary>
    public async Task CheckAndPrepareAsync(CancellationToken ct = default)
    {
        // Velopack only runs in an installed app, not from a dev checkout.
        if (!mChecker.IsInstalled)
            return;

        // Any exception, including cancellation, ends here without rethrowing, so callers need no
        // try/catch. UpdateReady then stays false unless the download already finished.
        try
        {
            var hasUpdate = await mChecker.CheckForUpdatesAsync(ct).ConfigureAwait(false);
            if (!hasUpdate)
                return;

            await mChecker.DownloadUpdatesAsync(ct).ConfigureAwait(false);
            // Set only after the download completes. After ConfigureAwait(false) this write may
            // run on a thread-pool thread rather than the caller's.
            UpdateReady = true;
        }
        catch
        {
            // Silent failure: an unavailable update never disrupts the app.
        }
    }

    /// <summary>
    /// Applies the downloaded update and restarts into the new version.
    /// No-op when no update has been downloaded.
    /// </summary>
    public void ApplyAndRestart()
    {
        // Without a finished download this call never reaches the checker.
        if (UpdateReady)
            mChecker.ApplyUpdatesAndRestart();
    }
}
