using System.Globalization;
using System.Text.Json;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

/// <summary>
/// Interprets a completed inner-CLI run as a node result: detects a timeout or a runtime-infrastructure
/// failure, checks the stdout JSON, and counts a failure via the exit code.
/// </summary>
internal static class InnerRunResult
{
    /// <summary>
    /// Interprets an inner run. <paramref name="failOnNonZeroExit"/>: the caller's
    /// <c>failOnNonZeroExit</c> parameter — when true, any non-zero exit is a failed node; when false,
    /// it only adds a warning. <paramref name="infraExitCodes"/>: exit codes that mean the inner process never got
    /// far enough to produce a flow result at all (bad image, bad flag, socket unreachable) — always a
    /// failed node regardless.
    /// </summary>
    public static NodeResult Parse(
        ProcessResult result,
        bool failOnNonZeroExit,
        IReadOnlySet<int> infraExitCodes,
        string noun,
        string infraFailurePrefix,
        int timeoutSeconds)
    {
        // Finish drops one trailing LF, so the JSON probe and the outputs below see the same text.
        var stdout = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        var stderr = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        if (result.TimedOut)
            return NodeResult.Failure($"{noun} run timed out after {timeoutSeconds}s");

        // Checked before the JSON probe: an infra exit fails even if stdout happened to hold JSON.
        if (infraExitCodes.Contains(result.ExitCode))
            return NodeResult.Failure(ProcessCapture.FailureMessage(infraFailurePrefix, result.ExitCode, stderr));

        var wasJson = JsonProbe.TryExtract(stdout, out var json);
        // Truncated stdout is let through even when not JSON, since the cut itself makes it
        // unparseable; "result" is then empty.
        if (!wasJson && !result.StdOutTruncated)
            return NodeResult.Failure(
                $"inner run exited {result.ExitCode} but did not emit valid JSON on stdout");

        // Only a parsed JSON document is handed on, so the inner flow's own error message can be
        // used.
        if (failOnNonZeroExit && result.ExitCode != 0)
            return NodeResult.Failure(InnerFailureMessage(noun, result.ExitCode, stderr, wasJson ? json : null));

        // stdout/stderr from the inner process are normal output, not warnings — never route them
        // into NodeResult.Warnings.
        var outputs = new Dictionary<string, object?>
        {
            ["result"] = wasJson ? json : "",
            ["stdout"] = stdout,
            ["stderr"] = stderr,
            ["exitCode"] = result.ExitCode.ToString(CultureInfo.InvariantCulture),
        };
        // A non-zero exit that doesn't fail the node is reported as a warning.
        if (result.ExitCode != 0)
        {
            return NodeResult.Success(outputs) with
            {
                Warnings = new List<string> { ProcessCapture.ExitSummary(noun, result.ExitCode) },
            };
        }
        return NodeResult.Success(outputs);
    }

    /// <summary>
    /// When the inner run's stdout parsed as a JSON object with a string <c>error</c>, the message is that
    /// error, with the failing node's own <c>failedNodeId</c> appended when the object carries one.
    /// Otherwise exactly the process-failure shape.
    /// </summary>
    private static string InnerFailureMessage(string noun, int exitCode, string stderr, string? json)
    {
        if (json is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A non-object JSON root (array, string, number) has no error field, so the
                // process-failure shape is used.
                if (root.ValueKind != JsonValueKind.Object)
                    return ProcessCapture.FailureMessage(noun, exitCode, stderr);
                string? error = null, failedNodeId = null;
                if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    error = e.GetString();
                if (root.TryGetProperty("failedNodeId", out var f) && f.ValueKind == JsonValueKind.String)
                    failedNodeId = f.GetString();
                // failedNodeId alone, without a non-empty error string, falls through to the
                // process-failure shape.
                if (!string.IsNullOrEmpty(error))
                    return $"inner flow failed (exit {exitCode})" +
                           (failedNodeId is not null ? $" at node '{failedNodeId}'" : "") +
                           $": {error}";
            }
            catch (JsonException) { }
        }
        return ProcessCapture.FailureMessage(noun, exitCode, stderr);
    }
}
