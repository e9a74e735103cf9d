using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Evrizo.Nodes.Http;

/// <summary>
/// Minimal RFC 6901 JSON-pointer evaluator. Implemented locally so it can enforce the RFC's
/// character-level rules and report the resolved-prefix path at which the pointer got stuck.
///
/// Semantics:
/// <list type="bullet">
///   <item>Empty pointer (<c>""</c>) → whole document.</item>
///   <item>Otherwise starts with <c>/</c>; each token is an <c>Object</c> property lookup or an <c>Array</c>
///         index in the RFC's canonical digit form (no <c>+</c>/<c>0x</c>/leading zeros/whitespace, and in
///         range).</item>
///   <item><c>~0</c> ↔ <c>~</c>, <c>~1</c> ↔ <c>/</c> escapes on each token.</item>
///   <item>Any unwalkable token (non-object/non-array container, missing property, or non-canonical or
///         out-of-range index against an array) is a miss, reported with the path walked so far.</item>
/// </list>
/// </summary>
internal static class JsonPointer
{
    /// <summary>
    /// Validate that <paramref name="pointer"/> is either empty or a valid RFC 6901 pointer (starts with
    /// <c>/</c> and uses only legal <c>~0</c>/<c>~1</c> escapes). Returns <c>true</c> when valid; otherwise
    /// <c>false</c> with a message naming the rule that failed.
    /// </summary>
    public static bool IsValid(string pointer, out string error)
    {
        error = "";
        if (pointer.Length == 0) return true;
        if (pointer[0] != '/')
        {
            error = $"extractPointer '{pointer}' is not a valid RFC 6901 pointer (must start with '/')";
            return false;
        }
        for (int i = 0; i < pointer.Length; i++)
        {
            if (pointer[i] != '~') continue;
            // A trailing '~' or any '~' not followed by 0 or 1 is rejected, e.g. "/a~" and "/a~2".
            if (i + 1 >= pointer.Length || (pointer[i + 1] != '0' && pointer[i + 1] != '1'))
            {
                error = $"extractPointer '{pointer}' is not a valid RFC 6901 pointer ('~' is legal only as '~0' or '~1')";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walk <paramref name="pointer"/> against <paramref name="root"/>. On success returns the resolved
    /// element; on any structural miss returns <c>false</c> and sets <c>missPath</c> to the pointer text walked
    /// up to and including the token that failed. The pointer must already be syntactically valid — call
    /// <see cref="IsValid"/> first.
    ///
    /// Empty pointer → walks nothing and returns <paramref name="root"/> with <c>missPath == ""</c>.
    /// </summary>
    public static bool TryResolve(JsonElement root, string pointer, out JsonElement value, out string missPath)
    {
        value = root;
        missPath = "";
        if (pointer.Length == 0) return true;

        string pathSoFar = "";
        // Splitting after the leading '/' keeps empty tokens, so "/" resolves the property named
        // "".
        var tokens = pointer[1..].Split('/');
        foreach (var rawToken in tokens)
        {
            pathSoFar += "/" + rawToken;
            // "~1" is unescaped before "~0"; the other order would turn "~01" into "/" instead of
            // "~1".
            var token = rawToken.Replace("~1", "/").Replace("~0", "~");

            // An object member lookup takes priority; a digit token against an object is a
            // property name, not an index.
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(token, out var child))
            {
                value = child;
            }
            else if (value.ValueKind == JsonValueKind.Array && IsArrayIndex(token)
                     && int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var idx)
                     && idx < value.GetArrayLength())
            {
                value = value[idx];
            }
            else
            {
                // The miss path includes the failing token in its escaped raw form, e.g.
                // "/a/b~1c".
                missPath = pathSoFar;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Strict array-index token test: all ASCII digits, no leading zero unless the token is exactly <c>"0"</c>,
    /// and length ≥ 1. <c>/01</c> is a miss, <c>/1</c> is index 1; <c>/+1</c>, <c>/0x1</c> and non-ASCII digits
    /// are rejected before <c>int.TryParse</c> is reached.
    /// </summary>
    private static bool IsArrayIndex(string token)
    {
        if (token.Length == 0) return false;
        if (!token.All(char.IsAsciiDigit)) return false;
        // Leading zeros are rejected per RFC 6901, so "00" is a miss while "0" is index 0.
        if (token.Length > 1 && token[0] == '0') return false;
        return true;
    }
}
