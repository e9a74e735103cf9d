/*
 * Turns the raw text parameters of an LLM node into typed, range-checked values and runs the
 * provider call. Each Try method starts its out values at defaults and returns true for blank
 * input where a default applies. Otherwise it returns false with a message quoting the bad input.
 * CompleteAsync then maps the client's response, or an LlmException, to a NodeResult, and uses
 * TryExtractJson when structured output was requested.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Http;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Llm;

// Shared plumbing for LLM nodes: input resolution, validation/parsing of the parameters,
// header allow-listing, structured-output (JSON) extraction, and the provider call with
// exception/timeout handling. All static; no provider knowledge here.
internal static class LlmSupport
{
    /// <summary>
    /// Names are matched case-insensitively after trimming, so "AUTHORIZATION" is refused as well;
    /// one hit fails the whole header list.
    /// </summary>
    private static readonly HashSet<string> DeniedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Proxy-Authorization", "Cookie", "x-api-key", "api-key",
        "Ocp-Apim-Subscription-Key", "Content-Length", "Content-Type",
    };

    public static string? PromptInput(NodeExecutionInput input, string name) => input.WiredOrParam(name);

    public static bool TryValidateBaseUrl(string raw, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        var t = raw.Trim();
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        {
            error = $"baseUrl must be an absolute http/https URL, got '{raw}'";
            return false;
        }

        // Normalize to the client's endpoint-relative convention: no trailing slash, and reject
        // inputs the client can't fold into a clean path (query/fragment would corrupt it).
        if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
        {
            error = "baseUrl must not contain a query or fragment";
            return false;
        }

        // The trimmed input is returned rather than the parsed Uri, so the caller's spelling is
        // kept; TrimEnd removes every trailing slash, not just one.
        normalized = t.TrimEnd('/');
        return true;
    }

    public static bool TryParseTemperature(string? raw, double maxBound, out double? temperature, out string error)
    {
        temperature = null;
        error = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true; // provider default
        }

        // Invariant culture makes "0.7" valid and "0,7" invalid whatever the machine's locale;
        // exponents such as "1e0" are accepted.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
        {
            error = $"temperature must be a number, got '{raw}'";
            return false;
        }

        // double.TryParse accepts "NaN" and "Infinity", which the IsFinite test turns away; both
        // bounds are inclusive.
        if (!double.IsFinite(t) || t < 0 || t > maxBound)
        {
            error = $"temperature must be between 0 and {maxBound.ToString(CultureInfo.InvariantCulture)}, got '{raw}'";
            return false;
        }

        temperature = t;
        return true;
    }

    public static bool TryParseMaxTokens(string? raw, out int? maxTokens, out string error)
    {
        maxTokens = null;
        error = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // Rejects zero, negatives and values beyond int range, on which TryParse fails;
        // NumberStyles.Integer allows surrounding whitespace and a leading sign.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 1)
        {
            error = $"maxTokens must be a positive integer, got '{raw}'";
            return false;
        }

        maxTokens = n;
        return true;
    }

    public static bool TryParseTimeout(string? raw, out int seconds, out string error)
    {
        error = "";
        var effective = string.IsNullOrWhiteSpace(raw) ? "120" : raw;
        if (!int.TryParse(effective, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
        {
            error = $"timeoutSeconds must be a non-negative integer, got '{effective}'";
            return false;
        }

        // The timeout is passed on as milliseconds in an int; keep seconds * 1000 from overflowing.
        if (seconds > int.MaxValue / 1000)
        {
            // The largest accepted value is 2147483; 2147484 seconds would be 2147484000 ms, above
            // int.MaxValue of 2147483647.
            error = $"timeoutSeconds too large (max {int.MaxValue / 1000})";
            return false;
        }

        return true;
    }

    public static bool TryValidateJsonSchema(string? raw, out string? schema, out string error)
    {
        schema = null;
        error = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        try
        {
            // Only checks that the text is a JSON object: "[]" or "true" parse but are rejected,
            // and the original text, not a reformatted copy, is returned.
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                error = "jsonSchema must be a JSON object";
                return false;
            }
        }
        catch (JsonException)
        {
            error = "jsonSchema is not valid JSON";
            return false;
        }

        schema = raw;
        return true;
    }

    public static bool TryParseBool(string? raw, string name, out bool value, out string error)
    {
        error = "";
        // Null means false; bool.TryParse ignores case, so "True" works but "yes" or "1" do not.
        var e = (raw ?? "false").Trim();
        if (!bool.TryParse(e, out value))
        {
            error = $"{name} must be 'true' or 'false', got '{e}'";
            return false;
        }

        return true;
    }

    // 'Name: Value' per line, denylist + token-name validation, control-char rejection.
    public static bool TryParseHeaders(string? raw, out List<(string Name, string Value)> headers, out string error)
    {
        // Null or empty text yields an empty list, and text made only of blank lines also succeeds
        // with none.
        headers = [];
        error = "";
        if (string.IsNullOrEmpty(raw))
        {
            return true;
        }

        foreach (var line in SplitNonBlankLines(raw))
        {
            // The first colon splits the line, so "X-Trace: a:b" gives the value "a:b".
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                error = $"invalid header (expected 'Name: Value'): '{line}'";
                return false;
            }

            var name = line[..colon].Trim();
            if (name.Length == 0)
            {
                error = $"invalid header (empty name): '{line}'";
                return false;
            }

            if (!IsToken(name))
            {
                error = $"invalid header name '{name}' (must be an RFC token)";
                return false;
            }

            if (DeniedHeaders.Contains(name))
            {
                error = $"header '{name}' is not allowed; use credentialRef for secrets (headers are stored in plaintext)";
                return false;
            }

            var value = line[(colon + 1)..].Trim();
            // Lines are split only on \n, so a lone \r can still sit inside a value and is caught
            // here along with NUL.
            if (value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            {
                error = $"invalid header value for '{name}' (control characters)";
                return false;
            }

            headers.Add((name, value));
        }

        return true;
    }

    // Run the provider call, mapping LlmException to a redacted failure and detecting the
    // timeout case. On a structured-output request, the completion must be valid JSON;
    // the trimmed completion goes on the json output port.
    public static async Task<NodeResult> CompleteAsync(
        ILlmClient client, LlmRequest request, bool hasEffectiveSchema, string? apiKey,
        int timeoutSeconds, CancellationToken ct)
    {
        // Only LlmException is caught; cancellation and any other exception propagate to the
        // caller.
        LlmResponse response;
        try
        {
            response = await client.CompleteAsync(request, ct).ConfigureAwait(false);
        }
        catch (LlmException ex)
        {
            return NodeResult.Failure(CredentialSupport.Redact(ex.Message, apiKey));
        }

        // Checked before the text is read, so a timed-out response yields a failure whatever text
        // it holds.
        if (response.TimedOut)
        {
            return NodeResult.Failure($"request timed out after {timeoutSeconds}s");
        }

        // A null completion becomes an empty string, which still succeeds when no schema applies
        // but fails JSON extraction when one does.
        var text = response.Text ?? "";
        var outputs = new Dictionary<string, object?> { ["text"] = text };
        if (hasEffectiveSchema)
        {
            if (!TryExtractJson(text, out var json))
            {
                return NodeResult.Failure("structured output requested but the completion was not valid JSON");
            }

            outputs["json"] = json;
        }

        return NodeResult.Success(outputs);
    }

    // Strict parse of the (trimmed, BOM-less) whole completion; prose or code fences
    // around the JSON are not accepted.
    public static bool TryExtractJson(string text, out string json)
    {
        json = "";
        // The mark is removed before Trim, and only one of them; fenced or prose-wrapped JSON such
        // as "```json {}```" fails because the whole string must parse.
        var stripped = text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        stripped = stripped.Trim();

        if (stripped.Length == 0)
        {
            return false;
        }

        try
        {
            // The document is parsed only to validate; the trimmed text itself is returned, and
            // trailing content such as "{} ok" makes Parse throw.
            using var doc = JsonDocument.Parse(stripped);
            json = stripped;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// CRLF is folded to LF first so Windows line endings don't leave \r on each line; blank lines
    /// are dropped.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text) =>
        [.. text.Replace("\r\n", "\n").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l))];

    private static bool IsToken(string name)
    {
        foreach (var c in name)
        {
            // Allowed characters are ASCII letters, digits and the RFC token punctuation, so a
            // name with a space or a non-ASCII letter is refused.
            if (!char.IsAsciiLetterOrDigit(c) && !"!#$%&'*+-.^_`|~".Contains(c))
            {
                return false;
            }
        }

        return true;
    }
}
