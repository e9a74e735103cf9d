using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;

namespace Evrizo.Cli.Commands;

/// <summary>
/// Runs validation without engine execution: load (stage 1), then
/// <see cref="IFlowValidator"/> (stage 2).
/// </summary>
/// <remarks>
/// <b>Exit codes:</b> 0 = loaded and valid; 1 = the file could not be read; 2 = invalid, either
/// because the file could not be parsed or because the validator reported an error; 3 = the file was
/// not found.
/// The human summary goes to stdout; the individual diagnostics go to stderr.
/// </remarks>
internal sealed class ValidateCommandHandler
{
    private readonly FlowLoader loader;
    private readonly IFlowValidator validator;

    public ValidateCommandHandler(FlowLoader loader, IFlowValidator validator)
    {
        this.loader = loader;
        this.validator = validator;
    }

    public int Execute(string filePath, OutputFormat format, CliIo io)
    {
        // Checked before loading so a missing file gets exit 3 rather than the exit 2 a load
        // failure gives.
        if (!File.Exists(filePath))
        {
            Report(io, format, valid: false, nodes: null, connections: null,
                [new FlowDiagnostic(DiagnosticSeverity.Error, "LoadError", null, null, $"file not found: {filePath}")]);
            return ExitCodes.UnknownFile;
        }

        FlowDocument doc;
        try
        {
            // Rejected content becomes exit 2, a file that can't be read exit 1, as for run.
            doc = loader.Load(filePath);
        }
        catch (Exception ex) when (ex is FlowFormatException or IOException or UnauthorizedAccessException)
        {
            Report(io, format, valid: false, nodes: null, connections: null,
                [new FlowDiagnostic(DiagnosticSeverity.Error, "LoadError", null, null, ex.Message)]);
            return ex is FlowFormatException ? ExitCodes.Invalid : ExitCodes.RuntimeError;
        }

        IReadOnlyList<FlowDiagnostic> findings = validator.Validate(doc);
        // Warnings alone never make the file invalid; an empty findings list counts as valid.
        bool valid = !findings.Any(d => d.Severity == DiagnosticSeverity.Error);
        Report(io, format, valid, doc.Graph.Nodes.Count, doc.Graph.Connections.Count, findings);
        return valid ? ExitCodes.Success : ExitCodes.Invalid;
    }

    // `nodes`/`connections` are null when loading failed: no graph exists, and a consumer
    // reading the JSON must see that as "unknown", never as a fabricated zero.
    private static void Report(CliIo io, OutputFormat format, bool valid, int? nodes, int? connections,
        IReadOnlyList<FlowDiagnostic> diagnostics)
    {
        if (format is OutputFormat.Json)
        {
            FlowDiagnostic? first = diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
            // Anything other than a warning is reported as "error".
            io.Out.Write(CliJson.Serialize(new ValidateResultDto(
                Valid: valid,
                Nodes: nodes,
                Connections: connections,
                LoadError: first?.Message,
                Diagnostics: diagnostics.Select(d => new DiagnosticDto(
                    Severity: d.Severity == DiagnosticSeverity.Warning ? "warning" : "error",
                    Code: d.Code,
                    NodeId: d.NodeId,
                    Port: d.Port,
                    Message: d.Message)).ToList())));
            // JSON mode puts diagnostics inside the single stdout document; nothing goes to
            // stderr.
            return;
        }

        foreach (FlowDiagnostic d in diagnostics)
        {
            string severity = d.Severity == DiagnosticSeverity.Warning ? "warning" : "error";
            // Node n1 with port out gives " [n1.out]", node only gives " [n1]"; without a node,
            // any port is dropped.
            string where = d.NodeId is null ? "" : d.Port is null ? $" [{d.NodeId}]" : $" [{d.NodeId}.{d.Port}]";
            io.Error.WriteLine($"{severity} {d.Code}{where}: {d.Message}");
        }

        // valid is true only after a successful load, so nodes and connections are set here.
        if (valid) io.Out.WriteLine($"valid: {nodes} nodes, {connections} connections");
    }
}
