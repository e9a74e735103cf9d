/*
 * Exposes two MCP tools that execute one node of a flow in isolation: one uses caller-supplied
 * input values, the other uses port values recorded during an earlier run. Both load the flow
 * document through FlowAccess and build execution options whose variables come from that document.
 * They hand the graph to the debug controller and turn its node result into a DTO whose text and
 * payloads pass through the run sanitizer. Failures other than cancellation and existing
 * McpExceptions are rethrown as McpException with a message sanitized against the path resolver.
 */
using System.ComponentModel;
using Evrizo.Core.Execution;
using Evrizo.Core.Debug;
using Evrizo.Core.Project;
using Evrizo.Mcp.Dtos;
using Evrizo.Mcp.Runs;
using Evrizo.Core.Runs;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Evrizo.Mcp.Tools;

[McpServerToolType]
public sealed class DebugTools
{
    private readonly FlowAccess _flows;

    private readonly RunManager _runs;

    private readonly IDebugController _debug;

    private readonly RunDtoSanitizer _sanitizer;

    private readonly PathResolver _resolver;

    public DebugTools(FlowAccess flows, RunManager runs, IDebugController debug, RunDtoSanitizer sanitizer, PathResolver resolver)
    {
        this._flows = flows;
        this._runs = runs;
        this._debug = debug;
        this._sanitizer = sanitizer;
        this._resolver = resolver;
    }

    [McpServerTool(Name = "run_node", UseStructuredContent = true)]
    [Description("Execute one node in isolation with the supplied input-port values; returns its outputs/error.")]
    public async Task<NodeResultDto> RunNode([Description("Path to a .knodrflow; relative paths resolve against the base directory, absolute paths may be anywhere.")] string path, [Description("The node id to run.")] string nodeId, [Description("Optional input-port values: { port: value }.")] IReadOnlyDictionary<string, string>? inputs = null, CancellationToken ct = default(CancellationToken))
    {
        var loaded = await this._flows.LoadAsync(path, ct);
        var doc = loaded.Document;
        var diag = loaded.Diagnostic;
        // A null document means loading failed, so the loader's diagnostic message becomes the
        // tool error.
        if (doc == null)
        {
            throw new McpException(diag.Message);
        }

        // String inputs are widened to object values keyed by port name; a missing dictionary
        // becomes an empty one, so the node runs with no supplied inputs.
        Dictionary<string, object?> inputDict = ((inputs != null) ? inputs.ToDictionary((KeyValuePair<string, string> kv) => kv.Key, (KeyValuePair<string, string> kv) => (object?)kv.Value) : new Dictionary<string, object?>());
        // The with expression copies the default options and replaces only Variables, so the node
        // sees the flow file's own variables.
        ExecutionOptions options = ExecutionOptions.Default with
        {
            Variables = new DictionaryVariableSource(doc.Variables)
        };
        try
        {
            var r = await this._debug.RunSingleAsync(nodeId, doc.Graph, options, inputDict, ct);
            return this.Map(r);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not McpException)
        {
            // Cancellation and McpExceptions propagate unchanged; any other exception is reported
            // only through its message, passed through McpErrors.Sanitize with the resolver.
            throw new McpException(McpErrors.Sanitize(ex.Message, this._resolver));
        }
    }

    [McpServerTool(Name = "replay_node", UseStructuredContent = true)]
    [Description("Re-run one node with the exact inputs it had in a prior run.")]
    public async Task<NodeResultDto> ReplayNode([Description("The runId of the prior run.")] string runId, [Description("The node id to replay.")] string nodeId, CancellationToken ct = default(CancellationToken))
    {
        try
        {
            var record = await _runs.GetRecordAsync(runId, ct);
            if (record == null)
            {
                throw new McpException("unknown runId '" + runId + "'.");
            }

            // Replay reloads the flow from its file, so a run without a recorded flow path cannot
            // be replayed.
            if (string.IsNullOrEmpty(record.FlowPath))
            {
                throw new McpException("run has no flowPath; replay_node requires a file-backed run.");
            }

            var loaded = await _flows.LoadAsync(record.FlowPath, ct);
            var doc = loaded.Document;
            var diag = loaded.Diagnostic;
            if (doc == null)
            {
                throw new McpException(diag.Message);
            }

            // Comparing the reloaded file's id with the run's FlowId stops recorded values from
            // being replayed against a different flow now stored at the same path.
            if (doc.Metadata.Id != record.FlowId)
            {
                throw new McpException("flow file changed (id mismatch); cannot replay.");
            }

            // Recorded values are keyed by node id and port name; a null result means nothing was
            // kept for this run.
            IReadOnlyDictionary<(string Node, string Port), object?>? replayValues = await _runs.GetReplayPortValuesAsync(runId, ct);
            if (replayValues == null)
            {
                throw new McpException("no recorded port values for run '" + runId + "'.");
            }

            ExecutionOptions options = ExecutionOptions.Default with
            {
                Variables = new DictionaryVariableSource(doc.Variables)
            };
            var r = await _debug.ReplayAsync(nodeId, doc.Graph, options, replayValues, ct);
            return this.Map(r);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not McpException)
        {
            throw new McpException(McpErrors.Sanitize(ex.Message, this._resolver));
        }
    }

    /// <summary>
    /// Any status other than Success maps to "failed". Each output port becomes one PortOutputDto
    /// with a sanitized name and the sanitized payloads of its entries in order, so outputs {"out":
    /// [m1, m2]} yield one DTO "out" holding two values.
    /// </summary>
    private NodeResultDto Map(Evrizo.Core.Abstractions.NodeResult r)
    {
        return new NodeResultDto(r.Status == Evrizo.Core.Abstractions.NodeStatus.Success ? "success" : "failed", this._sanitizer.Text(r.Error), (from kv in r.Outputs
            select new PortOutputDto(this._sanitizer.Text(kv.Key), (from m in kv.Value
                select this._sanitizer.Value(m.Payload)).ToList<object?>())).ToList());
    }
}
