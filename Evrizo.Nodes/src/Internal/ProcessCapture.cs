namespace Evrizo.Nodes.Internal;

/// <summary>
/// Finish/ExitSummary/FailureMessage/ErrorReason give spawn-backed nodes one shared way to describe
/// a process outcome.
/// </summary>
/// <remarks>
/// LF trimming: a command's output usually ends with a newline the result value shouldn't carry.
/// Only the final LF is removed, and only once; truncated output ends with the truncation marker instead.
/// </remarks>
internal static class ProcessCapture
{
    public const int MaxCaptureBytes = 10485760; // 10 MiB

    /// <summary>How many trailing characters of stderr a failure message keeps — the end is where the actual diagnostic usually is.</summary>
    public const int StdErrTailChars = 2000;

    public static string Finish(string text, bool truncated, string stream)
    {
        if (truncated)
            text += $"\n…[evrizo: {stream} truncated at {MaxCaptureBytes} bytes]";
        // Only one LF is removed: "a\n\n" becomes "a\n". A "\r" before it is kept.
        return text.EndsWith('\n') ? text[..^1] : text;
    }

    public static string ExitSummary(string noun, int exitCode) => $"{noun} exited with code {exitCode}";

    /// <summary>Exit summary plus a bounded tail of stderr. The tail ends at the limit rather than beginning with a visible truncation marker.</summary>
    public static string FailureMessage(string noun, int exitCode, string stderr)
    {
        // Example: a 5000-character stderr keeps its last 2000 characters.
        var tail = stderr.Length <= StdErrTailChars
            ? stderr
            : stderr[^StdErrTailChars..];
        return string.IsNullOrEmpty(tail) ? ExitSummary(noun, exitCode)
            : ExitSummary(noun, exitCode) + "\n--- stderr (tail) ---\n" + tail;
    }

    public static string ErrorReason(string noun, string kind, int? exitCode, string detail, int tailChars)
    {
        var head = exitCode is null
            ? $"{noun} failed ({kind})"
            : $"{noun} failed ({kind}, code {exitCode})";
        if (tailChars <= 0 || string.IsNullOrEmpty(detail)) return head;
        // A tailChars of zero or below means no detail at all, not the whole detail.
        var tail = detail.Length > tailChars
            ? detail[^tailChars..]
            : detail;
        return head + ": " + tail;
    }
}
