// Stands in for ShellPolicy, ShellRequest and ShellPolicyOutcome of Microsoft.Agents.AI.Tools.Shell
// (the agent framework's shell tool), which no registry here serves.
using System.Text.RegularExpressions;

namespace Microsoft.Agents.AI.Tools.Shell;

/// <summary>A command the agent asked the shell tool to run.</summary>
public sealed record ShellRequest(string Command);

/// <summary>A policy's verdict on a command; only denials are expressed.</summary>
public sealed record ShellPolicyOutcome(string Reason)
{
    public static ShellPolicyOutcome Deny(string reason) => new(reason);
}

/// <summary>
/// Decides whether a command may run: a command matching a deny pattern is refused; when an allow
/// list is given, a command must match one of its patterns; then the custom check may refuse it.
/// Patterns are case-insensitive regular expressions.
/// </summary>
public sealed class ShellPolicy
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    private readonly Regex[] _deny;
    private readonly Regex[]? _allow;
    private readonly Func<ShellRequest, ShellPolicyOutcome?>? _custom;

    public ShellPolicy(IEnumerable<string>? denyList, IEnumerable<string>? allowList,
        Func<ShellRequest, ShellPolicyOutcome?>? custom)
    {
        _deny = (denyList ?? []).Select(Compile).ToArray();
        _allow = allowList?.Select(Compile).ToArray();
        _custom = custom;
    }

    /// <summary>Null when the command may run, otherwise the denial.</summary>
    public ShellPolicyOutcome? Evaluate(ShellRequest request)
    {
        try
        {
            if (_deny.FirstOrDefault(p => p.IsMatch(request.Command)) is { } denied)
            {
                return ShellPolicyOutcome.Deny($"matched deny pattern: {denied}");
            }

            if (_allow is not null && !_allow.Any(p => p.IsMatch(request.Command)))
            {
                return ShellPolicyOutcome.Deny("matched no allow pattern");
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return ShellPolicyOutcome.Deny("pattern evaluation timed out");
        }

        return _custom?.Invoke(request);
    }

    private static Regex Compile(string pattern) => new(pattern, RegexOptions.IgnoreCase, MatchTimeout);
}
