using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrizo.Cli.Output;

/// <summary>
/// The shared serializer for every <c>--json</c> write the CLI makes. Centralised so the
/// CLI's wire format is defined — and changed — in exactly one place.
/// </summary>
/// <remarks>
/// Property names are written in camelCase. <c>WhenWritingNull</c> omits unset fields.
/// </remarks>
internal static class CliJson
{
    /// <summary>
    /// Options for a <b>standalone</b> JSON document — indented, with a trailing newline once
    /// serialized, so a standing file diff stays readable and a saved file ends on a line break.
    /// Used by <see cref="Serialize{T}"/>.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IndentCharacter = ' ',
        IndentSize = 2,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Options for an <b>NDJSON progress line</b> — one compact JSON object per line. No
    /// newline is appended by <see cref="SerializeLine{T}"/>: the emitter's text writer's
    /// <c>WriteLine</c> is the line terminator, so the two are never both applied.
    /// </summary>
    public static readonly JsonSerializerOptions LineOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serializes <paramref name="value"/> as the indented JSON document followed by a
    /// trailing newline — one result body, or one trace document.
    /// </summary>
    public static string Serialize<T>(T value) =>
        JsonSerializer.Serialize(value, Options) + "\n";

    /// <summary>
    /// Serializes <paramref name="value"/> compactly (no embedded newline). The caller's text
    /// writer — <c>WriteLine</c> — terminates the line, so this is one NDJSON line's payload.
    /// </summary>
    public static string SerializeLine<T>(T value) => JsonSerializer.Serialize(value, LineOptions);
}
