using Serilog;
using Serilog.Core;

namespace Evrizo.Ade;

/// <summary>The desktop's troubleshooting log: <c>desktop.log</c> under the state root, beside
/// the host's log, kept small by rolling over at 1 MiB with one older file kept.</summary>
internal static class DesktopLog
{
    public static Logger Create(string root) => new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.File(
            Path.Combine(root, "desktop.log"),
            fileSizeLimitBytes: 1024 * 1024,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 2,
            shared: true)
        .CreateLogger();
}
