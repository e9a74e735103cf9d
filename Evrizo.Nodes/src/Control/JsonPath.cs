/*
 * Resolves a path string by walking it left to right, moving value one level deeper into the JSON
 * for each segment. TryResolve checks the leading '$', handles dot keys itself and passes each '['
 * to TryBracket. TryBracket advances the shared index by ref past a quoted key or an unsigned
 * integer index. Object lookups in both go through TryProperty. The first malformed or unmatched
 * segment stops the walk with an error phrase that begins with "is", "has" or "did not".
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Evrizo.Nodes.Control;

/// <summary>A small deterministic subset for selecting one JSON value: root plus
/// dot keys, literal indices, and quoted keys. Wildcards and slices are rejected
/// so a selector can only ever address one source value.</summary>
internal static class JsonPath
{
    public static bool TryResolve(
        JsonElement root,
        string path,
        out JsonElement value,
        out string error)
    {
        // Starting from the root means "$" alone resolves to the whole document.
        value = root;
        error = "";

        if (path.Length == 0 || path[0] != '$')
        {
            error = "is invalid (it must start with '$')";
            return false;
        }

        // Each iteration either consumes one segment or returns false. So "$x" fails at character
        // 1, because 'x' is neither '.' nor '['.
        int index = 1;
        while (index < path.Length)
        {
            if (path[index] == '.')
            {
                index++;
                int start = index;
                // A dot key runs up to the next '.' or '['. "$.a[0]" therefore reads "a" and then
                // the bracket.
                while (index < path.Length && path[index] != '.' && path[index] != '[')
                    index++;

                // In "$..a" the key starting at index 2 is empty, giving "is invalid at character
                // 2". A trailing "$.a." fails the same way.
                if (start == index)
                {
                    error = $"is invalid at character {index}";
                    return false;
                }

                string name = path[start..index];
                if (!TryProperty(value, name, out value))
                {
                    error = $"did not match property '{name}'";
                    return false;
                }
                continue;
            }

            if (path[index] == '[')
            {
                if (!TryBracket(path, ref index, value, out value, out error))
                    return false;
                continue;
            }

            error = $"is invalid at character {index}";
            return false;
        }

        return true;
    }

    private static bool TryBracket(
        string path,
        ref int index,
        JsonElement current,
        out JsonElement value,
        out string error)
    {
        value = current;
        error = "";
        index++; // opening bracket
        if (index >= path.Length)
        {
            error = "has an unterminated bracket selector";
            return false;
        }

        // A quoted key must be closed by the same quote character. A backslash takes the next
        // character literally, so ['a\'b'] names the key a'b.
        if (path[index] is '\'' or '"')
        {
            char quote = path[index++];
            var name = new StringBuilder();
            bool closed = false;
            while (index < path.Length)
            {
                char c = path[index++];
                if (c == quote)
                {
                    closed = true;
                    break;
                }
                if (c == '\\' && index < path.Length) c = path[index++];
                name.Append(c);
            }

            // The closing quote must be followed immediately by ']', so ['a'x] fails.
            if (!closed || index >= path.Length || path[index++] != ']')
            {
                error = "has an invalid quoted property selector";
                return false;
            }

            if (!TryProperty(current, name.ToString(), out value))
            {
                error = $"did not match property '{name}'";
                return false;
            }
            return true;
        }

        // Only ASCII digits are accepted, so [-1], [*] and [1:2] fail. In "[12]" the ']' is
        // consumed and "12" is parsed. NumberStyles.None together with TryParse rejects values too
        // large for int.
        int digitsStart = index;
        while (index < path.Length && char.IsAsciiDigit(path[index])) index++;
        if (digitsStart == index || index >= path.Length || path[index++] != ']'
            || !int.TryParse(path[digitsStart..(index - 1)], NumberStyles.None,
                CultureInfo.InvariantCulture, out int arrayIndex))
        {
            error = "has an invalid array index selector";
            return false;
        }

        // An index is never negative here, so only a non-array or an index past the end fails.
        if (current.ValueKind != JsonValueKind.Array || arrayIndex >= current.GetArrayLength())
        {
            error = $"did not match array index {arrayIndex}";
            return false;
        }

        value = current[arrayIndex];
        return true;
    }

    /// <summary>
    /// JsonElement.TryGetProperty matches names case-sensitively. Arrays, strings and other
    /// non-objects never match a key.
    /// </summary>
    private static bool TryProperty(JsonElement current, string name, out JsonElement value)
    {
        if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(name, out value))
            return true;

        value = default;
        return false;
    }
}
