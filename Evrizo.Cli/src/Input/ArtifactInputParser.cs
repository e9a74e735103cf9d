/*
 * Turns CLI input for a contracted flow into a FlowInvocation keyed by the entry node's output
 * port names. Parse rejects --input-file outright. It lets an entry with a single port take its
 * whole value from stdin when no assignments are given. Otherwise it applies each name=value or
 * name=@file assignment against the declared ports, then checks the required ones. Most failures
 * come back as an Invalid or FileNotFound resolution with a message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;

namespace Evrizo.Cli.Input;

/// <summary>The outcome of resolving a contracted run's input.</summary>
internal sealed record ArtifactInputResolution(
    ArtifactInputOutcome Outcome,
    FlowInvocation? Invocation = null,
    string? Message = null);

/// <summary>Converts CLI invocation input into the contracted entry-artifact JSON object.</summary>
internal static class ArtifactInputParser
{
    public static ArtifactInputResolution Parse(
        NodeModel entry,
        IReadOnlyList<string> assignments,
        string? inputFile,
        TextReader? stdin)
    {
        if (inputFile is not null)
            return Invalid("This flow is contracted — use --input name=@file instead of --input-file.");

        // Stdin is read only when no --input was given and the entry declares exactly one port;
        // the whole stream becomes that port's value.
        if (assignments.Count == 0 && entry.Outputs.Count == 1 && stdin is not null)
        {
            var raw = stdin.ReadToEnd();
            return new ArtifactInputResolution(
                ArtifactInputOutcome.Success,
                FlowInvocation.FromValues(new Dictionary<string, object?> { [entry.Outputs[0].Name] = ParseValue(raw) }));
        }

        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var declared = entry.Outputs.Select(port => port.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var assignment in assignments)
        {
            var separator = assignment.IndexOf('=');
            // A result of -1 (no '=') and a result of 0 ("=x", an empty name) are both rejected.
            // "a=" passes and gives a an empty value.
            if (separator <= 0)
                return Invalid($"Invalid --input '{assignment}'; expected name=value or name=@file.");
            var name = assignment[..separator];
            var raw = assignment[(separator + 1)..];
            if (!declared.Contains(name))
                return Invalid($"Unknown flow artifact '{name}'.");
            if (values.ContainsKey(name))
                return Invalid($"Duplicate flow artifact assignment '{name}'.");
            // For "doc=@in.json", everything after '@' is taken as the path, and the file's text
            // replaces raw before parsing.
            if (raw.StartsWith('@'))
            {
                var path = raw[1..];
                if (!File.Exists(path))
                    return new ArtifactInputResolution(ArtifactInputOutcome.FileNotFound, Message: $"input file not found: {path}");
                raw = File.ReadAllText(path);
            }

            values[name] = ParseValue(raw);
        }

        // Required ports are checked only after every assignment is applied, so the order of the
        // --input options does not matter.
        foreach (var port in entry.Outputs)
            if (port.Required && !values.ContainsKey(port.Name))
                return Invalid($"Missing required flow artifact '{port.Name}'.");

        return new ArtifactInputResolution(ArtifactInputOutcome.Success, FlowInvocation.FromValues(values));
    }

    private static object? ParseValue(string value)
    {
        // "42" becomes a JSON number node and "{\"a\":1}" becomes an object. "hello" throws
        // JsonException, so it is kept as the plain string "hello".
        try { return JsonNode.Parse(value); }
        catch (JsonException) { return value; }
    }

    private static ArtifactInputResolution Invalid(string message) =>
        new(ArtifactInputOutcome.Invalid, Message: message);
}
