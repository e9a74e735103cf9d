/*
 * Checks a flow's environment from the command line. An optional flow file is loaded, its
 * variables are merged with the command-line var entries and the vars file, and EnvironmentDoctor
 * runs its checks over the result. Input problems stop early through Fail, which reports a single
 * failed check in the same shape as a normal report, so JSON output has one result object on
 * either path. Otherwise Render prints each check and a tally. The exit code reflects failures,
 * and also warnings when strict is set.
 */
using Evrizo.Cli.Input;
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Nodes.Diagnostics;

namespace Evrizo.Cli.Commands;

/// <summary>Runs EnvironmentDoctor over a flow file (or just the composed variables); exit 0 if nothing failed (warnings fail only when strict).</summary>
internal sealed class DoctorCommandHandler
{
    private readonly FlowLoader _loader;
    private readonly EnvironmentDoctor _doctor;
    public DoctorCommandHandler(FlowLoader loader, EnvironmentDoctor doctor) { _loader = loader; _doctor = doctor; }

    public async Task<int> ExecuteAsync(
        string? filePath, OutputFormat format, bool deep, bool strict, int timeoutMs,
        IReadOnlyList<string> var, string? varsFile, CliIo io, CancellationToken ct)
    {
        // doc stays null when no file path is given, so the doctor runs over the composed
        // variables alone.
        Evrizo.Core.Serialization.FlowDocument? doc = null;
        if (filePath is not null)
        {
            // Existence is checked before loading so that a missing file gets its own exit code
            // instead of a format error.
            if (!File.Exists(filePath)) return Fail(io, format, "file not found: " + filePath, ExitCodes.UnknownFile);
            try { doc = _loader.Load(filePath); }
            catch (Evrizo.Core.Serialization.FlowFormatException ex) { return Fail(io, format, ex.Message, ExitCodes.Invalid); }
        }

        Core.Execution.IVariableSource vars;
        // With no document, composition starts from an empty map, so only the var entries and
        // varsFile contribute.
        try { vars = VariableComposer.Compose(doc?.Variables ?? new Dictionary<string, string>(), var, varsFile); }
        catch (FileNotFoundException) { return Fail(io, format, "vars file not found: " + varsFile, ExitCodes.UnknownFile); }
        catch (Input.VariableParseException ex) { return Fail(io, format, ex.Message, ExitCodes.Invalid); }

        IReadOnlyList<DoctorCheck> checks = await _doctor.RunAsync(doc, vars, new DoctorOptions(deep, timeoutMs), ct);
        bool anyFailed = checks.Any(c => c.Status == DoctorStatus.Failed);
        bool anyWarn = checks.Any(c => c.Status == DoctorStatus.Warning);
        // Example: one warning and no failures gives ok true normally, but false with strict,
        // which returns 2.
        bool ok = !anyFailed && !(strict && anyWarn);
        Render(io, format, checks, ok);
        return ok ? 0 : 2;
    }

    private static void Render(CliIo io, OutputFormat format, IReadOnlyList<DoctorCheck> checks, bool ok)
    {
        if (format == OutputFormat.Json)
        {
            io.Out.Write(CliJson.Serialize(new DoctorResultDto(ok,
                checks.Select(c => new DoctorCheckDto(c.Category, c.Subject, c.NodeId, StatusString(c.Status), c.Detail)).ToList())));
            return;
        }
        foreach (DoctorCheck c in checks)
        {
            // NodeId is optional, and checks not tied to a node print without the bracketed
            // suffix.
            string node = c.NodeId is null ? "" : " [" + c.NodeId + "]";
            // Per-check lines go to the error stream and the summary goes to standard output, so a
            // redirected stdout holds only the tally.
            io.Error.WriteLine($"{Glyph(c.Status)} {c.Category} {c.Subject}{node}: {c.Detail}");
        }
        int okCount = checks.Count(c => c.Status == DoctorStatus.Ok), w = checks.Count(c => c.Status == DoctorStatus.Warning), f = checks.Count(c => c.Status == DoctorStatus.Failed);
        io.Out.WriteLine($"doctor: {okCount} ok, {w} warning, {f} failed");
    }

    private static int Fail(CliIo io, OutputFormat format, string message, int code)
    {
        if (format == OutputFormat.Json)
            io.Out.Write(CliJson.Serialize(new DoctorResultDto(false, new[] { new DoctorCheckDto("doctor", "input", null, "failed", message) })));
        else { io.Error.WriteLine(Glyph(DoctorStatus.Failed) + " doctor input: " + message); io.Out.WriteLine("doctor: 0 ok, 0 warning, 1 failed"); }
        return code;
    }

    /// <summary>
    /// Any status other than Ok or Warning is reported as failed, and Glyph below follows the same
    /// rule.
    /// </summary>
    private static string StatusString(DoctorStatus s) => s switch { DoctorStatus.Ok => "ok", DoctorStatus.Warning => "warning", _ => "failed" };
    private static string Glyph(DoctorStatus s) => s switch { DoctorStatus.Ok => "ok", DoctorStatus.Warning => "warn", _ => "FAIL" };
}
