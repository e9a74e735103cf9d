using System.Buffers;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrizo.Core.Serialization;

/// <summary>
/// JSON transport for node payloads. Only a fixed set of value shapes is accepted, so nothing reaches the wire
/// through reflection.
/// </summary>
/// <remarks>
/// The acceptable input is: the value null, strings, booleans, byte arrays (written as base64), integral and
/// fractional numbers, already-parsed JSON (JsonElement, JsonNode), string-keyed mappings and sequences. Anything
/// else is rejected loudly at the write seam rather than serialised through reflection, so a semantic model cannot
/// fall onto the wire unintended. Callers that intend to bypass the rules must construct strings themselves, which
/// makes the bypass visible at the call site.
/// </remarks>
public static class PayloadJson
{
    /// <summary>Serialise to a UTF-8 JSON string. Keys are written in the mapping's enumeration order.</summary>
    public static string Serialize(object? value, bool indented = false)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes it into the buffer, so the buffer is read only after the
        // using block ends.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = indented }))
        {
            Write(writer, value);
        }

        // Only the bytes written are decoded. ArrayBufferWriter may hold spare capacity beyond
        // WrittenSpan.
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>Write a transport value as JSON with the same acceptance rules as <see cref="Serialize(object?, bool)"/>.</summary>
    public static void Write(Utf8JsonWriter writer, object? value)
    {
        // Order matters. string and byte[] are IEnumerable, and typed dictionaries are IEnumerable
        // too, so every case above the sequence case must stay above it or it would be written as
        // an array.
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string s:
                // WriteStringValue escapes quote, backslash and control characters, so multiline text survives as
                // a single line on the wire.
                writer.WriteStringValue(s);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            // The byte[] case comes before IEnumerable so that a byte array becomes one base64
            // string and not an array of numbers.
            case byte[] bytes:
                writer.WriteBase64StringValue(bytes);
                break;
            case sbyte signed:
                writer.WriteNumberValue(signed);
                break;
            case byte unsigned:
                writer.WriteNumberValue(unsigned);
                break;
            case short small:
                writer.WriteNumberValue(small);
                break;
            case ushort small:
                writer.WriteNumberValue(small);
                break;
            case int integral:
                writer.WriteNumberValue(integral);
                break;
            case uint integral:
                writer.WriteNumberValue(integral);
                break;
            case long integral:
                writer.WriteNumberValue(integral);
                break;
            case ulong integral:
                writer.WriteNumberValue(integral);
                break;
            case float real:
                writer.WriteNumberValue(real);
                break;
            case double real:
                writer.WriteNumberValue(real);
                break;
            case decimal real:
                writer.WriteNumberValue(real);
                break;
            case JsonElement element:
                // Already-parsed JSON is written through as it stands.
                element.WriteTo(writer);
                break;
            case JsonNode node:
                node.WriteTo(writer);
                break;
            // The generic string-keyed map is tried first, because a type that also implements the
            // non-generic IDictionary would otherwise go through the per-key type check.
            case IDictionary<string, object?> map:
                WriteObject(writer, map);
                break;
            case IDictionary map:
                WriteObject(writer, map);
                break;
            // Any enumerable that reaches this case becomes an array, including sets and lazy
            // queries. A lazy sequence is enumerated once here.
            case IEnumerable sequence:
                writer.WriteStartArray();
                // Items go through the same acceptance rules, so an unsupported element throws
                // partway through and leaves the writer holding a partial array.
                foreach (var item in sequence)
                {
                    Write(writer, item);
                }

                writer.WriteEndArray();
                break;
            // value is never null here because the null case comes first.
            default:
                throw new NotSupportedException(
                    $"A value of type '{value.GetType()}' cannot be written as JSON.");
        }
    }

    private static void WriteObject(Utf8JsonWriter writer, IDictionary<string, object?> map)
    {
        writer.WriteStartObject();
        // Keys are written as they stand. A map that yields the same key twice produces duplicate
        // JSON properties.
        foreach (var (key, item) in map)
        {
            writer.WritePropertyName(key);
            Write(writer, item);
        }

        writer.WriteEndObject();
    }

    private static void WriteObject(Utf8JsonWriter writer, IDictionary map)
    {
        writer.WriteStartObject();
        foreach (DictionaryEntry entry in map)
        {
            // Only string keys are accepted. A number or enum key is rejected and never converted
            // with ToString.
            if (entry.Key is not string key)
            {
                throw new NotSupportedException(
                    $"A dictionary key of type '{entry.Key.GetType()}' cannot be written as a JSON property name.");
            }

            writer.WritePropertyName(key);
            Write(writer, entry.Value);
        }

        writer.WriteEndObject();
    }
}
