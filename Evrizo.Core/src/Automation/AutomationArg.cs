using YamlDotNet.RepresentationModel;

namespace Evrizo.Core.Automation;

/// <summary>
/// The argument of one script step, as a verb's parser sees it: none (<c>- focus</c>, or a YAML
/// null), a scalar (<c>- click: right</c>), or a mapping of fields (<c>- move: { x: 1, y: 2 }</c>).
/// Every failure is an <see cref="AutomationParseException"/> that names the verb.
/// </summary>
public sealed class AutomationArg
{
    private readonly YamlNode? node;

    public AutomationArg(string verb, YamlNode? node)
    {
        Verb = verb;
        this.node = node is YamlScalarNode { Style: YamlDotNet.Core.ScalarStyle.Plain, Value: null or "" or "~" or "null" or "Null" or "NULL" }
            ? null
            : node;
    }

    public string Verb { get; }

    public bool IsNone => node is null;

    public bool IsScalar => node is YamlScalarNode;

    public bool IsMapping => node is YamlMappingNode;

    /// <summary>The scalar argument's text.</summary>
    public string Scalar() => node switch
    {
        YamlScalarNode scalar => scalar.Value ?? "",
        null => throw new AutomationParseException($"{Verb} requires a value"),
        _ => throw new AutomationParseException($"{Verb} takes a single value, not a {Shape(node)}"),
    };

    /// <summary>A field's text, or null when the argument is not a mapping or lacks the field.</summary>
    public string? Field(string name) => FieldNode(name) switch
    {
        null => null,
        YamlScalarNode scalar => scalar.Value ?? "",
        var other => throw new AutomationParseException($"{Verb} field '{name}' must be a single value, not a {Shape(other)}"),
    };

    /// <summary>A field's node, or null when the argument is not a mapping or lacks the field.</summary>
    public YamlNode? FieldNode(string name) =>
        node is YamlMappingNode mapping && mapping.Children.TryGetValue(new YamlScalarNode(name), out var value)
            ? value
            : null;

    public string RequireField(string name) =>
        Field(name) ?? throw new AutomationParseException($"{Verb} requires field '{name}'");

    /// <summary>Requires a mapping whose fields are all among <paramref name="allowed"/>.</summary>
    public void RequireFields(params string[] allowed)
    {
        if (node is not YamlMappingNode)
            throw new AutomationParseException($"{Verb} takes a mapping {{ {string.Join(", ", allowed)} }}");
        foreach (var name in FieldNames())
            if (!allowed.Contains(name))
                throw new AutomationParseException($"{Verb}: unknown field '{name}'");
    }

    public void RequireNone()
    {
        if (node is not null)
            throw new AutomationParseException($"{Verb} takes no argument");
    }

    public IEnumerable<string> FieldNames() =>
        node is YamlMappingNode mapping
            ? mapping.Children.Keys.Select(k => (k as YamlScalarNode)?.Value
                ?? throw new AutomationParseException($"{Verb} field names must be plain names"))
            : [];

    private static string Shape(YamlNode node) => node is YamlSequenceNode ? "list" : "mapping";
}
