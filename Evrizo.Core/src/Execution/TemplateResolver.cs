using System.Globalization;
using System.Text.RegularExpressions;
using Evrizo.Core.Serialization;

namespace Evrizo.Core.Execution;

/// <summary>What a <c>{{…}}</c> reference in a parameter names.</summary>
public enum TemplateRefKind
{
    /// <summary><c>{{nodeId.port}}</c> — another node's output.</summary>
    Node,

    /// <summary><c>{{var.NAME}}</c> — a flow variable.</summary>
    Var,

    /// <summary><c>{{secret.NAME}}</c> — never substituted.</summary>
    Secret,

    /// <summary>Anything else between double braces.</summary>
    Malformed,
}

/// <summary>One <c>{{…}}</c> reference; <see cref="Raw"/> is the text between the braces.</summary>
public sealed record TemplateReference(TemplateRefKind Kind, string Raw, string? NodeId, string? Port, string? VarName);

/// <summary>
/// Finds and substitutes <c>{{nodeId.port}}</c> and <c>{{var.NAME}}</c> references in node
/// parameter text. Node ids and port names are letters, digits, '_' and '-'; a reference is
/// written without spaces inside the braces.
/// </summary>
public static class TemplateResolver
{
    private const string VarPrefix = "var.";
    private const string SecretPrefix = "secret.";

    private static readonly Regex Braced = new(@"\{\{(?<inner>[^{}]*)\}\}", RegexOptions.CultureInvariant);
    private static readonly Regex NodePort = new(@"^(?<node>[A-Za-z0-9_\-]+)\.(?<port>[A-Za-z0-9_\-]+)$", RegexOptions.CultureInvariant);

    /// <summary>Every <c>{{nodeId.port}}</c> reference in <paramref name="value"/>, in order
    /// (variable and secret references are not included).</summary>
    public static IEnumerable<(string NodeId, string Port)> ExtractReferences(string value) =>
        ClassifyReferences(value)
            .Where(r => r.Kind == TemplateRefKind.Node)
            .Select(r => (r.NodeId!, r.Port!));

    /// <summary>Every <c>{{…}}</c> reference in <paramref name="value"/>, classified.</summary>
    public static IEnumerable<TemplateReference> ClassifyReferences(string value)
    {
        foreach (Match m in Braced.Matches(value))
            yield return Classify(m.Groups["inner"].Value);
    }

    private static TemplateReference Classify(string raw)
    {
        if (raw.StartsWith(VarPrefix, StringComparison.Ordinal))
        {
            var name = raw[VarPrefix.Length..];
            return VariableName.IsValid(name)
                ? new TemplateReference(TemplateRefKind.Var, raw, null, null, name)
                : new TemplateReference(TemplateRefKind.Malformed, raw, null, null, null);
        }
        if (raw.StartsWith(SecretPrefix, StringComparison.Ordinal))
            return new TemplateReference(TemplateRefKind.Secret, raw, null, null, null);
        var nodePort = NodePort.Match(raw);
        return nodePort.Success
            ? new TemplateReference(TemplateRefKind.Node, raw, nodePort.Groups["node"].Value, nodePort.Groups["port"].Value, null)
            : new TemplateReference(TemplateRefKind.Malformed, raw, null, null, null);
    }

    /// <summary>
    /// Substitutes references in <paramref name="value"/>. <paramref name="node"/> returns the
    /// payload behind a node reference, or false when it names no node this caller resolves (the
    /// reference then stays as written); it throws when the node is known but has no value.
    /// A variable that <paramref name="variables"/> does not define is an error. Secret and
    /// malformed references stay as written.
    /// </summary>
    internal static string Resolve(string value, IVariableSource? variables, NodeLookup? node)
    {
        if (value.IndexOf("{{", StringComparison.Ordinal) < 0) return value;
        return Braced.Replace(value, m =>
        {
            var reference = Classify(m.Groups["inner"].Value);
            switch (reference.Kind)
            {
                case TemplateRefKind.Var:
                    if (variables is not null && variables.TryGet(reference.VarName!, out var text))
                        return text ?? "";
                    throw new InvalidOperationException($"Variable '{reference.VarName}' is not defined.");
                case TemplateRefKind.Node when node is not null:
                    return node(reference.NodeId!, reference.Port!, out var payload) ? ToText(payload) : m.Value;
                default:
                    return m.Value;
            }
        });
    }

    internal delegate bool NodeLookup(string nodeId, string port, out object? payload);

    /// <summary>A payload as parameter text: strings as they are, scalars in the invariant
    /// culture, anything else as JSON.</summary>
    internal static string ToText(object? payload) => payload switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => TryJson(payload),
    };

    private static string TryJson(object payload)
    {
        try { return PayloadJson.Serialize(payload); }
        catch (Exception) { return payload.ToString() ?? ""; }
    }
}
