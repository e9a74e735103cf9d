// Stands in for ShellExecutor and ShellResult of Microsoft.Agents.AI.Tools.Shell (the agent
// framework's shell tool), which no registry here serves.
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.AI;

namespace Microsoft.Agents.AI.Tools.Shell;

/// <summary>The outcome of one shell command as the agent sees it.</summary>
public sealed record ShellResult(int ExitCode, string StdOut, string StdErr, bool TimedOut, string? Denied = null)
{
    public override string ToString()
    {
        if (Denied is not null)
        {
            return "command refused by policy: " + Denied;
        }

        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"exit code: {ExitCode}");
        if (TimedOut)
        {
            text.Append(" (timed out; the command was killed)");
        }

        text.Append("\nstdout:\n").Append(StdOut).Append("\nstderr:\n").Append(StdErr);
        return text.ToString();
    }
}

/// <summary>Runs shell commands for an agent and offers itself as a tool.</summary>
public abstract class ShellExecutor : IAsyncDisposable
{
    /// <summary>Prepares the shell before the first command; a missing shell fails here.</summary>
    public virtual Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public abstract Task<ShellResult> ExecuteAsync(ShellRequest request, CancellationToken cancellationToken);

    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>A tool taking one <c>command</c> argument and returning the exit code and both streams.</summary>
    public AIFunction AsAIFunction(string name, string description) =>
        AIFunctionFactory.Create(
            async ([Description("The command line to run.")] string command, CancellationToken cancellationToken) =>
                (await ExecuteAsync(new ShellRequest(command), cancellationToken).ConfigureAwait(false)).ToString(),
            name,
            description);
}
