using System.Runtime.InteropServices;
using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;

namespace Evrizo.Infrastructure.Automation;

/// <summary>
/// Runs UI automation by spawning the platform helper plugin and speaking the JSON stdin/stdout
/// protocol. The plugin does every native accessibility-API call — this runner only locates the
/// plugin (env override → next to the app) and ferries the two JSON documents.
/// </summary>
public sealed class ProcessAutomationRunner : IAutomationRunner
{
    private const int GraceMilliseconds = 5000;
    private const int MaxResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Dev/test override — points explicitly at the plugin binary, skipping the adjacent-folder
    /// search. Lets xUnit and manual runs find the plugin in its project root rather than having to
    /// mirror the app's publish layout.
    /// </summary>
    public const string PluginPathEnvVar = "EVRIZO_UIAUTOMATION_PLUGIN";

    private readonly IProcessRunner _processRunner;
    private readonly Func<string?> _resolvePluginPath;
    private const int InspectTimeoutMs = 15_000;

    public ProcessAutomationRunner(IProcessRunner processRunner) : this(processRunner, DefaultResolvePluginPath)
    {
    }

    /// <summary>
    /// Lets tests supply the plugin path without touching the environment or the file system; a
    /// null return means no plugin was found.
    /// </summary>
    internal ProcessAutomationRunner(IProcessRunner processRunner, Func<string?> resolvePluginPath)
    {
        _processRunner = processRunner;
        _resolvePluginPath = resolvePluginPath;
    }

    public async Task<AutomationResponse> RunAsync(AutomationRequest request, CancellationToken ct)
    {
        // Checked before plugin resolution so other platforms never search for a plugin file.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return Fail("UI automation is only supported on Windows and macOS");
        }

        var pluginPath = _resolvePluginPath();
        if (pluginPath is null)
        {
            return Fail($"UI automation plugin not found — set {PluginPathEnvVar} or install " +
                        $"plugins/{PlatformRid()}/{PluginFileName()} next to the app");
        }

        var stdin = JsonSerializer.Serialize(request, AutomationProtocol.Json);
        var processRequest = new ProcessRequest(
            pluginPath,
            Array.Empty<string>(),
            WorkingDirectory: null,
            Environment: null,
            StandardInput: stdin,
            TimeoutMilliseconds: (int)Math.Min(int.MaxValue, request.TimeoutMs + GraceMilliseconds),
            MaxOutputBytes: MaxResponseBytes);

        ProcessResult processResult;
        try
        {
            processResult = await _processRunner.RunAsync(processRequest, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException failure)
        {
            return Fail("UI automation plugin failed to start: " + failure.FileName);
        }

        // A timed-out run is reported as a timeout before any partial stdout is parsed.
        if (processResult.TimedOut)
        {
            return Fail($"UI automation plugin timed out after {request.TimeoutMs}ms");
        }

        AutomationResponse? response = null;
        try
        {
            // Empty output skips deserialization, which would otherwise throw on an empty string.
            if (!string.IsNullOrWhiteSpace(processResult.StdOut))
            {
                response = JsonSerializer.Deserialize<AutomationResponse>(processResult.StdOut, AutomationProtocol.Json);
            }
        }
        catch (JsonException)
        {
            // Falls through to the "no valid response" error below.
        }

        // A reply with another schemaVersion is rejected outright rather than read with possibly
        // different field meanings.
        if (response is not null && response.SchemaVersion != AutomationProtocol.SchemaVersion)
        {
            return Fail($"UI automation plugin returned unsupported schemaVersion {response.SchemaVersion} " +
                        $"(expected {AutomationProtocol.SchemaVersion})");
        }

        // Null here covers empty or whitespace stdout, malformed JSON and a JSON null literal; all
        // are reported with the exit code and trimmed stderr.
        return response ?? Fail(
            $"UI automation plugin returned no valid response (exit {processResult.ExitCode}): " +
            Trim(processResult.StdErr));
    }

    public async Task<AutomationInspectResponse> InspectAsync(AutomationInspectRequest request, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return AutomationInspectResponse.Fail("UI automation is only supported on Windows and macOS");
        }

        var pluginPath = _resolvePluginPath();
        if (pluginPath is null)
        {
            return AutomationInspectResponse.Fail(
                $"UI automation plugin not found — set {PluginPathEnvVar} or install " +
                $"plugins/{PlatformRid()}/{PluginFileName()} next to the app");
        }

        var stdin = JsonSerializer.Serialize(request, AutomationProtocol.Json);
        var processRequest = new ProcessRequest(
            pluginPath,
            new[] { "inspect" },
            WorkingDirectory: null,
            Environment: null,
            StandardInput: stdin,
            TimeoutMilliseconds: InspectTimeoutMs + GraceMilliseconds,
            MaxOutputBytes: MaxResponseBytes);

        ProcessResult processResult;
        try
        {
            processResult = await _processRunner.RunAsync(processRequest, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException failure)
        {
            return AutomationInspectResponse.Fail("UI automation plugin failed to start: " + failure.FileName);
        }

        if (processResult.TimedOut)
        {
            return AutomationInspectResponse.Fail("UI automation inspect timed out");
        }

        AutomationInspectResponse? response = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(processResult.StdOut))
            {
                response = JsonSerializer.Deserialize<AutomationInspectResponse>(processResult.StdOut, AutomationProtocol.Json);
            }
        }
        catch (JsonException)
        {
            // Falls through to the "no valid response" error below.
        }

        if (response is not null && response.SchemaVersion != AutomationProtocol.SchemaVersion)
        {
            return AutomationInspectResponse.Fail(
                $"UI automation plugin returned unsupported schemaVersion {response.SchemaVersion} " +
                $"(expected {AutomationProtocol.SchemaVersion})");
        }

        return response ?? AutomationInspectResponse.Fail(
            $"UI automation plugin returned no valid inspect response (exit {processResult.ExitCode}): " +
            Trim(processResult.StdErr));
    }

    /// <summary>The runtime identifier for the current OS and architecture, e.g. <c>win-x64</c>.</summary>
    private static string PlatformRid()
        => (OperatingSystem.IsWindows() ? "win" : "osx") + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    private static string PluginFileName()
        => OperatingSystem.IsWindows() ? "Evrizo.UiAutomation.Windows.exe" : "Evrizo.UiAutomation.Mac";

    /// <summary>
    /// Resolution order: the dev/test env override, else next to the app
    /// (<c>plugins/{rid}/</c>). Returns null when nothing is found so the
    /// caller can fail gracefully instead of throwing.
    /// </summary>
    private static string? DefaultResolvePluginPath()
    {
        var overridePath = Environment.GetEnvironmentVariable(PluginPathEnvVar);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // A set override is final: if its file is missing the result is null, with no fallback
            // to the adjacent-folder search.
            return File.Exists(overridePath) ? overridePath : null;
        }

        var appRoot = AppContext.BaseDirectory;
        var rid = PlatformRid();
        var path = Path.Combine(appRoot, "plugins", rid, PluginFileName());
        return File.Exists(path) ? path : null;
    }

    /// <summary>Keep the error payload bounded — plugin stderr can be arbitrarily large.</summary>
    private static string Trim(string? stderr)
    {
        var text = (stderr ?? "").Trim();
        // Stderr is cut to 400 characters and marked with an ellipsis, e.g. 1000 characters of
        // output become 400 plus "…".
        return text.Length > 400 ? text[..400] + "…" : text;
    }

    private static AutomationResponse Fail(string message)
        => new(AutomationStatus.fail, FailureKind: null, message, TotalMs: null, Steps: Array.Empty<AutomationStepTrace>());
}
