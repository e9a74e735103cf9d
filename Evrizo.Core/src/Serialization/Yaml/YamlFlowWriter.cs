using System.Globalization;
using System.Text;

namespace Evrizo.Core.Serialization.Yaml;

/// <summary>
/// Emits .knodrflow YAML. Hand-written rather than YamlDotNet-serialized so the output is
/// the deterministic, diff-stable layout the format is designed for:
///
/// * top-level keys in fixed schema order; variables, then nodes, then connections
/// * two-space indentation per nesting level
/// * quotes only where a value needs them
/// * empty node and connection lists written as [], empty parameters as {}
/// </summary>
internal static class YamlFlowWriter
{
    public static string Write(FlowDto dto)
    {
        StringBuilder sb = new();

        Inline(sb, "", "schemaVersion", dto.SchemaVersion);
        Inline(sb, "", "id", dto.Id);

        // Only emit name/description when present — omitting them keeps a minimal
        // file minimal.
        if (dto.Name is not null)
        {
            Blockable(sb, 0, "name", dto.Name);
        }

        if (dto.Description is not null)
        {
            Blockable(sb, 0, "description", dto.Description);
        }

        // Timestamps are always quoted so the reader's string-only parsing sees them exactly as
        // TimestampText formatted them.
        Raw(sb, "", "createdAt", YamlScalar.Quote(TimestampText.Format(dto.CreatedAt)));
        Raw(sb, "", "modifiedAt", YamlScalar.Quote(TimestampText.Format(dto.ModifiedAt)));

        // Empty or null variables leave out the section; the reader then gets null rather than an
        // empty mapping.
        if (dto.Variables is { Count: > 0 })
        {
            sb.Append("variables:\n");

            foreach ((string key, string? value) in dto.Variables!)
            {
                Blockable(sb, 1, key, value);
            }
        }

        if (dto.Nodes is { Count: > 0 })
        {
            sb.Append("nodes:\n");

            foreach (NodeDto node in dto.Nodes!)
            {
                Inline(sb, "  - ", "id", node.Id);
                Inline(sb, "    ", "typeId", node.TypeId);

                if (node.Parameters is { Count: > 0 })
                {
                    sb.Append("    parameters:\n");

                    foreach ((string key, string? value) in node.Parameters!)
                    {
                        // Level 3 gives six spaces, under the four-space "parameters:" of a list
                        // item.
                        Blockable(sb, 3, key, value);
                    }
                }
                else
                {
                    // Parameters is always written, so an empty set reads back as an empty mapping
                    // and not as null.
                    sb.Append("    parameters: {}\n");
                }

                sb.Append("    ui:\n");
                // Ui is always written; a null Ui becomes (0, 0), so it never round-trips as null.
                Raw(sb, "      ", "x", Number(node.Id, node.Ui?.X ?? 0.0));
                Raw(sb, "      ", "y", Number(node.Id, node.Ui?.Y ?? 0.0));
            }
        }
        else
        {
            sb.Append("nodes: []\n");
        }

        if (dto.Connections is { Count: > 0 })
        {
            sb.Append("connections:\n");

            foreach (ConnectionDto connection in dto.Connections!)
            {
                Inline(sb, "  - ", "id", connection.Id);
                Inline(sb, "    ", "fromNode", connection.FromNode);
                Inline(sb, "    ", "fromPort", connection.FromPort);
                Inline(sb, "    ", "toNode", connection.ToNode);
                Inline(sb, "    ", "toPort", connection.ToPort);

                if (connection.Capacity is { } capacity)
                {
                    Raw(sb, "    ", "capacity", capacity.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        else
        {
            sb.Append("connections: []\n");
        }

        string text = sb.ToString();

        // Enforce the reader's size limit on write too, so Write never emits a
        // document the reader would reject.
        if (Encoding.UTF8.GetByteCount(text) > FlowErrors.MaxDocumentBytes)
        {
            throw FlowErrors.DocumentTooLarge();
        }

        return text;
    }

    /// <summary>"key: value\n" — quoting and null only.</summary>
    private static void Inline(StringBuilder sb, string prefix, string key, string? value)
    {
        sb.Append(prefix).Append(Key(key)).Append(':');

        if (value is null)
        {
            sb.Append(" null\n");
            return;
        }

        // Null becomes the plain word null, which the reader maps back to null; a string "null" is
        // quoted by IsPlainSafe only if IsPlainSafe rejects it.
        sb.Append(' ').Append(YamlScalar.IsPlainSafe(value) ? value : YamlScalar.Quote(value)).Append('\n');
    }

    /// <summary>Like Inline, but never applies plain-scalar safety — for already-quoted or numeric text.</summary>
    private static void Raw(StringBuilder sb, string prefix, string key, string raw)
    {
        sb.Append(prefix).Append(key).Append(": ").Append(raw).Append('\n');
    }

    /// <summary>An authored value: picks the YAML form its content needs.</summary>
    private static void Blockable(StringBuilder sb, int level, string key, string? value)
    {
        string indent = new(' ', level * 2);

        sb.Append(indent).Append(Key(key)).Append(':');

        if (value is null)
        {
            sb.Append(" null\n");
            return;
        }

        switch (YamlScalar.Classify(value))
        {
            case YamlScalarStyle.Plain:
                sb.Append(' ').Append(value).Append('\n');
                return;

            case YamlScalarStyle.DoubleQuoted:
                sb.Append(' ').Append(YamlScalar.Quote(value)).Append('\n');
                return;

            default:
                sb.Append(' ').Append(YamlScalar.BlockHeader(value)).Append('\n');
                // Block content sits one level deeper than its key. Blank lines get no
                // indentation, so the output has no trailing whitespace.
                string contentIndent = new(' ', (level + 1) * 2);

                foreach (string line in YamlScalar.BlockLines(value))
                {
                    if (line.Length == 0)
                    {
                        sb.Append('\n');
                    }
                    else
                    {
                        sb.Append(contentIndent).Append(line).Append('\n');
                    }
                }
                return;
        }
    }

    /// <summary>Keys (variable names, parameter names) may be authored and must round-trip too.</summary>
    private static string Key(string key)
        => YamlScalar.IsPlainSafe(key) ? key : YamlScalar.Quote(key);

    private static string Number(string nodeId, double value)
    {
        if (!double.IsFinite(value))
        {
            throw FlowErrors.NonFiniteUi(nodeId);
        }

        // Invariant culture always gives '.' and no group separators, which matches the reader's
        // invariant parse.
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
