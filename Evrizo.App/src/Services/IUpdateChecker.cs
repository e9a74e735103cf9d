/*
 * Declares an installed flag, cancellable update checking and downloading, and applying updates
 * with a restart.
 */
namespace Evrizo.App.Services;

public interface IUpdateChecker
{
    bool IsInstalled { get; }
    Task<bool> CheckForUpdatesAsync(CancellationToken ct);
    Task DownloadUpdatesAsync(CancellationToken ct);
    void ApplyUpdatesAndRestart();
}
