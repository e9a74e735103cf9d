using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace Evrizo.Core.Serialization.Yaml;

/// <summary>
/// A strict decorator over YamlDotNet's event parser for .knodrflow-format
/// YAML.
///
/// It rejects aliases, anchors, and tags; caps nesting depth; and rejects
/// multi-document input.
///
/// Each violation is reported at the event that carries it, by which time the
/// consumer has already accepted everything earlier — so the failure surfaces
/// instead of being absorbed as an early EOF.
/// </summary>
internal sealed class StrictYamlParser : IParser
{
    private readonly IParser _inner;
    private const int MaxDepth = 32;

    private int _depth;
    private bool _documentSeen;

    /// <summary>
    /// The wrapped parser must be positioned before its first event; this decorator only inspects
    /// events as they pass through.
    /// </summary>
    public StrictYamlParser(IParser inner) => _inner = inner;

    public ParsingEvent Current => _inner.Current;

    public bool MoveNext()
    {
        if (!_inner.MoveNext())
        {
            return false;
        }

        // Checks run after the inner parser has advanced, so Current is the event that is being
        // judged and the caller never sees it once an exception is thrown.
        switch (_inner.Current)
        {
            case AnchorAlias a:
                throw new FlowFormatException(
                    $"YAML aliases are not supported in .knodrflow files (line {a.Start.Line}).");

            case DocumentStart:
                // The first DocumentStart sets the flag; any later one, even after a complete
                // first document, is rejected rather than ignored.
                if (_documentSeen)
                {
                    throw new FlowFormatException("multiple YAML documents ('---') are not supported.");
                }

                _documentSeen = true;
                break;

            case MappingStart m:
                Enter(m);
                break;

            case SequenceStart s:
                Enter(s);
                break;

            // Every start increments and every end decrements, so _depth equals the number of open
            // collections; a well-formed stream always returns it to zero.
            case MappingEnd or SequenceEnd:
                _depth--;
                break;

            case Scalar sc:
                RejectAnchorAndTag(sc);
                break;
        }

        return true;
    }

    private void Enter(NodeEvent e)
    {
        // The increment comes before the check, so MaxDepth is the deepest level allowed: a 32nd
        // nested collection passes and the 33rd throws.
        if (++_depth > MaxDepth)
        {
            throw new FlowFormatException($"YAML nesting deeper than {MaxDepth} levels is not supported.");
        }

        RejectAnchorAndTag(e);
    }

    private static void RejectAnchorAndTag(NodeEvent e)
    {
        if (!e.Anchor.IsEmpty)
        {
            throw new FlowFormatException(
                $"YAML anchors are not supported in .knodrflow files (line {e.Start.Line}).");
        }

        if (!e.Tag.IsEmpty)
        {
            throw new FlowFormatException(
                $"YAML tags are not supported in .knodrflow files (line {e.Start.Line}).");
        }
    }
}
