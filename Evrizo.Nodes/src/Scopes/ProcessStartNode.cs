/*
 * Defines a node that starts an external program through the process host and opens a scope tied
 * to it, and a factory for that node. ExecuteAsync validates the scope id, command, kill strategy
 * and grace period, then resolves an optional working directory and the executable path. It splits
 * the arguments by line before asking the host to start the program. The handle and pid go into a
 * ScopeOp.Open on the result, and the pid is also emitted on out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Scopes;

/// <summary>
/// Starts a long-lived subprocess and opens a scope whose teardown is guaranteed by
/// the paired <see cref="ProcessKillNode"/>.
/// </summary>
public sealed class ProcessStartNode : INode, INonReplayable
{
    /// <summary>
    /// The resolver turns the command text, given the working directory, into either a path or an
    /// error.
    /// </summary>
    private readonly IProcessHost _host;
    private readonly IExecutableResolver _resolver;

    public ProcessStartNode(IProcessHost host, IExecutableResolver resolver)
    {
        _host = host;
        _resolver = resolver;
        Descriptor = new NodeDescriptor(
            "process.start", "Start Process (scope)",
            "Starts a long-lived process whose teardown is guaranteed by the paired process.kill node.",
            "Scopes", "process-start");
        Inputs = new List<PortDescriptor>
        {
            new PortDescriptor("in", PortKind.Execution, Required: true)
        };
        Outputs = new List<PortDescriptor>
        {
            new PortDescriptor("out", PortKind.Execution, Required: true, 1, false, 1)
        };
        Parameters = new List<ParameterDescriptor>
        {
            new ParameterDescriptor("scopeId", PortKind.Text, Required: true, Label: "Scope id"),
            new ParameterDescriptor("command", PortKind.Text, Required: true,
                Label: "Command", Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("args", PortKind.Text, Required: false, DefaultValue: "",
                Label: "Arguments (one token per line)", Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("workingDirectory", PortKind.Text, Required: false,
                Label: "Working directory", Editor: ParameterEditor.Directory),
            new ParameterDescriptor("killStrategy", PortKind.Text, Required: false, DefaultValue: "graceful",
                Label: "Kill strategy", Editor: ParameterEditor.Dropdown,
                Options: new[] { "graceful", "force", "terminate-only" }),
            new ParameterDescriptor("graceSeconds", PortKind.Text, Required: false, DefaultValue: "5",
                Label: "Grace (s)", Editor: ParameterEditor.Number),
            new ParameterDescriptor("label", PortKind.Text, Required: false, DefaultValue: "",
                Label: "Label")
        };
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        await Task.CompletedTask;

        var scopeId = (input.Param("scopeId") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(scopeId))
            return NodeResult.Failure("scopeId is required");
        var command = (input.Param("command") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(command))
            return NodeResult.Failure("command is required");
        // Only a null parameter falls back to graceful. An empty or blank value trims to an empty
        // string and fails the check below, and so does any case variant such as "Force".
        var killStrategy = (input.Param("killStrategy") ?? "graceful").Trim();
        if (killStrategy != "graceful" && killStrategy != "force" && killStrategy != "terminate-only")
            return NodeResult.Failure($"killStrategy must be 'graceful', 'force', or 'terminate-only', got '{killStrategy}'");
        var graceRaw = input.Param("graceSeconds") ?? "5";
        // The value is parsed as an invariant-culture integer, so "5" gives 5 and 0 is accepted,
        // while "2.5", "-1" or an empty string all fail.
        if (!int.TryParse(graceRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var grace) || grace < 0)
            return NodeResult.Failure($"graceSeconds must be a non-negative integer, got '{graceRaw}'");

        string? wd = null;
        var wdRaw = input.Param("workingDirectory");
        if (!string.IsNullOrWhiteSpace(wdRaw))
        {
            // A relative path is made absolute against the current process directory before the
            // existence check. The resolver and the request both receive that absolute path.
            wd = Path.GetFullPath(wdRaw);
            if (!Directory.Exists(wd))
                return NodeResult.Failure($"working directory not found: {wd}");
        }

        var resolved = _resolver.Resolve(command, wd);
        // If the resolver reports failure without any error text, a message naming the command is
        // used instead.
        if (!resolved.Ok) return NodeResult.Failure(resolved.Error ?? $"could not resolve executable: {command}");
        // From this line on, command holds the resolved path, so the request never carries the raw
        // text.
        command = resolved.ResolvedPath;

        var label = input.Param("label") ?? "";
        // Each non-blank line becomes one argument, in order and untrimmed. For example, "--port",
        // a blank line, then "8080" gives two arguments.
        var args = SplitNonBlankLines(input.Param("args") ?? "");
        var request = new ProcessRequest(command, args, wd);
        IProcessHandle handle;
        try
        {
            // Only ProcessStartException becomes a node failure. Any other exception, such as the
            // InvalidOperationException thrown by UnavailableProcessHost, propagates out of
            // ExecuteAsync.
            handle = _host.StartSuspended(request);
        }
        catch (ProcessStartException ex)
        {
            return NodeResult.Failure($"could not start process: {ex.FileName}");
        }

        var marker = new ScopeMarker(scopeId, handle.Pid, label);
        // The open op carries the live handle together with the validated strategy keyword and
        // grace seconds, so the teardown settings are fixed when the process starts.
        var start = new ScopeOp.Open(marker, handle, KillStrategyKeyword: killStrategy,
            GraceSeconds: grace);
        return NodeResult.Emit("out", handle.Pid) with
        {
            ScopeOp = start
        };
    }

    /// <summary>
    /// CRLF pairs are turned into LF before splitting; a lone CR is not treated as a line break.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text)
        => text.Replace("\r\n", "\n").Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
}

/// <summary>
/// Factory for <see cref="ProcessStartNode"/>.
/// </summary>
public sealed class ProcessStartNodeFactory : INodeFactory
{
    private readonly IProcessHost _host;
    private readonly IExecutableResolver _resolver;

    public ProcessStartNodeFactory(IProcessHost host, IExecutableResolver resolver)
    {
        _host = host;
        _resolver = resolver;
        // A node is built here only to derive Definition. Create always returns a new node that
        // shares the same host and resolver.
        Definition = NodeDefinition.FromNode(new ProcessStartNode(_host, _resolver));
    }

    public INode Create() => new ProcessStartNode(_host, _resolver);
    public NodeDefinition Definition { get; }
}
