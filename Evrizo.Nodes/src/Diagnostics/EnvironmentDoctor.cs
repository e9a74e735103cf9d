using System.Text.RegularExpressions;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Serialization;
using Evrizo.Nodes.Agent;
using Evrizo.Nodes.Script;

namespace Evrizo.Nodes.Diagnostics;

/// <summary>
/// Checks that this machine has what a flow's nodes need before it runs: the programs they start
/// (on PATH or at their given path), the credentials they name, and the <c>{{var.NAME}}</c>
/// variables they reference. Without a flow it reports the programs the built-in nodes can use.
/// A deep run also starts each program once (<c>--version</c>) within the timeout.
/// </summary>
public sealed partial class EnvironmentDoctor
{
    /// <summary>Every program a built-in node may start, checked when no flow is given.</summary>
    private static readonly string[] KnownPrograms =
        ["git", "bash", "python", "node", "pwsh", "docker", "podman", "codex", "claude", "aider", "opencode", "gemini"];

    private readonly INodeDefinitionProvider _definitions;
    private readonly IProcessRunner _runner;
    private readonly ICredentialStore _credentials;

    public EnvironmentDoctor(INodeDefinitionProvider definitions, IProcessRunner runner, ICredentialStore credentials)
    {
        _definitions = definitions;
        _runner = runner;
        _credentials = credentials;
    }

    public async Task<IReadOnlyList<DoctorCheck>> RunAsync(
        FlowDocument? doc, IVariableSource vars, DoctorOptions options, CancellationToken ct)
    {
        var checks = new List<DoctorCheck>();
        // One lookup and at most one probe per program, however many nodes start it.
        var programs = new Dictionary<string, (DoctorStatus Status, string Detail)>(StringComparer.Ordinal);

        if (doc is null)
        {
            // A program no flow asked for is only worth a warning when it is missing.
            foreach (var program in KnownPrograms)
            {
                var (status, detail) = await CheckProgramAsync(program, options, programs, ct);
                checks.Add(new DoctorCheck("program", program, null, status == DoctorStatus.Failed ? DoctorStatus.Warning : status, detail));
            }
            return checks;
        }

        foreach (var node in doc.Graph.Nodes)
        {
            NodeDefinition definition;
            try { definition = _definitions.GetDefinition(node.TypeId); }
            catch (UnknownNodeTypeException) { continue; }

            string? Param(string name) => node.Parameters.TryGetValue(name, out var value)
                ? value
                : definition.Parameters.FirstOrDefault(p => p.Name == name)?.Default;

            foreach (var program in ProgramsOf(node.TypeId, Param))
            {
                var resolved = Substitute(program, vars);
                if (resolved is null)
                {
                    checks.Add(new DoctorCheck("program", program, node.Id, DoctorStatus.Warning,
                        "depends on a value known only at run time; not checked"));
                    continue;
                }
                var (status, detail) = await CheckProgramAsync(resolved, options, programs, ct);
                checks.Add(new DoctorCheck("program", resolved, node.Id, status, detail));
            }

            foreach (var parameter in definition.Parameters)
            {
                var value = Param(parameter.Name);
                if (parameter.Editor == ParameterEditor.Credential && !string.IsNullOrWhiteSpace(value))
                    checks.Add(CheckCredential(node.Id, value.Trim(), vars));
                else if (parameter.Name == "secretEnv" && !string.IsNullOrWhiteSpace(value))
                {
                    // One NAME=credential entry per line; malformed lines are the node's own error.
                    foreach (var line in value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                    {
                        var eq = line.IndexOf('=');
                        if (eq > 0 && line[(eq + 1)..].Trim() is { Length: > 0 } name)
                            checks.Add(CheckCredential(node.Id, name, vars));
                    }
                }
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in node.Parameters.Values)
            {
                foreach (var reference in TemplateResolver.ClassifyReferences(value ?? ""))
                {
                    if (reference.Kind != TemplateRefKind.Var || !seen.Add(reference.VarName!)) continue;
                    checks.Add(vars.TryGet(reference.VarName!, out _)
                        ? new DoctorCheck("variable", reference.VarName!, node.Id, DoctorStatus.Ok, "defined")
                        : new DoctorCheck("variable", reference.VarName!, node.Id, DoctorStatus.Failed,
                            $"not defined; pass --var {reference.VarName}=<value> or add it to the flow's variables"));
                }
            }
        }

        return checks;
    }

    /// <summary>The programs a node of <paramref name="typeId"/> starts, as its parameters name them.</summary>
    private IEnumerable<string> ProgramsOf(string typeId, Func<string, string?> param)
    {
        switch (typeId)
        {
            case "script.run":
                // An unknown language is the node's own error, reported when it runs.
                if (ScriptNode.Interpreters.TryGetValue((param("language") ?? "").Trim().ToLowerInvariant(), out var interpreter))
                    yield return interpreter.Exe;
                break;
            case "shell.run":
                if (!string.IsNullOrWhiteSpace(param("command"))) yield return param("command")!.Trim();
                break;
            case "agent.cli":
                var tool = (param("tool") ?? "codex").Trim();
                if (!string.IsNullOrWhiteSpace(param("executablePath"))) yield return param("executablePath")!.Trim();
                else if (tool == "custom")
                {
                    if (!string.IsNullOrWhiteSpace(param("customCommand"))) yield return param("customCommand")!.Trim();
                }
                else if (AgentCliTemplates.TryGet(tool, out var template)) yield return template.Executable;
                break;
            case "git.op": case "git.remote": case "git.trigger":
                yield return "git";
                break;
            case "container.run": case "container.service.start":
                yield return string.IsNullOrWhiteSpace(param("runtime")) ? "docker" : param("runtime")!.Trim();
                break;
            case "flow.run":
                yield return string.IsNullOrWhiteSpace(param("evrizoPath")) ? SelfOrEvrizo() : param("evrizoPath")!.Trim();
                break;
        }
    }

    /// <summary>As flow.run does: the running evrizo executable, else evrizo from PATH.</summary>
    private static string SelfOrEvrizo()
    {
        var self = Environment.ProcessPath;
        var name = Path.GetFileNameWithoutExtension(self);
        return self is not null && string.Equals(name, "evrizo", StringComparison.OrdinalIgnoreCase) ? self : "evrizo";
    }

    private async Task<(DoctorStatus, string)> CheckProgramAsync(
        string program, DoctorOptions options, Dictionary<string, (DoctorStatus, string)> cache, CancellationToken ct)
    {
        if (cache.TryGetValue(program, out var known)) return known;
        var path = Locate(program);
        (DoctorStatus, string) result = path is null
            ? (DoctorStatus.Failed, program.IndexOfAny(['/', '\\']) >= 0 ? "file not found" : "not found on PATH")
            : options.Deep ? await ProbeAsync(path, options.TimeoutMilliseconds, ct) : (DoctorStatus.Ok, path);
        cache[program] = result;
        return result;
    }

    /// <summary>Starts the program once with <c>--version</c>; it must answer within the timeout.</summary>
    private async Task<(DoctorStatus, string)> ProbeAsync(string path, int timeoutMs, CancellationToken ct)
    {
        ProcessResult result;
        try
        {
            result = await _runner.RunAsync(new ProcessRequest(path, ["--version"], TimeoutMilliseconds: timeoutMs,
                MaxOutputBytes: 64 * 1024), ct);
        }
        catch (ProcessStartException ex)
        {
            return (DoctorStatus.Failed, ex.Message);
        }

        if (result.TimedOut) return (DoctorStatus.Warning, $"{path}: no answer within {timeoutMs}ms");
        var firstLine = FirstLine(result.StdOut) ?? FirstLine(result.StdErr) ?? "";
        return result.ExitCode == 0
            ? (DoctorStatus.Ok, $"{path}: {firstLine}".TrimEnd(' ', ':'))
            : (DoctorStatus.Warning, $"{path}: exited {result.ExitCode} {firstLine}".TrimEnd());
    }

    private DoctorCheck CheckCredential(string nodeId, string name, IVariableSource vars)
    {
        var resolved = Substitute(name, vars);
        if (resolved is null)
            return new DoctorCheck("credential", name, nodeId, DoctorStatus.Warning, "depends on a value known only at run time; not checked");
        try
        {
            _credentials.Resolve(resolved);
            return new DoctorCheck("credential", resolved, nodeId, DoctorStatus.Ok, "resolved");
        }
        catch (CredentialNotFoundException)
        {
            return new DoctorCheck("credential", resolved, nodeId, DoctorStatus.Failed,
                $"not found; set {CredentialStore.EnvVarName(resolved)} or store it in the secret store");
        }
        catch (Exception ex)
        {
            return new DoctorCheck("credential", resolved, nodeId, DoctorStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// The value with its variables filled in; null while it still holds a reference that only a
    /// run can fill (another node's output, or a variable that is not defined).
    /// </summary>
    private static string? Substitute(string value, IVariableSource vars)
    {
        var unresolved = false;
        var text = Braced().Replace(value, m =>
        {
            var reference = TemplateResolver.ClassifyReferences(m.Value).Single();
            if (reference.Kind == TemplateRefKind.Var && vars.TryGet(reference.VarName!, out var v)) return v ?? "";
            unresolved = true;
            return m.Value;
        });
        return unresolved ? null : text;
    }

    /// <summary>A path as given when it names a file; otherwise the first match on PATH.</summary>
    private static string? Locate(string program)
    {
        if (program.IndexOfAny(['/', '\\']) >= 0 || Path.IsPathRooted(program))
            return File.Exists(program) ? Path.GetFullPath(program) : null;

        var extensions = OperatingSystem.IsWindows() && !Path.HasExtension(program)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(directory.Trim('"'), program + extension);
                if (File.Exists(candidate) && (OperatingSystem.IsWindows()
                        || (File.GetUnixFileMode(candidate) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0))
                    return candidate;
            }
        }
        return null;
    }

    private static string? FirstLine(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    [GeneratedRegex(@"\{\{[^{}]*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex Braced();
}
