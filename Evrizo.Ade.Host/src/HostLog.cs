/*
 * Appends timestamped UTF-8 lines to host.log under the given root. When the next line would push
 * the file past the byte limit, it is first moved to host.log.1, replacing any earlier copy, so at
 * most two files exist. Each message comes from a fixed template. Free-form values such as action
 * names, log levels, session ids and stderr are checked against allow-lists or formats and
 * replaced with fixed placeholders otherwise. Exceptions are logged by type, codes and stack
 * trace, without their message. Construction subscribes to unhandled exceptions and Dispose
 * unsubscribes, writing a stop line only after HostStarted.
 */
using Evrizo.Ade.Sessions;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace Evrizo.Ade.Host;

/// <summary>
/// Bounded troubleshooting log for the resident host. Messages must be persisted in English.
/// </summary>
public sealed class HostLog : IAgentDiagnostics, IDisposable
{
    private readonly string file;
    private readonly int limit;
    private bool started;
    /// <summary>
    /// Serializes the size check, rotation and append across threads, including calls from the
    /// unhandled-exception handler.
    /// </summary>
    private readonly object gate = new();

    public HostLog(string root, int limit = 1024 * 1024)
    {
        file = Path.Combine(root, "host.log");
        this.limit = limit;
        AppDomain.CurrentDomain.UnhandledException += Unhandled;
    }

    public void HostStarted()
    {
        started = true;
        Write($"host started pid={Environment.ProcessId}");
    }

    public void HostFailed(Exception error) => Write("host failed " + Error(error));

    public void SessionBound(int pid, AgentBinding binding)
    {
        var logLevel = binding.LogLevel is "Verbose" or "Debug" or "Information"
            or "Warning" or "Error" or "Fatal" ? binding.LogLevel : "unknown";
        Write($"agent bound pid={pid} session={SafeId(binding.Session)} " +
              $"agentSession={SafeId(binding.AgentSession)} generation={binding.Generation} " +
              $"mode={(binding.Resumed ? "resume" : "new")} logLevel={logLevel}");
    }

    public void Started(int pid) => Write($"agent started pid={pid}");

    public void Exited(int pid, int code, string stderr) =>
        Write($"agent exited pid={pid} exit={code} stderr={SafeTail(stderr)}");

    /// <summary>
    /// Keeps the last six non-empty lines and maps each trimmed line to a fixed text; for example
    /// "oops\nCannot lock session s1" becomes "[unstructured stderr omitted] | Cannot lock session
    /// [details omitted]".
    /// </summary>
    private static string SafeTail(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "<empty>";
        return string.Join(" | ", text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .TakeLast(6).Select(line =>
            line.Trim() switch
            {
                "Session cancelled." => "Session cancelled.",
                var trimmed when trimmed.StartsWith("Cannot lock session ", StringComparison.Ordinal) =>
                    "Cannot lock session [details omitted]",
                var trimmed when trimmed.StartsWith("Select a model with ", StringComparison.Ordinal) =>
                    "Select a model [details omitted]",
                var trimmed when trimmed.StartsWith("Unrecognized command or argument",
                    StringComparison.Ordinal) => "Unrecognized command or argument [details omitted]",
                _ => "[unstructured stderr omitted]"
            }));
    }

    public void Failure(string action, Exception exception)
        => Write("command failed action=" + (action is "provider-catalog" or "provider-refresh"
            or "provider-context" or "provider-default" or "cancelBackground" or "provider-discover"
            or "provider-check" or "provider-login" or "provider-save" or "provider-drop"
            or "provider-mark" or "discard-empty" or "provider-add-model" or "provider-remove-model"
            or "list" or "page" or "open" or "send" or "seen" or "new" or "focus" or "model"
            or "retry" or "delete" or "answer" or "cancel" or "editPending" or "sendNow" or "release"
            or "withdraw" or "shutdown" or "retention" ? action : "unknown") + " error=" + Error(exception));

    /// <summary>
    /// StackTrace(ex, false) omits file and line information. Inner exceptions are followed
    /// recursively, each prefixed with "caused by", and for an AggregateException every inner
    /// exception is appended in turn.
    /// </summary>
    private static string Error(Exception? ex)
    {
        if (ex is null) return "unknown";
        string detail = ex is AcpException acp ? $" ACP {acp.Code}" :
            ex is SocketException socket ? $" {socket.SocketErrorCode} ({socket.NativeErrorCode})" : "";
        string text = $"{ex.GetType().FullName}{detail} (0x{ex.HResult:X8})\n{new StackTrace(ex, false)}";
        return ex is AggregateException many
            ? text + string.Join("", many.InnerExceptions.Select(inner => "\ncaused by " + Error(inner)))
            : ex.InnerException is { } inner ? text + "\ncaused by " + Error(inner) : text;
    }

    /// <summary>
    /// ExceptionObject need not be an Exception; anything else is logged as unknown.
    /// </summary>
    private void Unhandled(object sender, UnhandledExceptionEventArgs e) =>
        Write("unhandled " + Error(e.ExceptionObject as Exception));

    private void Write(string message)
    {
        var bytes = Encoding.UTF8.GetBytes($"{DateTimeOffset.UtcNow:O} {message}\n");
        // IO and access failures are swallowed so logging never throws to callers; other
        // exceptions still propagate.
        lock (gate) try
        {
            // With the default 1 MiB limit, a 1,048,500-byte file plus a 100-byte line exceeds it,
            // so the file is moved to host.log.1 before the append.
            if (File.Exists(file) && new FileInfo(file).Length + bytes.Length > limit)
                File.Move(file, file + ".1", true);
            using var stream = new FileStream(
                file, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
            // A single line longer than the limit is cut to limit bytes.
            stream.Write(bytes, 0, Math.Min(limit, bytes.Length));
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.UnhandledException -= Unhandled;
        if (started) Write("host stopped");
    }

    /// <summary>
    /// Only a 32-hex-digit GUID without hyphens is accepted, and it is written back in lowercase;
    /// anything else becomes unknown.
    /// </summary>
    internal static string SafeId(string value)
        => Guid.TryParseExact(value, "N", out var id) ? id.ToString("N") : "unknown";
}
