/*
 * Serves a CLI command with three modes: print a fixed YAML template, list the flow files found
 * under a project root, or describe one flow's contract. Listing walks the directory tree for
 * `*.knodrflow` files, skipping excluded folder names and reparse points, and sorts them by
 * relative path. It loads each file and summarizes it; a file that fails to load becomes an entry
 * carrying its error, so one bad file does not stop the listing. Describing resolves the path
 * against the project root, loads it, and collects inputs and outputs from entry and result nodes.
 * It also orders the nodes topologically and builds a sample run command. The injected loader and
 * node registry are shared by both modes, and each mode writes either JSON or human-readable text.
 */
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;

namespace Evrizo.Cli.Commands;

/// <summary>
/// The <c>evrizo flows</c> command — project flow discovery and single-flow contracts.
/// Lets an agent CWD at a project repo discover runnable flows and their inputs without reading YAML.
/// </summary>
internal sealed class FlowsCommandHandler
{
    /// <summary>Canonical <c>.knodrflow</c> envelope; keep in sync with repo-root <c>flow-format-reference.md</c>.</summary>
    private const string YamlSchemaReference = """
# Canonical .knodrflow YAML envelope (schemaVersion: "0.1")
# Use `evrizo list-nodes` and `evrizo describe-node <typeId>` for node types, ports, and parameters.
# Optional flow.input ports (`name?:Text`) emit skipped when omitted; wire required + optional inputs through `text.format` (`optionalInputs: "true"`, `placeholder: ""`) into `script.run` stdin rather than referencing `{{entry.opt}}` directly.
# Validate with `evrizo validate <path>` and execute with `evrizo run <path> --input <name>=<value>`.

schemaVersion: "0.1"
id: "example-flow"
name: "example-flow"
description: |
  One-line summary of what this flow does.
  Assumptions: fixed defaults or source spec (e.g. Source: CHECKLIST.md).
nodes:
  - id: "entry"
    typeId: "flow.input"
    parameters:
      artifacts: |
        target:Text
        note?:Text
    ui:
      x: 40
      y: 40
  - id: "work"
    typeId: "script.run"
    parameters:
      language: "pwsh"
      code: |
        $target = [Console]::In.ReadToEnd().Trim()
        @{ target = $target; ok = $true } | ConvertTo-Json -Compress
    ui:
      x: 320
      y: 40
  - id: "split"
    typeId: "flow.split"
    parameters:
      mappings: |
        target:Text = $.target
        ok:Json = $.ok
    ui:
      x: 600
      y: 40
  - id: "out"
    typeId: "flow.result"
    parameters:
      policy: "all"
      fields: |
        target:Text
        ok:Json
    ui:
      x: 880
      y: 40
connections:
  - id: "c1"
    fromNode: "entry"
    fromPort: "target"
    toNode: "work"
    toPort: "stdin"
  - id: "c2"
    fromNode: "work"
    fromPort: "json"
    toNode: "split"
    toPort: "in"
  - id: "c3"
    fromNode: "split"
    fromPort: "target"
    toNode: "out"
    toPort: "target"
  - id: "c4"
    fromNode: "split"
    fromPort: "ok"
    toNode: "out"
    toPort: "ok"
""";

    // Build and VCS output, caches, and agent scratch folders skipped during discovery.
    private static readonly System.Collections.Generic.HashSet<string> ExcludedDirs = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".evrizo", ".build", ".worktrees", "bin", "obj", "node_modules"
    };

    /// <summary>
    /// Used by both listing and describing; the catch blocks show that `Load` signals a malformed
    /// flow with `FlowFormatException`.
    /// </summary>
    private readonly Evrizo.Cli.IO.FlowLoader _loader;
    /// <summary>
    /// `ReadContractPorts` creates an instance for every node only to test which marker interface
    /// it implements.
    /// </summary>
    private readonly INodeRegistry _registry;

    public FlowsCommandHandler(Evrizo.Cli.IO.FlowLoader loader, INodeRegistry registry)
    {
        _loader = loader;
        _registry = registry;
    }

    /// <summary>
    /// <paramref name="filePath"/> null lists every flow under <paramref name="projectRoot"/>; a
    /// path describes that one flow's inputs, outputs, and steps.
    /// </summary>
    public int Execute(string? filePath, string? projectRoot, OutputFormat format, CliIo io, bool showSchema = false)
    {
        // The schema flag wins over everything else, so neither `filePath` nor `projectRoot` is
        // looked at when it is set.
        if (showSchema)
        {
            io.Out.WriteLine(YamlSchemaReference);
            return ExitCodes.Success;
        }

        // A whitespace-only path counts as absent and falls through to listing.
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            return ExecuteDescribe(filePath, projectRoot, format, io);
        }

        return ExecuteList(projectRoot, format, io);
    }

    private int ExecuteList(string? projectRoot, OutputFormat format, CliIo io)
    {
        (var root, var error) = CliApplication.NormalizeProjectRoot(projectRoot, System.IO.Directory.GetCurrentDirectory());
        // A root that cannot be used ends the command with `UnknownFile`, and nothing is written
        // to standard output.
        if (error is not null)
        {
            io.Error.WriteLine("project directory not found: " + error);
            return ExitCodes.UnknownFile;
        }

        // Order comes from `ScanFlows`. `Summarize` absorbs format and IO errors, so broken files
        // still appear, with `Error` set.
        var flows = ScanFlows(root).Select(path => Summarize(root, path)).ToList();
        // JSON mode skips the "No project flows found." message, so an empty list is serialized
        // instead of replaced by text.
        if (format == OutputFormat.Json)
        {
            io.Out.Write(CliJson.Serialize(flows));
            return ExitCodes.Success;
        }

        if (flows.Count == 0)
        {
            io.Out.WriteLine("No project flows found.");
            return ExitCodes.Success;
        }

        foreach (var flow in flows)
        {
            // Folds a multi-line description onto one line, e.g. "Line one\nLine two" becomes " —
            // Line one Line two".
            var description = string.IsNullOrWhiteSpace(flow.Description) ? "" : " — " + SingleLine(flow.Description!);
            // Optional inputs get a trailing "?" as in the YAML `name?:Text` syntax; required
            // `target` and optional `note` give " (inputs: target, note?)".
            var inputs = flow.Inputs.Count == 0
                ? ""
                : " (inputs: " + string.Join(", ", flow.Inputs.Select(i => i.Required ? i.Name : i.Name + "?")) + ")";
            // `Error` is only filled by the catch branch in `Summarize`, so valid flows print no
            // marker.
            var invalid = string.IsNullOrWhiteSpace(flow.Error) ? "" : " [invalid: " + SingleLine(flow.Error!) + "]";
            // Produces lines such as "flows/a.knodrflow — Summary (inputs: target, note?)
            // [invalid: ...]", with empty parts omitted.
            io.Out.WriteLine($"{flow.Path}{description}{inputs}{invalid}");
        }

        return ExitCodes.Success;
    }

    private int ExecuteDescribe(string filePath, string? projectRoot, OutputFormat format, CliIo io)
    {
        (var root, var error) = CliApplication.NormalizeProjectRoot(projectRoot, System.IO.Directory.GetCurrentDirectory());
        if (error is not null)
        {
            io.Error.WriteLine("project directory not found: " + error);
            return ExitCodes.UnknownFile;
        }

        // Same resolution rule as run/validate: relative to the project root, not the process CWD.
        var resolved = System.IO.Path.GetFullPath(filePath, root);
        // A directory path fails here too, since `File.Exists` is false for directories.
        if (!System.IO.File.Exists(resolved))
        {
            io.Error.WriteLine("file not found: " + filePath);
            return ExitCodes.UnknownFile;
        }

        Evrizo.Core.Serialization.FlowDocument document;
        // A format error maps to the `Invalid` exit code, which keeps it distinct from the
        // `UnknownFile` code used for a missing file.
        try
        {
            document = _loader.Load(resolved);
        }
        catch (Evrizo.Core.Serialization.FlowFormatException ex)
        {
            io.Error.WriteLine(ex.Message);
            return ExitCodes.Invalid;
        }

        var displayPath = DisplayPath(root, resolved, filePath);
        var contract = BuildContract(displayPath, document);
        if (format == OutputFormat.Json)
        {
            io.Out.Write(CliJson.Serialize(contract));
            return ExitCodes.Success;
        }

        WriteHumanContract(contract, io.Out);
        return ExitCodes.Success;
    }

    private FlowSummaryDto Summarize(string root, string fullPath)
    {
        // Forward slashes keep listed paths identical on Windows and Unix.
        var relative = System.IO.Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        try
        {
            var document = _loader.Load(fullPath);
            // The summary needs only inputs, so the outputs half of the tuple is discarded.
            var (inputs, _) = ReadContractPorts(document);
            // When the metadata name is blank, the file name is used instead, e.g.
            // "build.knodrflow" gives "build".
            var name = string.IsNullOrWhiteSpace(document.Metadata.Name)
                ? System.IO.Path.GetFileNameWithoutExtension(fullPath)
                : document.Metadata.Name;
            return new FlowSummaryDto(relative, name, document.Metadata.Description, inputs, null);
        }
        catch (Exception ex) when (ex is Evrizo.Core.Serialization.FlowFormatException or System.IO.IOException)
        {
            // A failed entry keeps its path and file-name fallback, gets no description and no
            // inputs, and carries the exception message for the "[invalid: ...]" marker.
            return new FlowSummaryDto(relative, System.IO.Path.GetFileNameWithoutExtension(fullPath), null,
                Array.Empty<FlowVarDto>(), ex.Message);
        }
    }

    private FlowContractDto BuildContract(string displayPath, Evrizo.Core.Serialization.FlowDocument doc)
    {
        var (inputs, outputs) = ReadContractPorts(doc);
        var steps = DescribeSteps(doc.Graph);
        // Ordinal sorting keeps the variable list stable whatever order the document's dictionary
        // yields.
        var variables = doc.Variables.Keys.Order(System.StringComparer.Ordinal).ToArray();
        // Input order follows node order, then port order. Required `target` and optional `note`
        // give "--input target=<target> [--input note=<note>]".
        var inputSpec = string.Join(' ', inputs.Select(i => i.Required ? $"--input {i.Name}=<{i.Name}>" : $"[--input {i.Name}=<{i.Name}>]"));
        // With no inputs, the command is just "evrizo run <path>", with no trailing space.
        var run = string.IsNullOrEmpty(inputSpec) ? $"evrizo run {displayPath}" : $"evrizo run {displayPath} {inputSpec}";
        var name = string.IsNullOrWhiteSpace(doc.Metadata.Name)
            ? System.IO.Path.GetFileNameWithoutExtension(displayPath)
            : doc.Metadata.Name;
        // Empty steps and variables are stored as null; `WriteHumanContract` skips both null and
        // empty lists.
        return new FlowContractDto(displayPath, name, doc.Metadata.Description, inputs, outputs)
        {
            Steps = steps.Count > 0 ? steps : null,
            Variables = variables.Length > 0 ? variables : null,
            Run = run
        };
    }

    /// <summary>Node ids in topological order; a <c>typeId/language</c> suffix for script nodes.</summary>
    private static List<string> DescribeSteps(Evrizo.Core.Graph.GraphModel graph)
    {
        // Each node's position in this list is its tie-break priority and the order used for
        // leftover cycle nodes.
        var nodes = graph.Nodes.ToList();
        if (nodes.Count == 0)
        {
            return new List<string>();
        }

        // Duplicate node ids would make `ToDictionary` throw here.
        var index = nodes.Select((node, i) => (node.Id, i)).ToDictionary(x => x.Id, x => x.i, System.StringComparer.Ordinal);
        var byId = nodes.ToDictionary(n => n.Id, System.StringComparer.Ordinal);
        var indegree = nodes.ToDictionary(n => n.Id, _ => 0, System.StringComparer.Ordinal);
        var adjacency = nodes.ToDictionary(n => n.Id, _ => new List<string>(), System.StringComparer.Ordinal);
        // Connections into ports that accept a back edge are not prerequisites; counting them
        // would leave loop join nodes unordered.
        foreach (var edge in graph.Connections)
        {
            // A connection naming a node that is not in the graph is ignored, so later dictionary
            // lookups cannot miss.
            if (!byId.TryGetValue(edge.ToNode, out var to) || !byId.ContainsKey(edge.FromNode))
            {
                continue;
            }

            // The port is matched by exact name; when no port matches, `target` is null and the
            // edge counts as a normal prerequisite.
            var target = to.Inputs.FirstOrDefault(p => p.Name == edge.ToPort);
            if (target?.AcceptsBackEdge == true)
            {
                continue;
            }

            // Repeated edges between the same two nodes are added and counted each time, so the
            // decrements below still balance the in-degree.
            adjacency[edge.FromNode].Add(edge.ToNode);
            indegree[edge.ToNode]++;
        }

        // This is Kahn's algorithm keyed by declaration position, so the earliest declared ready
        // node comes first. For entry(0)→work(1)→split(2)→out(3) the result is entry, work, split,
        // out.
        var ready = new PriorityQueue<string, int>();
        foreach (var (id, degree) in indegree)
        {
            if (degree == 0)
            {
                ready.Enqueue(id, index[id]);
            }
        }

        var order = new List<Evrizo.Core.Graph.NodeModel>(nodes.Count);
        var visited = new HashSet<string>(System.StringComparer.Ordinal);
        while (ready.Count > 0)
        {
            var id = ready.Dequeue();
            // `visited` also records placed nodes, so the cycle pass below can tell which nodes
            // are still missing.
            if (!visited.Add(id))
            {
                continue;
            }

            order.Add(byId[id]);
            foreach (var next in adjacency[id])
            {
                if (--indegree[next] == 0)
                {
                    ready.Enqueue(next, index[next]);
                }
            }
        }

        // Nodes caught in a cycle never reach the queue above, so append whatever is left in flow order.
        foreach (var node in nodes)
        {
            // Example: nodes a and b feed each other through ports that do not accept back edges.
            // Neither reaches in-degree zero, so both are appended here in declaration order.
            if (visited.Add(node.Id))
            {
                order.Add(node);
            }
        }

        return order.Select(FormatStep).ToList();
    }

    private static string FormatStep(Evrizo.Core.Graph.NodeModel node)
    {
        // A script node shows as "work (script.run/pwsh)"; a missing or blank language falls back
        // to "work (script.run)".
        return node.Parameters.TryGetValue("language", out var language) && !string.IsNullOrWhiteSpace(language)
            ? $"{node.Id} ({node.TypeId}/{language})"
            : $"{node.Id} ({node.TypeId})";
    }

    private (List<FlowVarDto> Inputs, List<FlowVarDto> Outputs) ReadContractPorts(Evrizo.Core.Serialization.FlowDocument doc)
    {
        var inputs = new List<FlowVarDto>();
        var outputs = new List<FlowVarDto>();
        foreach (var node in doc.Graph.Nodes)
        {
            var instance = _registry.Create(node.TypeId);

            // The two checks are independent, so a node implementing both interfaces contributes
            // to inputs and outputs.
            if (instance is IFlowEntry)
            {
                // An entry node's output ports are the flow's inputs; the kind is lowercased, e.g.
                // `Text` becomes "text".
                inputs.AddRange(node.Outputs.Select(p => new FlowVarDto(p.Name, p.Kind.ToString().ToLowerInvariant(), p.Required)));
            }

            if (instance is IFlowResult)
            {
                // A result node's input ports are the flow's outputs.
                outputs.AddRange(node.Inputs.Select(p => new FlowVarDto(p.Name, p.Kind.ToString().ToLowerInvariant(), p.Required)));
            }
        }

        return (inputs, outputs);
    }

    private static void WriteHumanContract(FlowContractDto contract, System.IO.TextWriter output)
    {
        var lines = DescriptionLines(contract.Description);
        // A single description line goes on the header after the path. No lines leaves the path
        // alone, and several lines are listed under "Description:".
        if (lines.Length == 1)
        {
            output.WriteLine(contract.Path + " — " + lines[0]);
        }
        else
        {
            output.WriteLine(contract.Path);
            if (lines.Length > 1)
            {
                output.WriteLine("Description:");
                foreach (var line in lines)
                {
                    output.WriteLine("  " + line);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(contract.Name))
        {
            output.WriteLine("Name: " + contract.Name);
        }

        // The Inputs and Outputs headings are printed even when empty, with "(none)" beneath.
        // Outputs show their kind only, without required or optional.
        output.WriteLine("Inputs:");
        if (contract.Inputs.Count == 0)
        {
            output.WriteLine("  (none)");
        }

        foreach (var input in contract.Inputs)
        {
            output.WriteLine($"  - {input.Name} ({input.Kind}, {(input.Required ? "required" : "optional")})");
        }

        output.WriteLine("Outputs:");
        if (contract.Outputs.Count == 0)
        {
            output.WriteLine("  (none)");
        }

        foreach (var result in contract.Outputs)
        {
            output.WriteLine($"  - {result.Name} ({result.Kind})");
        }

        if (contract.Steps is { Count: > 0 } steps)
        {
            output.WriteLine("Steps: " + string.Join(" -> ", steps));
        }

        if (contract.Variables is { Count: > 0 } variables)
        {
            output.WriteLine("Variables: " + string.Join(", ", variables));
        }

        if (!string.IsNullOrWhiteSpace(contract.Run))
        {
            output.WriteLine("Run: " + contract.Run);
        }
    }

    private static string[] DescriptionLines(string? text)
    {
        // Splitting on both characters turns "\r\n" into an empty piece, which
        // `RemoveEmptyEntries` drops; trimming and filtering also drops whitespace-only lines.
        return string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    /// <summary>The flow's path relative to the project root when it resolves under it; otherwise the path as given.</summary>
    private static string DisplayPath(string root, string resolved, string original)
    {
        // Root "/p" with resolved "/p/flows/a.knodrflow" gives "flows/a.knodrflow".
        var relative = System.IO.Path.GetRelativePath(root, resolved);
        // A target outside the root yields ".." segments, and on another drive `GetRelativePath`
        // returns a rooted path; both cases fall back to the original string.
        if (!System.IO.Path.IsPathRooted(relative) && !relative.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).Contains(".."))
        {
            return relative.Replace('\\', '/');
        }

        return original.Replace('\\', '/');
    }

    /// <summary>Ordinal-sorted so discovery output is stable across platforms.</summary>
    private static List<string> ScanFlows(string root)
    {
        var found = new List<string>();
        ScanDirectory(root, root, found);
        // Ordinal comparison on normalized relative paths puts uppercase before lowercase, e.g.
        // "B.knodrflow" before "a.knodrflow".
        found.Sort((a, b) => string.CompareOrdinal(
            System.IO.Path.GetRelativePath(root, a).Replace('\\', '/'),
            System.IO.Path.GetRelativePath(root, b).Replace('\\', '/')));
        return found;
    }

    private static void ScanDirectory(string root, string directory, List<string> found)
    {
        try
        {
            // Recursion is done by hand so excluded folder names can be pruned. Skipping reparse
            // points keeps symlinked or junctioned directories from being entered and looped
            // through.
            var options = new System.IO.EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = System.IO.FileAttributes.ReparsePoint
            };
            // Only this directory's files are read; subdirectories come from the loop below.
            foreach (var file in System.IO.Directory.EnumerateFiles(directory, "*.knodrflow", options))
            {
                found.Add(file);
            }

            foreach (var child in System.IO.Directory.EnumerateDirectories(directory, "*", options))
            {
                // Names compare case-insensitively and at any depth, so "Bin" or "OBJ" is pruned
                // as well; the root itself is never checked against this set.
                if (!ExcludedDirs.Contains(System.IO.Path.GetFileName(child)))
                {
                    ScanDirectory(root, child, found);
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Unreadable subtree: skip it rather than failing the whole listing.
        }
    }

    private static string SingleLine(string text)
    {
        return string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
    }
}
