using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Evrizo.Core.Automation;

/// <summary>
/// Parses a UI-automation script (see <see cref="AutomationVerbs.Reference"/>): a YAML sequence of
/// steps, or a mapping <c>{ vars: {...}, steps: [...] }</c>. A step is a verb name alone or a
/// single-key mapping <c>{ verb: arg }</c>. Every bad step is reported, not only the first.
/// </summary>
public static class AutomationScriptParser
{
    public static AutomationScript Parse(string script)
    {
        var commands = new List<AutomationCommand>();
        var vars = new Dictionary<string, string>(StringComparer.Ordinal);
        var errors = new List<AutomationParseError>();
        // The result wraps the same lists it is built from, so every early return still carries
        // the errors gathered so far.
        var result = new AutomationScript(commands, vars, errors);

        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(script));
        }
        catch (YamlException e)
        {
            errors.Add(new((int)e.Start.Line, e.InnerException?.Message ?? e.Message));
            return result;
        }
        // A second document is reported at its own start line, and nothing is parsed.
        if (stream.Documents.Count > 1)
        {
            errors.Add(new((int)stream.Documents[1].RootNode.Start.Line, "a script is a single YAML document"));
            return result;
        }

        var root = stream.Documents.FirstOrDefault()?.RootNode;
        YamlNode? steps = root;
        if (root is YamlMappingNode document)
        {
            // In the mapping form only a "steps" key supplies steps. vars is read wherever it
            // appears, and every other key is reported.
            steps = null;
            foreach (var (key, value) in document.Children)
            {
                switch ((key as YamlScalarNode)?.Value)
                {
                    case "steps":
                        steps = value;
                        break;
                    case "vars":
                        ReadVars(value, vars, errors);
                        break;
                    default:
                        errors.Add(new(Line(key), $"unknown top-level key '{key}' (a script is a list of steps, or {{ vars, steps }})"));
                        break;
                }
            }
        }

        // An empty list is as much an error as a missing one.
        if (steps is not YamlSequenceNode sequence || sequence.Children.Count == 0)
        {
            errors.Add(new(steps is null ? 1 : Line(steps), "the script has no steps: expected a list of steps"));
            return result;
        }
        foreach (var step in sequence.Children)
        {
            try
            {
                // Line always comes from the step node and overrides any line the verb's own Parse
                // set.
                commands.Add(ParseStep(step) with { Line = Line(step) });
            }
            catch (AutomationParseException e)
            {
                // Only AutomationParseException is collected per step. Any other exception escapes
                // Parse.
                errors.Add(new(Line(step), e.Message));
            }
        }
        return result;
    }

    private static AutomationCommand ParseStep(YamlNode step)
    {
        // A bare verb has a null arg. A mapping with more than one key, or with a non-scalar key,
        // is rejected.
        var (verb, arg) = step switch
        {
            YamlScalarNode scalar => (scalar.Value ?? "", (YamlNode?)null),
            YamlMappingNode { Children.Count: 1 } mapping when mapping.Children.First().Key is YamlScalarNode key =>
                (key.Value ?? "", mapping.Children.First().Value),
            _ => throw new AutomationParseException("a step is a verb or a single-key mapping { verb: arg }"),
        };
        if (!AutomationVerbs.ByName.TryGetValue(verb, out var definition))
            throw new AutomationParseException($"unknown verb '{verb}'");
        return definition.Parse(new AutomationArg(verb, arg));
    }

    private static void ReadVars(YamlNode node, Dictionary<string, string> vars, List<AutomationParseError> errors)
    {
        if (node is not YamlMappingNode mapping)
        {
            errors.Add(new(Line(node), "vars must be a mapping of name: value"));
            return;
        }
        foreach (var (key, value) in mapping.Children)
        {
            var name = (key as YamlScalarNode)?.Value ?? "";
            // Names start with a letter or underscore, then letters, digits or underscores: "_a1"
            // passes, "1a" does not.
            if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
                errors.Add(new(Line(key), $"'{key}' is not a valid variable name"));
            else if (value is not YamlScalarNode scalar)
                errors.Add(new(Line(value), $"variable '{name}' must be a single value"));
            else
                vars[name] = scalar.Value ?? "";
        }
    }

    private static int Line(YamlNode node) => (int)node.Start.Line;
}
