using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// Resolves what an <c>agentCli</c> run actually launches, per platform.
///
/// Off Windows the command is launched directly with its argv. On Windows the command
/// is wrapped in a <c>cmd.exe</c> launch, so that <c>.cmd</c> shims such as npm-installed
/// vendor CLIs resolve. Each argument on that line is quoted CRT-style and then every
/// <c>cmd.exe</c> metacharacter is <c>^</c>-escaped once. An argv that <c>cmd.exe</c>
/// cannot carry safely is reported by <see cref="CmdUnsafeReason"/>.
/// </summary>
public static class AgentLaunch
{
    /// <summary>
    /// The launch a run uses. A non-empty <paramref name="executablePath"/> is launched
    /// verbatim with the argv. Otherwise the command is launched directly off Windows,
    /// and through <c>cmd.exe</c> on Windows.
    /// </summary>
    public static LaunchPlan Resolve(
        string executable, string? executablePath, IReadOnlyList<string> argv, bool isWindows)
    {
        // An explicit path bypasses cmd.exe on every platform, which is why CmdUnsafeReason
        // returns null for it.
        if (!string.IsNullOrWhiteSpace(executablePath))
            return new LaunchPlan(executablePath!, argv, null);

        if (!isWindows)
            return new LaunchPlan(executable, argv, null);

        var sb = new StringBuilder(CmdName(executable));
        // Every argument is quoted, even one with nothing to protect, and then escaped. For
        // example, a&b becomes "a&b" and then ^"a^&b^".
        foreach (var a in argv) { sb.Append(' '); sb.Append(CmdEscape(CrtQuote(a, forceQuote: true))); }
        // /D skips AutoRun commands, /S makes cmd strip only the outermost pair of quotes so each
        // argument's quoting survives, and /V:OFF stops !VAR! expansion. The line travels as
        // RawArgumentLine, so Argv stays empty.
        return new LaunchPlan("cmd.exe", Array.Empty<string>(),
            $"/D /S /V:OFF /c \"{sb}\"");
    }

    /// <summary>
    /// Why this would-be Windows <c>cmd.exe</c> launch cannot be escaped safely, or
    /// <c>null</c> when it is safe. <c>cmd.exe</c> treats a newline as a command separator
    /// and expands a <c>%VAR%</c> reference, neither of which the escape can express, and a
    /// quote in the command name would break its quoting. Only ever non-null on Windows
    /// with no explicit executable path, since only that launch goes through <c>cmd.exe</c>.
    /// </summary>
    public static string? CmdUnsafeReason(
        string executable, IReadOnlyList<string> argv, bool isWindows, string? executablePath)
    {
        if (!isWindows || !string.IsNullOrWhiteSpace(executablePath))
            return null;

        // CmdName wraps the name in quotes without escaping it.
        if (executable.Contains('"'))
            return "a quote character in the command name";
        // The name is prepended so it is checked for newlines and %VAR% like every argument.
        foreach (var raw in argv.Prepend(executable))
        {
            if (raw.IndexOfAny(new[] { '\r', '\n' }) >= 0) return "a newline";
            // Only an identifier-like name between two percent signs is refused, so a lone percent
            // such as 50% passes.
            if (PercentVar.IsMatch(raw)) return "a %VAR% reference";
        }
        return null;
    }

    private static string CmdName(string exe) =>
        exe.IndexOfAny(new[] { ' ', '\t', '&', '|', '<', '>', '(', ')', '^', '!' }) < 0
            ? exe : "\"" + exe + "\"";

    /// <summary>
    /// Quote a single argument so the CRT tokenizer round-trips it verbatim:
    /// backslashes are doubled only when they precede a <c>"</c> or the end of the
    /// string, and embedded quotes are escaped. Without <paramref name="forceQuote"/> an
    /// argument that is non-empty and has no whitespace or quote is returned as is.
    /// </summary>
    internal static string CrtQuote(string arg, bool forceQuote = false)
    {
        // An empty argument is always quoted as "" so it is not lost as a token.
        if (!forceQuote && arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            return arg;
        var sb = new StringBuilder();
        sb.Append('"');
        for (int i = 0; i < arg.Length; i++)
        {
            int backslashes = 0;
            while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }
            if (i == arg.Length)
            {
                // Trailing backslashes are doubled so the closing quote stays a delimiter: a\
                // becomes "a\\".
                sb.Append('\\', backslashes * 2); // double before the closing quote
                break;
            }
            if (arg[i] == '"')
            {
                // n backslashes before a quote become 2n+1: a\"b becomes "a\\\"b".
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                sb.Append('\\', backslashes);
                sb.Append(arg[i]);
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Escape a CRT-quoted token for the one outer layer of <c>cmd.exe</c> parsing:
    /// each <c>cmd.exe</c> metacharacter (<c>&amp; | &lt; &gt; ( ) ^ % " !</c>) gets a
    /// leading <c>^</c>, so it is neither interpreted as a command separator nor expanded.
    /// </summary>
    internal static string CmdEscape(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c is '&' or '|' or '<' or '>' or '(' or ')' or '^' or '%' or '"' or '!')
                sb.Append('^');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static readonly Regex PercentVar = new(@"%[A-Za-z_][A-Za-z0-9_]*%", RegexOptions.Compiled);
}

public sealed record LaunchPlan(string FileName, IReadOnlyList<string> Argv, string? RawArgumentLine);
