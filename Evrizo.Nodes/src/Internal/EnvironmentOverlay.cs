using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

/// <summary>
/// Merges a sub-run's environment entries with its resolved secret entries into one overlay, sharing
/// the duplicate-key guard so a secret entry can never silently override a non-secret entry of the
/// same name.
/// </summary>
internal static class EnvironmentOverlay
{
    /// <summary>Builds the overlay like the full overload, for callers that don't need the resolved secret values.</summary>
    public static bool TryBuild(
        string? envParam, string? secretEnvParam,
        ICredentialStore credentials,
        out IReadOnlyDictionary<string, string>? overlay,
        out string? error) =>
        TryBuild(envParam, secretEnvParam, credentials, out overlay, out _, out error);

    /// <summary>
    /// Builds the environment overlay for a sub-run. <paramref name="envParam"/> (the node's <c>env</c>
    /// parameter) is folded in first as ordinary entries; <paramref name="secretEnvParam"/> (the node's
    /// <c>secretEnv</c> parameter) then resolves each entry down to its credential value and adds it
    /// under its variable name. A malformed entry, a credential that can't be resolved, or a name set
    /// twice fails with <paramref name="error"/>. A name set by BOTH parameters fails up front (before any
    /// credential resolution); duplicates within <c>env</c> stay last-wins.
    /// </summary>
    /// <remarks>
    /// With neither parameter set, the call succeeds with a null overlay. The resolved secret values are
    /// returned on <paramref name="secretValues"/> so callers can redact them.
    /// </remarks>
    public static bool TryBuild(
        string? envParam, string? secretEnvParam,
        ICredentialStore credentials,
        out IReadOnlyDictionary<string, string>? overlay, out IReadOnlyList<string> secretValues,
        out string? error)
    {
        overlay = null;
        secretValues = Array.Empty<string>();
        error = null;

        var resolvedSecrets = new List<string>();
        var hasEnv = !string.IsNullOrEmpty(envParam);
        var hasSecretEnv = !string.IsNullOrEmpty(secretEnvParam);
        // Both parameters empty means no overlay at all (null), not an empty dictionary.
        if (!hasEnv && !hasSecretEnv)
            return true;

        // Env entries first, SecretEnv entries layered on top; a name set by both is an error.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        if (hasEnv)
        {
            foreach (var line in SplitNonBlankLines(envParam!))
            {
                // Splits at the first '=', so a value may contain '=': "A=b=c" gives key "A" and
                // value "b=c". A leading '=' (empty key) is rejected.
                var sep = line.IndexOf('=');
                if (sep <= 0)
                {
                    error = $"invalid env entry (expected KEY=VALUE): '{line}'";
                    return false;
                }
                // Indexer assignment makes a repeated env key last-wins instead of an error.
                result[line[..sep]] = line[(sep + 1)..];
            }
        }

        if (hasSecretEnv)
        {
            // Parse (and duplicate-check against env) before any credential lookup, so the
            // duplicate-with-env guard fires first.
            var pairs = new List<(string EnvName, string CredentialName)>();
            var seenSecretEnv = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in SplitNonBlankLines(secretEnvParam!))
            {
                var sep = line.IndexOf('=');
                if (sep <= 0)
                {
                    error = $"invalid secretEnv entry (expected ENV_NAME=credential-name): '{line}'";
                    return false;
                }
                var envName = line[..sep];
                // result holds only env entries at this point, so this detects a clash with env
                // and not with earlier secretEnv entries.
                if (result.ContainsKey(envName))
                {
                    error = $"duplicate environment variable '{envName}' set by both env and secretEnv";
                    return false;
                }
                if (!seenSecretEnv.Add(envName))
                {
                    error = $"duplicate environment variable '{envName}' set more than once in secretEnv";
                    return false;
                }
                // The credential name is everything after the first '='; an empty one reaches
                // Resolve and is reported through the ArgumentException branch.
                pairs.Add((envName, line[(sep + 1)..]));
            }

            foreach (var (envName, credRef) in pairs)
            {
                string secret;
                try
                {
                    // Resolution happens only after every line parsed, so a syntax or duplicate
                    // error never triggers a credential lookup.
                    secret = credentials.Resolve(credRef);
                }
                catch (CredentialNotFoundException ex)
                {
                    error = ex.Message;
                    return false;
                }
                catch (ArgumentException)
                {
                    error = $"invalid secretEnv entry: credential name is empty for '{envName}'";
                    return false;
                }
                result[envName] = secret;
                // Each resolved value is collected so callers can pass the list to
                // CredentialSupport.Redact.
                resolvedSecrets.Add(secret);
            }
        }

        overlay = result;
        secretValues = resolvedSecrets;
        return true;
    }

    private static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
}
