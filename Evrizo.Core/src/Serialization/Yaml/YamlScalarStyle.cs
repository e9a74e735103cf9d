using System.Buffers;

namespace Evrizo.Core.Serialization.Yaml;

/// <summary>
/// Scalar styles used when emitting YAML.
/// </summary>
internal enum YamlScalarStyle
{
    /// <summary>
    /// Internal, so only Evrizo.Core can use these styles.
    /// </summary>
    Plain,
    DoubleQuoted,
    LiteralBlock,
}
