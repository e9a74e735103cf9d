/*
 * Runs one flow file as a long-lived session. It checks that the file exists, loads it, and builds
 * variables from three layers: the document, an optional vars file and the command-line flags. It
 * then creates a FlowSession with execution options taken from the command line. Each failure is
 * reported as a JSON error line or on the error stream, and returns its own exit code. Once the
 * session has started, its events are logged through a subscription while the handler waits for
 * the session to finish or the token to be cancelled, then drains; the session is disposed on
 * every path after it is built.
 */
using Evrizo.Cli.Input;
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Serialization;

namespace Evrizo.Cli.Commands;

/// <summary>
/// <c>evrizo serve &lt;file&gt;</c> — one flow, started, kept alive until Ctrl-C, then shut down
/// gracefully. A thin adapter over <see cref="FlowSession"/>.
/// </summary>
internal sealed class ServeCommandHandler
{
    private readonly FlowLoader _loader;
    private readonly INodeRegistry _nodes;
    private readonly ITriggerSourceRegistry _sources;

    public ServeCommandHandler(FlowLoader loader, INodeRegistry nodes, ITriggerSourceRegistry sources)
    {
        _loader = loader;
        _nodes = nodes;
        _sources = sources;
    }

    public async Task<int> ExecuteAsync(ServeOptions opts, CliIo io, CancellationToken ct)
    {
        // Checking up front makes a missing flow file return UnknownFile instead of surfacing
        // below as an IO error mapped to RuntimeError.
        if (!File.Exists(opts.FilePath))
        {
            RenderError(io, opts.Format, $"file not found: {opts.FilePath}");
            return ExitCodes.UnknownFile;
        }

        FlowDocument document;
        // Format and graph errors count as invalid input, IO and permission failures as
        // RuntimeError; any other exception escapes the handler.
        try
        {
            document = _loader.Load(opts.FilePath);
        }
        catch (FlowFormatException ex)
        {
            RenderError(io, opts.Format, ex.Message);
            return ExitCodes.Invalid;
        }
        catch (InvalidGraphException ex)
        {
            RenderError(io, opts.Format, ex.Message);
            return ExitCodes.Invalid;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RenderError(io, opts.Format, ex.Message);
            return ExitCodes.RuntimeError;
        }

        IVariableSource variables;
        try
        {
            variables = ComposeVariables(document, opts);
        }
        catch (VariableParseException ex)
        {
            RenderError(io, opts.Format, ex.Message);
            return ExitCodes.Invalid;
        }
        catch (FileNotFoundException)
        {
            // ComposeVariables raises FileNotFoundException for the vars file, so this message
            // names opts.VarsFile rather than the flow file.
            RenderError(io, opts.Format, $"vars file not found: {opts.VarsFile}");
            return ExitCodes.UnknownFile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RenderError(io, opts.Format, ex.Message);
            return ExitCodes.RuntimeError;
        }

        // True when at least one node's type id is registered as a trigger source; this decides
        // below whether to wait for cancellation or just drain.
        var hasSources = document.Graph.Nodes.Any(n => _sources.IsSource(n.TypeId));
        if (!hasSources)
        {
            io.Log.Warning("no trigger sources — nothing to keep the session alive");
        }

        // The with-expression yields a new record, so the two assignments below leave
        // ExecutionOptions.Default untouched; a null option falls back to the default's value.
        var executionOptions = ExecutionOptions.Default with { Variables = variables };
        executionOptions.MaxDegreeOfParallelism = opts.MaxParallel ?? ExecutionOptions.Default.MaxDegreeOfParallelism;
        executionOptions.StepCap = opts.StepCap ?? ExecutionOptions.Default.StepCap;

        var session = new FlowSession(document.Graph, _nodes, _sources, executionOptions);

        try
        {
            // This subscription is disposed when the try block exits, before the finally disposes
            // the session, so events raised during draining are still logged.
            using var logSubscription = session.Events.Subscribe(e => LogEvent(io, opts.Format, e));

            try
            {
                // Startup gets CancellationToken.None, so the caller's token cannot interrupt it;
                // ct is only observed through the registration below.
                await session.StartAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                RenderError(io, opts.Format, ex.Message);
                return ExitCodes.RuntimeError;
            }

            // With no sources there is nothing to keep the session alive: just drain.
            if (!hasSources)
            {
                await session.DrainAsync();
                return ExitCodes.Success;
            }

            // Keep serving until Ctrl-C, or until the session completes on its own.
            var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling ct completes the cancelled task, and if ct is already cancelled the
            // callback runs at once. RunContinuationsAsynchronously keeps the awaiting code from
            // running inline inside that callback.
            await using (var registration = ct.Register(() => cancelled.TrySetResult()))
            {
                // WhenAny returns whichever task finished first. If that is Completion, awaiting
                // it again surfaces its exception.
                var first = await Task.WhenAny(session.Completion, cancelled.Task);
                if (ReferenceEquals(first, session.Completion))
                {
                    try
                    {
                        await session.Completion; // rethrows a session fault
                    }
                    catch (OperationCanceledException)
                    {
                        // A cooperative mid-run cancel — not a serve-side event; fall through to the shutdown.
                    }
                    catch (Exception ex)
                    {
                        // On a session fault, the session is drained before the error is rendered;
                        // the finally block still disposes it.
                        await session.DrainAsync();
                        RenderError(io, opts.Format, ex.Message);
                        return ExitCodes.RuntimeError;
                    }
                }
            }

            // Graceful shutdown: drain before disposing.
            await session.DrainAsync();
            return ExitCodes.Success;
        }
        finally
        {
            // Runs on every exit after construction, including the early return when StartAsync
            // throws.
            await session.DisposeAsync();
        }
    }

    private static void LogEvent(CliIo io, OutputFormat format, ExecutionEvent e)
    {
        if (format == OutputFormat.Json)
        {
            // Five event types map to a DTO. Anything else becomes null and writes nothing. In
            // JSON mode every event is one line on standard output.
            var dto = e switch
            {
                NodeStarted ns => new ServeEventDto("nodeStarted", ns.NodeId, null, null, null),
                NodeCompleted nc => new ServeEventDto("nodeCompleted", nc.NodeId, null, nc.ElapsedMs, null),
                NodeFailed nf => new ServeEventDto("nodeFailed", nf.NodeId, null, nf.ElapsedMs, nf.Error),
                NodeStatusReported nsr => new ServeEventDto("nodeStatus", nsr.NodeId, nsr.Status, null, null),
                GraphCompleted => new ServeEventDto("graphCompleted", null, null, null, null),
                _ => (ServeEventDto?)null,
            };
            if (dto is not null)
            {
                io.Out.WriteLine(CliJson.SerializeLine(dto));
            }
            return;
        }
        LogHuman(io.Log, e);
    }

    private static void LogHuman(Serilog.ILogger log, ExecutionEvent e)
    {
        switch (e)
        {
            // Starts and graph completion log at Debug, completions and status at Information, and
            // failures at Warning; unmatched events log nothing.
            case NodeStarted ns: log.Debug("→ {NodeId} started", ns.NodeId); break;
            case NodeCompleted nc: log.Information("✓ {NodeId} ({ElapsedMs}ms)", nc.NodeId, nc.ElapsedMs); break;
            case NodeFailed nf: log.Warning("✗ {NodeId}: {Error}", nf.NodeId, nf.Error); break;
            case NodeStatusReported nsr: log.Information("… {NodeId}: {Status}", nsr.NodeId, nsr.Status); break;
            case GraphCompleted: log.Debug("graph completed"); break;
        }
    }

    private static void RenderError(CliIo io, OutputFormat format, string message)
    {
        if (format == OutputFormat.Json)
        {
            // In JSON mode errors share standard output with the events, as an event named
            // "error"; otherwise plain text goes to the error stream.
            io.Out.WriteLine(CliJson.SerializeLine(new ServeEventDto("error", null, null, null, message)));
            return;
        }
        io.Error.WriteLine(message);
    }

    private static IVariableSource ComposeVariables(FlowDocument doc, ServeOptions opts)
    {
        // The layers are passed in this order: document, vars file, flags.
        var fileVar = new DictionaryVariableSource(doc.Variables);
        // With no vars file, the middle layer is the empty source, so there are still three
        // layers.
        IVariableSource varsFileVar = DictionaryVariableSource.Empty;
        if (opts.VarsFile is not null)
        {
            if (!File.Exists(opts.VarsFile))
            {
                // ExecuteAsync maps this exception to UnknownFile.
                throw new FileNotFoundException("vars file not found", opts.VarsFile);
            }
            varsFileVar = new DictionaryVariableSource(VariableArguments.ParseFile(File.ReadAllText(opts.VarsFile)));
        }

        var cliVar = new DictionaryVariableSource(VariableArguments.ParseFlags(opts.Var));
        return new LayeredVariableSource(fileVar, varsFileVar, cliVar);
    }
}
