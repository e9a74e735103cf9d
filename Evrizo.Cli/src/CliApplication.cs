using System.CommandLine;
using System.CommandLine.Parsing;
using Evrizo.Cli.Commands;
using Evrizo.Cli.Logging;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;
using Serilog;

namespace Evrizo.Cli;

/// <summary>
/// The <c>evrizo</c> program: reads the command line and hands each command to its handler.
/// Results go to stdout, errors and diagnostics to stderr, progress to the log on stderr.
/// </summary>
internal static class CliApplication
{
    /// <summary>
    /// Stdin is handed on only when it is redirected, so a command sees null rather than an
    /// interactive console it would block on.
    /// </summary>
    public static Task<int> Main(string[] args) =>
        RunAsync(args, Console.Out, Console.Error, Console.IsInputRedirected ? Console.In : null);

    /// <summary>Runs one command line against the given streams and returns the exit code.</summary>
    internal static async Task<int> RunAsync(
        string[] args, TextWriter output, TextWriter error, TextReader? stdin, CancellationToken ct = default)
    {
        // The log goes to the error stream so stdout carries nothing but results. Disposing the
        // logger when RunAsync returns flushes it.
        using var log = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Sink(new TextWriterSink(error))
            .CreateLogger();
        var io = new CliIo(output, error, stdin, log);

        // The Lazy defers building the composition until an action first reads services.Value. A
        // parse error returns below before any action runs, so nothing is composed for it.
        ParseResult parse = BuildCommands(io, new Lazy<CliComposition>(() => new CliComposition(log))).Parse(args);
        // Every parse error is printed, one per line, and no command action runs.
        if (parse.Errors.Count > 0)
        {
            foreach (ParseError parseError in parse.Errors)
            {
                error.WriteLine(parseError.Message);
            }

            return ExitCodes.Invalid;
        }

        // Ctrl-C cancels the command's token and waits for the command to end, so `serve` drains
        // its in-flight run and exits with its own code.
        return await parse.InvokeAsync(
            new InvocationConfiguration { Output = output, Error = error, ProcessTerminationTimeout = Timeout.InfiniteTimeSpan }, ct);
    }

    /// <summary>
    /// The full path of the project root, or <c>(anything, offending path)</c> when the directory
    /// does not exist. No root given means <paramref name="cwd"/>.
    /// </summary>
    internal static (string Root, string? Error) NormalizeProjectRoot(string? projectRoot, string cwd)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            // Trimming the trailing separator makes "/a/b/" and "/a/b" the same root.
            return (Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd)), null);
        }

        // A relative root resolves against the full cwd, and an absolute one ignores it. For
        // example, projectRoot "../p" with cwd "/a/b" gives "/a/p".
        string full = Path.GetFullPath(projectRoot, Path.GetFullPath(cwd));
        // A missing directory returns the untrimmed full path together with the text exactly as
        // given, which callers print.
        return Directory.Exists(full) ? (Path.TrimEndingDirectorySeparator(full), null) : (full, projectRoot);
    }

    private static RootCommand BuildCommands(CliIo io, Lazy<CliComposition> services)
    {
        var format = new Option<string>("--output-format")
        {
            Description = "human (default) or json",
            DefaultValueFactory = _ => "human",
        };
        // Any other value is rejected at parse time, so Format maps everything but "json" to
        // human.
        format.AcceptOnlyFromAmong("human", "json");
        var project = new Option<string?>("--project")
        {
            Description = "Project root that flow paths resolve against (default: the current directory)",
            Recursive = true,
        };
        // The empty default means GetValue never returns null here, which the `!` at each use
        // relies on.
        var vars = new Option<string[]>("--var") { Description = "Variable NAME=value (repeatable)", DefaultValueFactory = _ => [] };
        var varsFile = new Option<string?>("--vars-file") { Description = "File of NAME=value lines" };
        var maxParallel = Positive(new Option<int?>("--max-parallel") { Description = "Most nodes running at once" });
        var stepCap = Positive(new Option<int?>("--step-cap") { Description = "Most node activations in one run" });

        OutputFormat Format(ParseResult r) => r.GetValue(format) == "json" ? OutputFormat.Json : OutputFormat.Human;

        // Flow paths resolve against --project when it is given; a missing project is exit 3.
        string? FlowPath(ParseResult r, string? path)
        {
            // A null path passes through, which is doctor without a file. Without --project the
            // path stays relative to the process's current directory.
            if (path is null || r.GetValue(project) is not { } root)
            {
                return path;
            }

            (string full, string? missing) = NormalizeProjectRoot(root, Directory.GetCurrentDirectory());
            if (missing is not null)
            {
                io.Error.WriteLine("project directory not found: " + missing);
                // Null here means the project is missing, and callers map it to
                // ExitCodes.UnknownFile. The message has already been written.
                return null;
            }

            return Path.GetFullPath(path, full);
        }

        var root = new RootCommand("Evrizo: build, check and run flows from the command line.");
        root.Options.Add(project);

        var file = new Argument<string>("file") { Description = "The flow file (.knodrflow)" };
        var input = new Option<string[]>("--input")
        {
            Description = "Flow input name=value or name=@file (repeatable); a legacy flow takes one bare value",
            DefaultValueFactory = _ => [],
        };
        var inputFile = new Option<string?>("--input-file") { Description = "Read a legacy flow's input from a file" };
        var timeout = new Option<TimeSpan?>("--timeout")
        {
            Description = "Stop the run after this long (e.g. 250ms, 1.5s, 90s)",
            CustomParser = ParseDuration,
        };
        var local = new Option<bool>("--local") { Description = "Run here even when an ADE host is named" };
        var async = new Option<bool>("--async") { Description = "Through the ADE host: return once the run has started" };
        var notify = new Option<bool>("--notify-coordinator") { Description = "Through the ADE host: tell the coordinator when the run ends" };
        var run = new Command("run", "Run a flow and print its result");
        Add(run, [file], format, input, inputFile, timeout, vars, varsFile, maxParallel, stepCap, local, async, notify);
        run.SetAction(async (r, ct) =>
        {
            if (FlowPath(r, r.GetValue(file)) is not { } path)
            {
                return ExitCodes.UnknownFile;
            }

            string[] inputs = r.GetValue(input)!;
            var options = new RunOptions(path, null, r.GetValue(inputFile), Format(r), r.GetValue(timeout),
                r.GetValue(vars)!, r.GetValue(varsFile), r.GetValue(maxParallel), r.GetValue(stepCap), inputs,
                r.GetValue(local), r.GetValue(async), r.GetValue(notify));
            // A running ADE host takes the run when the environment names one; otherwise it runs here.
            return await AdeFlowProxy.TryExecuteAsync(options, io, null, ct)
                   ?? await services.Value.Run().ExecuteAsync(options, io, ct);
        });

        var validate = new Command("validate", "Check a flow without running it");
        Add(validate, [file], format);
        validate.SetAction(r => FlowPath(r, r.GetValue(file)) is { } path
            ? services.Value.Validate().Execute(path, Format(r), io)
            : ExitCodes.UnknownFile);

        var to = new Option<string>("--to") { Description = "json or yaml", Required = true };
        to.AcceptOnlyFromAmong("json", "yaml");
        var convert = new Command("convert", "Rewrite a flow file in JSON or YAML");
        Add(convert, [file], format, to);
        convert.SetAction(r => FlowPath(r, r.GetValue(file)) is { } path
            ? services.Value.Convert().Execute(path, r.GetValue(to) == "json" ? FlowFormat.Json : FlowFormat.Yaml, Format(r), io)
            : ExitCodes.UnknownFile);

        var category = new Option<string?>("--category") { Description = "Only this category (case-insensitive)" };
        var listNodes = new Command("list-nodes", "List the node types");
        Add(listNodes, [], format, category);
        listNodes.SetAction(r => services.Value.ListNodes().Execute(r.GetValue(category), Format(r), io));

        var typeId = new Argument<string>("typeId") { Description = "A node type id, e.g. shell.run" };
        var describeNode = new Command("describe-node", "Show a node type's ports and parameters");
        Add(describeNode, [typeId], format);
        describeNode.SetAction(r => services.Value.DescribeNode().Execute(r.GetValue(typeId)!, Format(r), io));

        var flowPath = new Argument<string?>("path") { Description = "One flow to describe", Arity = ArgumentArity.ZeroOrOne };
        var schema = new Option<bool>("--schema") { Description = "Print the .knodrflow YAML envelope" };
        var flows = new Command("flows", "List the project's flows, or describe one flow's contract");
        Add(flows, [flowPath], format, schema);
        // Takes the raw --project value, not FlowPath, so a missing project is not reported here.
        flows.SetAction(r => services.Value.Flows().Execute(r.GetValue(flowPath), r.GetValue(project), Format(r), io, r.GetValue(schema)));

        var organize = new Command("organize", "Lay out a flow's nodes again, in place");
        Add(organize, [file], format);
        organize.SetAction(r => FlowPath(r, r.GetValue(file)) is { } path
            ? services.Value.Organize().Execute(path, Format(r), io)
            : ExitCodes.UnknownFile);

        var doctorFile = new Argument<string?>("file") { Description = "The flow to check", Arity = ArgumentArity.ZeroOrOne };
        var deep = new Option<bool>("--deep") { Description = "Also start each program once" };
        var strict = new Option<bool>("--strict") { Description = "Warnings fail too" };
        var timeoutMs = Positive(new Option<int?>("--timeout-ms") { Description = "Time each deep probe may take (default 5000)" });
        var doctor = new Command("doctor", "Check that this machine has what a flow needs");
        Add(doctor, [doctorFile], format, deep, strict, timeoutMs, vars, varsFile);
        doctor.SetAction(async (r, ct) =>
        {
            string? given = r.GetValue(doctorFile);
            string? path = FlowPath(r, given);
            // Doctor with no file is valid. Only a file that was given but could not be resolved
            // against --project is exit UnknownFile.
            if (given is not null && path is null)
            {
                return ExitCodes.UnknownFile;
            }

            return await services.Value.DoctorCommand().ExecuteAsync(path, Format(r), r.GetValue(deep), r.GetValue(strict),
                r.GetValue(timeoutMs) ?? 5000, r.GetValue(vars)!, r.GetValue(varsFile), io, ct);
        });

        var serve = new Command("serve", "Start a flow with its triggers and keep it running until Ctrl-C");
        Add(serve, [file], format, vars, varsFile, maxParallel, stepCap);
        serve.SetAction(async (r, ct) => FlowPath(r, r.GetValue(file)) is { } path
            ? await services.Value.Serve().ExecuteAsync(
                new ServeOptions(path, Format(r), r.GetValue(vars)!, r.GetValue(varsFile), r.GetValue(maxParallel), r.GetValue(stepCap)), io, ct)
            : ExitCodes.UnknownFile);

        root.Subcommands.Add(run);
        root.Subcommands.Add(validate);
        root.Subcommands.Add(convert);
        root.Subcommands.Add(listNodes);
        root.Subcommands.Add(describeNode);
        root.Subcommands.Add(flows);
        root.Subcommands.Add(organize);
        root.Subcommands.Add(doctor);
        root.Subcommands.Add(serve);
        // The session commands share this --output-format option instance and the Format mapping.
        root.Subcommands.Add(SessionCommand(io, format, Format));
        root.Subcommands.Add(McpCommandHandler.Command(io, project, () => services.Value.Registry));
        return root;
    }

    /// <summary><c>evrizo session start|send|status|list|cancel|archive</c>, for the ADE Coordinator.</summary>
    private static Command SessionCommand(CliIo io, Option<string> format, Func<ParseResult, OutputFormat> formatOf)
    {
        var session = new Command("session", "Drive the ADE Coordinator's sessions through the running ADE host");
        var id = new Argument<string>("id") { Description = "The session id" };
        var title = new Option<string>("--title") { Description = "The session's title", Required = true };
        var prompt = new Option<string>("--prompt") { Description = "The message to send", Required = true };
        var wait = new Option<bool>("--wait") { Description = "Wait for the session's reply" };

        // Adds one session subcommand. Its options decide which values are read: Title is null
        // unless --title belongs to it, and SessionId is read only when it takes the id argument.
        void Action(string name, Argument<string>[] arguments, params Option[] options)
        {
            var command = new Command(name);
            Add(command, arguments, format, options);
            // A new handler is made for each invocation, so nothing carries over between commands.
            command.SetAction((r, ct) => new CoordinatorSessionCommandHandler().ExecuteAsync(
                new SessionActionOptions(name, formatOf(r))
                {
                    SessionId = arguments.Length > 0 ? r.GetValue(id) : null,
                    Title = options.Contains(title) ? r.GetValue(title) : null,
                    Prompt = options.Contains(prompt) ? r.GetValue(prompt) : null,
                    Wait = options.Contains(wait) && r.GetValue(wait),
                },
                io,
                ct));
            session.Subcommands.Add(command);
        }

        Action("start", [], title, prompt, wait);
        Action("send", [id], prompt);
        Action("status", [id]);
        Action("list", []);
        Action("cancel", [id]);
        Action("archive", [id]);
        return session;
    }

    /// <summary>
    /// Arguments go first in the given order, then --output-format, which every command gets, then
    /// the other options.
    /// </summary>
    private static void Add(Command command, Argument[] arguments, Option format, params Option[] options)
    {
        foreach (Argument argument in arguments)
        {
            command.Arguments.Add(argument);
        }

        command.Options.Add(format);
        foreach (Option option in options)
        {
            command.Options.Add(option);
        }
    }

    private static Option<int?> Positive(Option<int?> option)
    {
        option.Validators.Add(result =>
        {
            // The pattern `<= 0` never matches null, so an omitted option passes and only zero or
            // negative values fail.
            if (result.GetValueOrDefault<int?>() is <= 0)
            {
                result.AddError($"{option.Name} must be a positive number.");
            }
        });
        return option;
    }

    internal static TimeSpan? ParseDuration(ArgumentResult result)
    {
        string text = result.Tokens.Count > 0 ? result.Tokens[0].Value : "";
        // Zero and negative durations are rejected as well, so "0s" is an error rather than no
        // limit.
        if (DurationParser.TryParse(text, out TimeSpan duration) && duration > TimeSpan.Zero)
        {
            return duration;
        }

        result.AddError($"invalid duration '{text}': expected e.g. 250ms, 1.5s or 90s.");
        return null;
    }
}
