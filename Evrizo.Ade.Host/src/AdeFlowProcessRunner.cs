using Evrizo.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Ade.Host;

/// <summary>
/// <see cref="IProcessRunner"/> for automation runs. A request without a working directory
/// runs in <see cref="AdeFlowScope.CurrentProject"/>, extra tool directories are put in front
/// of PATH, and the agent CLI receives provider defaults for variables nobody else defines.
/// </summary>
internal sealed class AdeFlowProcessRunner : IProcessRunner, IProjectPathResolver
{
    private readonly IProcessRunner _inner;
    private readonly string[] _extraPaths;

    /// <summary>
    /// Defaults for the agent CLI's own environment, consulted only for variables that neither
    /// the request's overlay nor the process environment already define, and only when the
    /// command is the agent CLI itself (<c>evrizo-code</c>).
    /// </summary>
    private readonly Func<Dictionary<string, string>>? _agentDefaults;

    public AdeFlowProcessRunner(
        IProcessRunner inner, string[] extraPaths,
        Func<Dictionary<string, string>>? agentDefaults = null)
    {
        _inner = inner;
        _extraPaths = extraPaths;
        _agentDefaults = agentDefaults;
    }

    public string ResolvePath(string path) => AdeFlowScope.ResolvePath(path);

    public Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
    {
        var overlay = request.EnvironmentOverlay ?? new Dictionary<string, string>();
        // Copying into a new dictionary leaves the caller's overlay untouched and makes key
        // lookups case-insensitive on Windows, where "Path" and "PATH" name one variable.
        var normalized = new Dictionary<string, string>(overlay,
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        // Put the extra tool directories in front of PATH without shadowing entries already there.
        if (_extraPaths.Length > 0) PrependPaths(normalized, _extraPaths);

        // Defaults are applied after PATH so they can never replace it, and only for variables
        // that neither the overlay nor the host environment set to a non-blank value.
        if (IsEvrizoCode(request.FileName) && _agentDefaults is not null)
        {
            foreach (var (key, value) in _agentDefaults())
                if (!normalized.ContainsKey(key) && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(key)))
                    normalized[key] = value;
        }

        // A blank working directory counts as missing, so "" or whitespace also falls back to the
        // current project.
        var workingDirectory = string.IsNullOrWhiteSpace(request.WorkingDirectory)
            ? AdeFlowScope.CurrentProject
            : AdeFlowScope.ResolvePath(request.WorkingDirectory);
        return _inner.RunAsync(
            request with { WorkingDirectory = workingDirectory, EnvironmentOverlay = normalized }, ct);
    }

    /// <summary>
    /// Matches the agent CLI by file name, ignoring directory, extension and case.
    /// </summary>
    private static bool IsEvrizoCode(string fileName) =>
        string.Equals(Path.GetFileNameWithoutExtension(fileName), "evrizo-code", StringComparison.OrdinalIgnoreCase);

    // Prepend directories to the overlay's PATH, building on the process PATH when the overlay
    // has none, so nothing existing is lost.
    private static void PrependPaths(Dictionary<string, string> overlay, string[] directories)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // When the overlay has no PATH, the process PATH is the base; otherwise the overlay's PATH
        // replaces it entirely and the process PATH is not merged in.
        var existing = overlay.TryGetValue("PATH", out var value)
            ? value
            : Environment.GetEnvironmentVariable("PATH") ?? "";

        var segments = existing.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        var added = new List<string>();
        foreach (var directory in directories)
        {
            // Missing directories are skipped so PATH never gains entries that cannot hold tools.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) continue;
            var normalized = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trailing separators are ignored for the comparison, so "C:\tools\" already counts as
            // present when PATH holds "C:\tools".
            if (segments.Any(s => string.Equals(
                    s.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    normalized, comparison))) continue;
            added.Add(directory);
        }
        // Leaving PATH unset here keeps an overlay without PATH inheriting the live process PATH
        // unchanged.
        if (added.Count == 0) return;

        // New directories keep their given order ahead of all existing segments; for example,
        // adding "/a" and "/b" to "/usr/bin" gives "/a:/usr/bin" with "/b" after "/a".
        added.AddRange(segments);
        overlay["PATH"] = string.Join(Path.PathSeparator, added);
    }
}
