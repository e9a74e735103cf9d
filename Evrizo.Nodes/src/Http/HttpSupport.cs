using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Evrizo.Nodes.Http;

/// <summary>
/// Pure helpers for <c>http.request</c>: timeout/size/bool/header parsing, UTF-8 text decode, JSON
/// extraction, and the failure body-tail. No I/O, no transport.
/// </summary>
internal static class HttpSupport
{
    /// <summary>Hard ceiling for <c>TimeoutSeconds</c>, so the value in milliseconds still fits in an <c>int</c>.</summary>
    private const int MaxTimeoutSeconds = 2147483; // int.MaxValue / 1000

    /// <summary>
    /// RFC 7230 tchar punctuation accepted in header names alongside ASCII letters and digits.
    /// </summary>
    private const string TokenPunct = "!#$%&'*+-.^_`|~";

    /// <summary>
    /// Conservative ceiling for <c>MaxResponseMb</c> — 1 GB. Chosen so a pathological value can never request
    /// more than a gigabyte of buffer; 10 MB is the default.
    /// </summary>
    private const int MaxResponseMbCeiling = 1024;

    /// <summary>
    /// throwOnInvalidBytes false makes malformed bytes decode to replacement characters instead of
    /// throwing.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

    /// <summary>
    /// Parse a non-negative integer seconds value. <c>null</c> is treated as <c>"0"</c>; negative values fail;
    /// non-numeric strings fail; anything above <see cref="MaxTimeoutSeconds"/> fails to avoid overflow when
    /// converted to milliseconds.
    /// </summary>
    public static bool TryParseTimeoutSeconds(string? raw, out int seconds, out string error)
    {
        error = "";
        var s = raw ?? "0";
        // Integer style allows leading and trailing whitespace and a sign, so "-0" parses to 0 and
        // is accepted.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
        {
            error = $"timeoutSeconds must be a non-negative integer, got '{s}'";
            return false;
        }
        // The ceiling keeps seconds * 1000 within an int for the request's TimeoutMs.
        if (seconds > MaxTimeoutSeconds)
        {
            error = $"timeoutSeconds too large (max {MaxTimeoutSeconds})";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parse the response-size cap in MB. <c>null</c> → 10. Range-checked between 1 and
    /// <see cref="MaxResponseMbCeiling"/>.
    /// </summary>
    public static bool TryParseMaxResponseMb(string? raw, out int maxMb, out string error)
    {
        error = "";
        var s = raw ?? "10";
        // A blank string is not null, so an empty parameter fails here rather than defaulting to
        // 10.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxMb)
            || maxMb < 1 || maxMb > MaxResponseMbCeiling)
        {
            error = $"maxResponseMb must be an integer between 1 and {MaxResponseMbCeiling}, got '{s}'";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parse a bool-shaped param with a default when <c>null</c>. <c>TryParseBoolParam(raw, "failOnError", true,
    /// out b)</c> maps <c>null</c> → <c>true</c> and any value that isn't a clean <c>bool.TryParse</c> result to
    /// <c>false</c> + error.
    /// </summary>
    public static bool TryParseBoolParam(string? raw, string name, bool fallback, out bool value, out string error)
    {
        error = "";
        // Only null takes the fallback; a blank string trims to "" and fails bool.TryParse.
        var s = (raw ?? (fallback ? "true" : "false")).Trim();
        if (!bool.TryParse(s, out value))
        {
            error = $"{name} must be 'true' or 'false', got '{s}'";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parse a headers param: one <c>Name: Value</c> per line. Blank lines ignored. Each line splits at the
    /// <b>first</b> <c>:</c>; the name and value are each trimmed. Name must be a valid token (RFC 7230 tchar);
    /// value must not contain <c>CR</c>/<c>LF</c> or null. <c>Content-Length</c> (either case) is rejected
    /// because the transport manages its own framing.
    /// Returns an ordered list of pairs (duplicates preserved).
    /// </summary>
    public static bool TryParseHeaders(string? raw, out List<(string Name, string Value)> headers, out string error)
    {
        headers = new List<(string, string)>();
        error = "";
        if (string.IsNullOrEmpty(raw)) return true;

        foreach (var line in SplitNonBlankLines(raw))
        {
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
            // Rejected because the transport frames the body; a user value could disagree with the
            // bytes sent.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                error = "Content-Length is managed automatically and must not be set";
                return false;
            }
            var value = line[(colon + 1)..].Trim();
            // CR, LF or NUL in a value could split the header line when it is written out, so any
            // of them is rejected.
            if (value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                error = $"invalid header value for '{name}' (control characters)";
                return false;
            }
            // Duplicate names are kept in order, so two "Accept" lines send two headers.
            headers.Add((name, value));
        }
        return true;
    }

    /// <summary>
    /// Split a multi-line text blob into non-blank lines, tolerating both <c>\n</c> and <c>\r\n</c> line
    /// endings. Blank-only lines are dropped; lines with leading/trailing whitespace are preserved by this
    /// helper — callers trim if they want to.
    /// </summary>
    public static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

    /// <summary>
    /// RFC 7230 tchar test: <c>A-Z a-z 0-9</c> and <c>!#$%&amp;'*+-.^_`|~</c>.
    /// </summary>
    public static bool IsToken(string name)
    {
        foreach (var c in name)
        {
            // IsAsciiLetterOrDigit excludes non-ASCII letters that char.IsLetterOrDigit would
            // accept.
            if (!char.IsAsciiLetterOrDigit(c) && !TokenPunct.Contains(c))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Decode a byte array as UTF-8 (invalid sequences are replaced, not thrown) and strip a decoded
    /// <c>\uFEFF</c> BOM character at position 0.
    /// </summary>
    public static string DecodeUtf8(byte[] bytes)
    {
        var text = Utf8NoBom.GetString(bytes);
        // The decoder never strips the BOM itself, so a leading U+FEFF is removed here.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    /// <summary>
    /// Build the <c>headers</c> output from a response's native ordered list: one <c>"Name: Value"</c> per
    /// line, <b>duplicates preserved</b>. Empty list → empty string.
    /// </summary>
    public static string FormatHeaders(IReadOnlyList<(string Name, string Value)> headers)
    {
        return string.Join("\n", headers.Select(h => $"{h.Name}: {h.Value}"));
    }

    /// <summary>
    /// Return the decoded body (with any leading BOM stripped and whitespace trimmed) when it parses as a
    /// non-empty JSON document — i.e. a root token is present. Comments are not allowed by the parser's default
    /// settings, so <c>/* … */</c> prefixes are rejected as invalid.
    /// </summary>
    public static bool TryExtractJson(string rawBody, out string json)
    {
        // The BOM check repeats DecodeUtf8's stripping so this method also works on text not
        // produced by it.
        var trimmed = rawBody.StartsWith('\uFEFF') ? rawBody[1..] : rawBody;
        trimmed = trimmed.Trim();
        json = "";
        if (trimmed.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            // The trimmed source text is returned, not a re-serialised form, so formatting and key
            // order are kept.
            json = trimmed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The fixed status-line summary used in both the non-2xx warning and the failure message.</summary>
    public static string StatusSummary(int statusCode) => $"request failed with status {statusCode}";

    /// <summary>
    /// Build the failure message: status summary on the first line, then (if non-empty) a separator
    /// line and the <b>last</b> 2000 chars of the decoded body.
    /// </summary>
    public static string FailureMessage(int statusCode, string body)
    {
        // Takes the end of the body, where error detail often sits; a 5000-char body keeps chars
        // 3000–4999.
        var tail = body.Length <= BodyTailChars ? body : body[^BodyTailChars..];
        return string.IsNullOrEmpty(tail)
            ? StatusSummary(statusCode)
            : $"{StatusSummary(statusCode)}\n--- body (tail) ---\n{tail}";
    }

    /// <summary>Maximum decoded-body tail length embedded in a failure message.</summary>
    private const int BodyTailChars = 2000;
}
