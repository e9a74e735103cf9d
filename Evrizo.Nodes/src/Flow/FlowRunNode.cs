using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Flow;

/// <summary>
/// Whole-flow transclusion: runs an entire <c>.knodrflow</c> as a SEPARATE evrizo process on
/// the HOST (no container), captures its exit code plus the JSON result of the inner run,
/// and surfaces them as <c>result</c> / <c>stdout</c> / <c>stderr</c> / <c>exitCode</c> ports.
/// </summary>
public sealed class FlowRunNode : INode
{
    private readonly IProcessRunner _processRunner;
    private readonly Func<string, string?> _ambientEnv;
    private readonly Func<string?> _processPath;

    public FlowRunNode(IProcessRunner processRunner, Func<string, string?>? ambientEnv = null, Func<string?>? processPath = null)
    {
        _processRunner = processRunner;
        // Defaults: the real process environment and the running executable.
        _ambientEnv = ambientEnv ?? Environment.GetEnvironmentVariable;
        _processPath = processPath ?? (() => Environment.ProcessPath);
    }

    /// <inheritdoc />
    public NodeDescriptor Descriptor { get; } = new(
        "flow.run", "Run Subflow", "Runs an entire .knodrflow as a separate host evrizo process (no container) and parses the inner run's JSON result.", "Subflows", "subflow");

    /// <inheritdoc />
    // Optional <c>in</c> payload piped to the inner run's stdin.
    public IReadOnlyList<PortDescriptor> Inputs { get; } = [new PortDescriptor("in", PortKind.Text, false, 1, false, 0)];

    /// <inheritdoc />
    // result = the inner run's parsed JSON result; the raw output is also exposed via stdout/exitCode.
    public IReadOnlyList<PortDescriptor> Outputs { get; } =
    [
        new PortDescriptor("result", PortKind.Data, true, 1, false, 0),
        new PortDescriptor("stdout", PortKind.Text, true, 1, false, 0),
        new PortDescriptor("stderr", PortKind.Text, true, 1, false, 0),
        new PortDescriptor("exitCode", PortKind.Text, true, 1, false, 0),
    ];

    /// <inheritdoc />
    public IReadOnlyList<ParameterDescriptor> Parameters { get; } =
    [
        new ParameterDescriptor("flow", PortKind.Text, true, Multiline: true, Label: "Inner flow", Editor: ParameterEditor.FilePath),
        new ParameterDescriptor("evrizoPath", PortKind.Text, false, DefaultValue: "", Label: "evrizo executable (blank = auto)", Editor: ParameterEditor.FilePath),
        new ParameterDescriptor("workingDirectory", PortKind.Text, false, DefaultValue: "", Label: "Working directory", Editor: ParameterEditor.FilePath),
        new ParameterDescriptor("timeoutSeconds", PortKind.Text, false, DefaultValue: "0", Label: "Timeout (s, 0 = none)", Editor: ParameterEditor.Number),
        new ParameterDescriptor("failOnNonZeroExit", PortKind.Text, false, DefaultValue: "true", Label: "Fail on non-zero exit", Editor: ParameterEditor.Bool),
        new ParameterDescriptor("maxDepth", PortKind.Text, false, DefaultValue: "3", Label: "Max subflow depth", Editor: ParameterEditor.Number),
    ];

    // Reused empty exit-code set passed to InnerRunResult.Parse.
    private static readonly HashSet<int> EmptyExitSet = new();

    /// <inheritdoc />
    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // The flow path is resolved against the project (in the ADE host) or the current directory,
        // and must exist, before any process starts.
        var flowPath = input.Param("flow");
        if (string.IsNullOrWhiteSpace(flowPath))
        {
            return NodeResult.Failure("flow is required");
        }

        string fullFlow;
        try { fullFlow = ProjectPath.Full(_processRunner, flowPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return NodeResult.Failure($"invalid flow path: {flowPath}"); }
        if (!File.Exists(fullFlow)) { return NodeResult.Failure($"flow not found: {fullFlow}"); }

        var working = (input.Param("workingDirectory") ?? "").Trim();
        string? cwd = null;
        // A blank working directory leaves cwd null, so the runner's default directory applies.
        if (working.Length > 0)
        {
            try { cwd = ProjectPath.Full(_processRunner, working); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return NodeResult.Failure($"invalid working directory: {working}"); }
            if (!Directory.Exists(cwd)) { return NodeResult.Failure($"working directory not found: {cwd}"); }
        }

        if (!TryParseNonNegativeInt(input.Param("timeoutSeconds"), "timeoutSeconds", out var timeoutSeconds, out var timeoutError)) { return NodeResult.Failure(timeoutError); }
        // timeoutSeconds * 1000 must fit in int milliseconds.
        const int MaxTimeoutSeconds = int.MaxValue / 1000;
        // For example, the limit is 2147483 seconds; one more would overflow timeoutSeconds *
        // 1000.
        if (timeoutSeconds > MaxTimeoutSeconds) { return NodeResult.Failure($"timeoutSeconds too large (max {MaxTimeoutSeconds})"); }

        var failRaw = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        if (!bool.TryParse(failRaw, out var failOnNonZeroExit))
        {
            return NodeResult.Failure($"failOnNonZeroExit must be 'true' or 'false', got '{failRaw}'");
        }

        // Depth is checked before launch; TryEnter also supplies the environment for the child, so
        // nested runs can see how deep they are.
        if (!TryParsePositiveInt(input.Param("maxDepth") ?? "3", "maxDepth", out var maxDepth, out var depthError)) { return NodeResult.Failure(depthError); }
        if (!SubflowDepth.TryEnter("flow", maxDepth, _ambientEnv, out var env, out var envError)) { return NodeResult.Failure(envError); }

        var executable = ResolveExecutable(input.Param("evrizoPath"));

        // A missing "in" payload sends empty stdin instead of null.
        var stdin = input.Payload("in")?.ToString() ?? "";

        var request = new ProcessRequest(
            FileName: executable,
            Arguments: ["run", fullFlow, "--output-format", "json"],
            WorkingDirectory: cwd,
            Environment: new Dictionary<string, string>(env, StringComparer.Ordinal),
            StandardInput: stdin,
            TimeoutMilliseconds: timeoutSeconds * 1000);

        ProcessResult result;
        try
        {
            result = await _processRunner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            // Only start failures are translated here; other runner exceptions and cancellation
            // propagate to the caller.
            return NodeResult.Failure($"evrizo not found (tried '{executable}')");
        }

        // timeoutSeconds is passed again, as seconds, so the timeout can be reported in seconds.
        return InnerRunResult.Parse(result, failOnNonZeroExit, EmptyExitSet, noun: "subflow", infraFailurePrefix: "subflow", timeoutSeconds: timeoutSeconds);
    }

    /// <summary>Explicit <c>evrizoPath</c> wins, then the running evrizo executable (<see cref="Environment.ProcessPath"/>), then PATH.</summary>
    private string ResolveExecutable(string? evrizoPath)
    {
        var explicitPath = (evrizoPath ?? "").Trim();
        if (explicitPath.Length > 0) { return explicitPath; }
        var self = _processPath();
        if (!string.IsNullOrEmpty(self))
        {
            var name = Path.GetFileName(self);
            // The running executable is reused only when its file name is evrizo; otherwise, as
            // under a test host, it falls back to PATH.
            if (string.Equals(name, "evrizo", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "evrizo.exe", StringComparison.OrdinalIgnoreCase))
            {
                return self!;
            }
        }
        return "evrizo";
    }

    private static bool TryParseNonNegativeInt(string? text, string name, out int value, out string error)
    {
        error = "";
        return int.TryParse(text ?? "0", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0
            ? true
            : (error = $"{name} must be a non-negative integer, got '{text}'", false).Item2;
    }

    private static bool TryParsePositiveInt(string? text, string name, out int value, out string error)
    {
        error = "";
        // Null text fails here, unlike the non-negative parser, which treats null as "0".
        return int.TryParse(text ?? "", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 1
            ? true
            : (error = $"{name} must be a positive integer, got '{text}'", false).Item2;
    }
}
