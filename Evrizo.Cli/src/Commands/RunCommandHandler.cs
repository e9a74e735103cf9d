/*
 * Loads a flow file, builds its variables, resolves its input, runs the graph under an optional
 * timeout, then prints the outcome and returns an exit code. Each stage that fails reports through
 * RenderError and returns early, so later stages run only after earlier ones succeed. Finding an
 * entry node through the registry switches both input parsing and output shape. Artifact runs
 * print the single execution result, while other runs print per-node values from ResultExtractor.
 */
using Evrizo.Cli.Input;
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Serialization;
using Serilog;

namespace Evrizo.Cli.Commands;

/// <summary>The run command — load, execute, extract, render.</summary>
internal sealed class RunCommandHandler
{
    private readonly FlowLoader _loader; private readonly InputResolver _inputResolver; private readonly ResultExtractor _extractor;
    /// <summary>
    /// Called once per ExecuteAsync; its Events are subscribed for that run only.
    /// </summary>
    private readonly Func<IGraphExecutor> _executorFactory;
    /// <summary>
    /// When null, no node counts as an entry node and the legacy input path is always taken.
    /// </summary>
    private readonly INodeRegistry? _registry;

    public RunCommandHandler(FlowLoader loader, InputResolver inputResolver, ResultExtractor extractor, Func<IGraphExecutor> executorFactory, INodeRegistry? registry = null)
    { _loader = loader; _inputResolver = inputResolver; _extractor = extractor; _executorFactory = executorFactory; _registry = registry; }

    public async Task<int> ExecuteAsync(RunOptions opts, CliIo io, CancellationToken ct)
    {
        // A missing flow file exits with UnknownFile before any parsing.
        if (!File.Exists(opts.FilePath)) { RenderError(io, opts.Format, $"file not found: {opts.FilePath}"); return ExitCodes.UnknownFile; }

        FlowDocument doc;
        // Format errors exit with Invalid and I/O or permission errors with RuntimeError; any
        // other exception propagates out of the method.
        try { doc = _loader.Load(opts.FilePath); }
        catch (FlowFormatException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.Invalid; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { RenderError(io, opts.Format, ex.Message); return ExitCodes.RuntimeError; }

        IVariableSource variables;
        // A bad variable gives Invalid, a missing vars file UnknownFile, and other I/O or
        // permission errors RuntimeError.
        try { variables = VariableComposer.Compose(doc.Variables, opts.Var, opts.VarsFile); }
        catch (VariableParseException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.Invalid; }
        catch (FileNotFoundException) { RenderError(io, opts.Format, $"vars file not found: {opts.VarsFile}"); return ExitCodes.UnknownFile; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { RenderError(io, opts.Format, ex.Message); return ExitCodes.RuntimeError; }

        // The set lets the node search skip unregistered type ids, so Create is called only for
        // types the registry lists.
        var knownTypes = _registry?.AvailableNodes.Select(definition => definition.TypeId).ToHashSet(StringComparer.Ordinal);
        // The first node whose created instance is an IFlowEntry becomes the artifact node.
        // knownTypes is non-null inside the lambda because the lambda is only built when _registry
        // is set.
        var artifactNode = _registry is null ? null : doc.Graph.Nodes.FirstOrDefault(node =>
            knownTypes!.Contains(node.TypeId) && _registry.Create(node.TypeId) is IFlowEntry);
        var invocation = FlowInvocation.Empty;
        // Inputs wins when given; otherwise a single Input becomes a one-element list, else the
        // list is empty.
        var inputs = opts.Inputs ?? (opts.Input is { } legacyInput ? [legacyInput] : Array.Empty<string>());
        if (artifactNode is not null)
        {
            var parsed = ArtifactInputParser.Parse(artifactNode, inputs, opts.InputFile, io.Stdin);
            if (parsed.Outcome == ArtifactInputOutcome.Invalid) { RenderError(io, opts.Format, parsed.Message!); return ExitCodes.Invalid; }
            if (parsed.Outcome == ArtifactInputOutcome.FileNotFound) { RenderError(io, opts.Format, parsed.Message!); return ExitCodes.UnknownFile; }
            invocation = parsed.Invocation;
        }
        else
        {
            // For example, two --input values on a legacy flow exit with Invalid.
            if (inputs.Count > 1)
            {
                RenderError(io, opts.Format, "Legacy flows accept exactly one --input value.");
                return ExitCodes.Invalid;
            }
            var inputResolution = _inputResolver.Resolve(doc.Graph, inputs.SingleOrDefault(), opts.InputFile, io.Stdin);
            // Only these three outcomes stop the run; any other outcome falls through to
            // execution.
            switch (inputResolution.Outcome)
            {
                case InputOutcome.NodeAmbiguous: case InputOutcome.BothSourcesGiven:
                    RenderError(io, opts.Format, inputResolution.Message!); return ExitCodes.Invalid;
                case InputOutcome.InputFileNotFound:
                    RenderError(io, opts.Format, inputResolution.Message!); return ExitCodes.UnknownFile;
            }
        }

        using CancellationTokenSource? timeoutCts = opts.Timeout is { } t ? new CancellationTokenSource(t) : null;
        // The linked token cancels on either the caller's token or the timeout; with no timeout it
        // only follows ct.
        using var linked = timeoutCts is null ? CancellationTokenSource.CreateLinkedTokenSource(ct) : CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        var executor = _executorFactory();
        // The subscription is disposed when the method returns, on every exit path below.
        using var sub = executor.Events.Subscribe(e => LogExecutionEvent(io.Log, e));

        ExecutionResult result;
        try
        {
            // Only variables and the limits given on the command line override
            // ExecutionOptions.Default.
            result = await executor.ExecuteAsync(doc.Graph, invocation,
                ExecutionOptions.Default with { Variables = variables, MaxDegreeOfParallelism = opts.MaxParallel ?? ExecutionOptions.Default.MaxDegreeOfParallelism,
                    StepCap = opts.StepCap ?? ExecutionOptions.Default.StepCap }, linked.Token);
        }
        catch (OperationCanceledException)
        {
            // The timeout source tells a timeout apart from outside cancellation. For example, a
            // 1.5 s timeout yields "execution timed out after 1.5s".
            var msg = timeoutCts?.IsCancellationRequested == true ? $"execution timed out after {FormatDuration(opts.Timeout!.Value)}" : "execution aborted";
            RenderError(io, opts.Format, msg); return ExitCodes.RuntimeError;
        }
        catch (StepCapExceededException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.RuntimeError; }
        catch (GraphCycleException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.Invalid; }
        catch (InvalidGraphException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.Invalid; }
        catch (FlowInvocationException ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.Invalid; }
        catch (Exception ex) { RenderError(io, opts.Format, ex.Message); return ExitCodes.RuntimeError; }

        bool artifactResult = artifactNode is not null;
        // Artifact runs skip per-node extraction and report result.Result instead.
        var flowResults = artifactResult ? Array.Empty<FlowResult>() : _extractor.Extract(doc.Graph, result.PortValues);

        if (opts.Format == OutputFormat.Json)
        {
            // Exactly one of the two payloads is filled: the results list for legacy runs, or the
            // execution result for artifact runs that have one.
            var dto = new RunResultDto(
                result.Status == ExecutionStatus.Success ? "success" : "failed",
                result.ElapsedMs, result.FailedNodeId, result.Error,
                artifactResult ? null : flowResults.Select(r => new ResultItemDto(r.NodeId, r.TypeId, r.Port, r.Direction, r.Value!)).ToList(),
                artifactResult && result.HasResult ? result.Result : null);
            io.Out.Write(CliJson.Serialize(dto));
            // The JSON is written even on failure, which still exits with RuntimeError.
            return result.Status == ExecutionStatus.Success ? ExitCodes.Success : ExitCodes.RuntimeError;
        }

        if (result.Status == ExecutionStatus.Success)
        {
            // A single flow result prints bare, while several are each prefixed with their node
            // id.
            if (artifactResult)
                io.Out.WriteLine(CanonicalResultJson.Serialize(result.Result, true));
            else if (flowResults.Count == 1) io.Out.WriteLine(ToText(flowResults[0].Value));
            else foreach (var r in flowResults) io.Out.WriteLine($"{r.NodeId}: {ToText(r.Value)}");
            io.Log.Information("✓ {NodeCount} nodes, {ElapsedMs}ms", doc.Graph.Nodes.Count, result.ElapsedMs);
            return ExitCodes.Success;
        }
        // In text mode, a failed execution is reported on the error stream.
        io.Error.WriteLine($"✗ {result.FailedNodeId}: {result.Error}");
        return ExitCodes.RuntimeError;
    }

    /// <summary>
    /// In JSON mode, errors go to Out as a failed RunResultDto with zero elapsed time, so stdout
    /// still holds one JSON object.
    /// </summary>
    private static void RenderError(CliIo io, OutputFormat format, string message)
    {
        if (format == OutputFormat.Json)
            io.Out.Write(CliJson.Serialize(new RunResultDto("failed", 0, null, message, Array.Empty<ResultItemDto>(), null)));
        else io.Error.WriteLine(message);
    }

    /// <summary>
    /// Only NodeCompleted logs at Information; the other events log at Debug, and unmatched event
    /// types are ignored.
    /// </summary>
    private static void LogExecutionEvent(ILogger log, ExecutionEvent e)
    {
        switch (e)
        {
            case NodeStarted s: log.Debug("→ {NodeId} started", s.NodeId); break;
            case NodeCompleted c: log.Information("✓ {NodeId} ({ElapsedMs}ms)", c.NodeId, c.ElapsedMs); break;
            case NodeFailed f: log.Debug("✗ {NodeId}: {Error}", f.NodeId, f.Error); break;
            case GraphCompleted: log.Debug("graph completed"); break;
        }
    }

    /// <summary>
    /// A null value prints as an empty line.
    /// </summary>
    private static string ToText(object? value) => value?.ToString() ?? "";
    /// <summary>
    /// Below one second this prints whole milliseconds, so 250 ms gives "250ms". Otherwise it
    /// prints seconds with up to two decimals, so 1500 ms gives "1.5s".
    /// </summary>
    private static string FormatDuration(TimeSpan t) => t.TotalMilliseconds < 1000 ? $"{t.TotalMilliseconds:0}ms" : $"{t.TotalSeconds:0.##}s";
}
