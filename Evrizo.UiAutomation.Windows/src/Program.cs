using System.Text.Json;
using Evrizo.Core.Automation;
using Evrizo.UiAutomation.Windows;

/// <summary>
/// <c>ui-test automate</c> / <c>ui-test inspect</c> backend for Windows (FlaUI
/// over UI Automation).
/// Reads one JSON request on stdin and writes one JSON response on stdout - the
/// <see cref="AutomationProtocol"/> contract, shared with the macOS
/// Swift engine.
/// </summary>
internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Any first argument other than "inspect" runs automate mode.
        bool inspectMode = args.Length > 0 && args[0] == "inspect";

        // The whole request is read before parsing, so the caller must close stdin or the tool
        // waits forever.
        string stdin;
        using (var inp = Console.OpenStandardInput())
        using (var reader = new StreamReader(inp, System.Text.Encoding.UTF8))
            stdin = await reader.ReadToEndAsync();

        if (inspectMode)
        {
            AutomationInspectRequest? request;
            try { request = JsonSerializer.Deserialize<AutomationInspectRequest>(stdin, AutomationProtocol.Json); }
            catch (JsonException) { request = null; }
            if (request is null)
            {
                Emit(AutomationInspectResponse.Fail("malformed inspect request (invalid JSON)"));
                // Exit code 2 marks a request the tool rejected, 1 an unexpected crash, 0 a
                // response written whatever the test outcome.
                return 2;
            }
            if (request.SchemaVersion != AutomationProtocol.SchemaVersion)
            {
                Emit(AutomationInspectResponse.Fail(
                    $"unsupported schemaVersion {request.SchemaVersion} (expected 2)"));
                return 2;
            }
            // Inspect has a fixed 15s budget, independent of any request timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                Emit(InspectRunner.Run(request, cts.Token));
                return 0;
            }
            catch (Exception e)
            {
                Emit(AutomationInspectResponse.Fail("inspect crashed: " + e.Message));
                return 1;
            }
        }

        // automate: decode the run request.
        AutomationRequest? req;
        try { req = JsonSerializer.Deserialize<AutomationRequest>(stdin, AutomationProtocol.Json); }
        catch (JsonException) { req = null; }
        if (req is null)
        {
            Emit(AutomationResponse.Fail("malformed automation request (invalid JSON)"));
            return 2;
        }
        if (req.SchemaVersion != AutomationProtocol.SchemaVersion)
        {
            Emit(AutomationResponse.Fail(
                $"unsupported schemaVersion {req.SchemaVersion} (expected 2)"));
            return 2;
        }

        var parsed = AutomationScriptParser.Parse(req.Script);
        if (!parsed.Ok)
        {
            Emit(AutomationResponse.Fail(
                string.Join("; ", parsed.Errors.Select(e => e.ToString())),
                parsed.Errors[0].Line));
            return 2;
        }

        // Math.Max keeps a zero or negative TimeoutMs from creating an already-expired or invalid
        // token; it becomes 1ms.
        using var timeout = new CancellationTokenSource(Math.Max(1, req.TimeoutMs));
        try
        {
            var interp = new FlaUiInterpreter(req with { Vars = parsed.SeedVars(req.Vars) });
            var response = await interp.RunAsync(parsed.Commands, timeout.Token);
            Emit(response);
            return 0;
        }
        catch (Exception e)
        {
            Emit(AutomationResponse.Fail("automation crashed: " + e.Message));
            return 1;
        }
    }

    /// <summary>Write the JSON response to stdout.</summary>
    internal static void Emit<T>(T response)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(response, AutomationProtocol.Json);
        // Writes raw UTF-8 bytes to the stdout stream, bypassing Console's text encoding, so the
        // JSON reaches the caller byte-for-byte.
        using var o = Console.OpenStandardOutput();
        o.Write(bytes, 0, bytes.Length);
        o.Flush();
    }
}
