/*
 * Sends one JSON API request per execution and turns the response into node outputs. The
 * constructor only declares the descriptor, ports and parameters. ExecuteAsync reads those same
 * parameter names and checks them in order, returning a failure on the first bad one before the
 * request is sent. TryBuildBody and ParsesAsJson build and check the body from the template and
 * query. The resolved secret is kept in a local so that transport errors, error bodies and the
 * JSON of a failed response pass through CredentialSupport.Redact before they reach run output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Http;

/// <summary>
/// Sends a query to an HTTP JSON API and exposes the API's answer. The query text is
/// substituted into a JSON body template, so the request body is fully built before the
/// request is sent. Credential-based auth is optional.
/// </summary>
public sealed class ApiQueryNode : INode
{
    /// <summary>
    /// Compared case-insensitively, so "post" passes the check and is upper-cased later; the
    /// entries match the method dropdown options.
    /// </summary>
    private static readonly HashSet<string> Methods = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "POST", "PUT", "PATCH",
    };

    // Request-header names that carry secrets; they must go through the auth credential
    // instead of the headers parameter.
    private static readonly HashSet<string> SecretBearingHeaders = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Proxy-Authorization", "Cookie",
        "X-API-Key", "api-key", "Ocp-Apim-Subscription-Key",
    };

    // The query arrives JSON-escaped, so its placeholder must sit inside a JSON string.
    private const string Placeholder = "{query}";

    /// <summary>
    /// Replaces the placeholder while the template is checked: it is valid JSON only when it lands
    /// inside quotes, because bare it is not a JSON value.
    /// </summary>
    private const string ProbeToken = "evrizo-template-probe";

    private readonly IHttpClient _httpClient;
    private readonly ICredentialStore _credentials;

    public ApiQueryNode(IHttpClient httpClient, ICredentialStore credentials)
    {
        _httpClient = httpClient;
        _credentials = credentials;

        Descriptor = new NodeDescriptor(
            "api.query", "API Query",
            "Substitutes the query text (JSON-escaped) into a JSON body template, sends it to an HTTP JSON API " +
            "with credential-based auth, and extracts one field from the JSON response.",
            "Http", "http");

        Inputs = new[]
        {
            new PortDescriptor("query", PortKind.Text),
        };

        Outputs = new[]
        {
            new PortDescriptor("result", PortKind.Text, true, 1, false, 1),
            new PortDescriptor("json", PortKind.Data, false),
            new PortDescriptor("status", PortKind.Text, true),
        };

        // Each name here must match the string passed to input.Param or input.WiredOrParam in
        // ExecuteAsync, or the value is never read.
        Parameters = new[]
        {
            new ParameterDescriptor("url", PortKind.Text, Required: true, Label: "URL",
                Description: "Absolute http/https endpoint of the JSON API.",
                Editor: ParameterEditor.Text),
            new ParameterDescriptor("method", PortKind.Text, Label: "Method", DefaultValue: "POST",
                Editor: ParameterEditor.Dropdown, Options: new[] { "POST", "PUT", "PATCH" }),
            new ParameterDescriptor("query", PortKind.Text, Required: false, Label: "Query",
                Description: "Text substituted into the body template. Overridden by the query input port when wired.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("bodyTemplate", PortKind.Text, Required: true, Label: "Body template",
                Description: "JSON body; every {query} occurrence is replaced with the JSON-escaped query text and " +
                    "must sit inside a JSON string, e.g. {\"query\": \"{query}\"}.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("extractPointer", PortKind.Text, Label: "Extract (JSON Pointer)",
                Description: "RFC 6901 pointer into the JSON response, e.g. /response or /data/0/text. " +
                    "Empty = the whole response body.",
                Editor: ParameterEditor.Text),
            new ParameterDescriptor("headers", PortKind.Text, Label: "Headers",
                Description: "Optional 'Name: Value' pairs, one per line. Non-secret headers only; " +
                    "secrets go via Auth header + Credential.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("authHeaderName", PortKind.Text, Label: "Auth header",
                Description: "Header that carries the secret, e.g. X-API-Key or Authorization. Empty = no auth header.",
                Editor: ParameterEditor.Text),
            new ParameterDescriptor("authPrefix", PortKind.Text, Label: "Auth value prefix",
                Description: "Literal prefix before the secret, e.g. 'Bearer '.",
                Editor: ParameterEditor.Text),
            new ParameterDescriptor("credentialRef", PortKind.Text, Label: "Credential",
                Description: "Stored credential name (or EVRIZO_CREDENTIAL_<NAME>). Required when Auth header is set.",
                Editor: ParameterEditor.Credential),
            new ParameterDescriptor("timeoutSeconds", PortKind.Text, Label: "Timeout (s)", DefaultValue: "0",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor("maxResponseMb", PortKind.Text, Label: "Max response (MB)", DefaultValue: "10",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor("failOnError", PortKind.Text, Label: "Fail on error", DefaultValue: "true",
                Editor: ParameterEditor.Bool),
        };
    }

    public NodeDescriptor Descriptor { get; }

    public IReadOnlyList<PortDescriptor> Inputs { get; }

    public IReadOnlyList<PortDescriptor> Outputs { get; }

    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>
    /// Validation runs from cheapest to costliest: URL, method, query, body, pointer, headers, auth
    /// and numeric limits are all settled before SendAsync. After the response, timeouts and
    /// truncation fail first, then the status code decides between failure, a warning result or
    /// pointer extraction.
    /// </summary>
    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        var url = input.Param("url");
        if (string.IsNullOrWhiteSpace(url))
        {
            return NodeResult.Failure("url is required");
        }

        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var parsedUrl)
            || (parsedUrl.Scheme != System.Uri.UriSchemeHttp && parsedUrl.Scheme != System.Uri.UriSchemeHttps))
        {
            return NodeResult.Failure($"url must be an absolute http/https URL, got '{url}'");
        }

        // A missing method falls back to POST; surrounding spaces are trimmed before the set
        // lookup.
        var methodText = (input.Param("method") ?? "POST").Trim();
        if (!Methods.Contains(methodText))
        {
            return NodeResult.Failure($"method must be one of POST, PUT, PATCH, got '{methodText}'");
        }

        // The set accepted any casing, so the request always carries an upper-case verb, e.g.
        // "patch" becomes "PATCH".
        var method = methodText.ToUpperInvariant();

        var query = input.WiredOrParam("query");
        if (string.IsNullOrWhiteSpace(query))
        {
            return NodeResult.Failure("query is required (wire the query input or set the parameter)");
        }

        var bodyTemplate = input.Param("bodyTemplate");
        if (string.IsNullOrWhiteSpace(bodyTemplate))
        {
            return NodeResult.Failure("bodyTemplate is required");
        }

        // The body is fully built and checked here, so a broken template fails before headers or
        // credentials are looked at.
        if (!TryBuildBody(bodyTemplate, query, out var body, out var bodyError))
        {
            return NodeResult.Failure(bodyError);
        }

        // Validate the pointer before any side effect: a typo must not spend an API call.
        var pointer = input.Param("extractPointer") ?? "";
        // An empty pointer skips validation; later it selects the whole response body.
        if (pointer.Length > 0 && !JsonPointer.IsValid(pointer, out var pointerError))
        {
            return NodeResult.Failure(pointerError);
        }

        if (!HttpSupport.TryParseHeaders(input.Param("headers"), out var headers, out var headersError))
        {
            return NodeResult.Failure(headersError);
        }

        // The set's comparer is case-insensitive, so "authorization" or "COOKIE" is rejected just
        // like the listed spelling.
        foreach (var header in headers)
        {
            var name = header.Name;
            if (SecretBearingHeaders.Contains(name))
            {
                return NodeResult.Failure(
                    $"header '{name}' is not allowed in headers (stored in plaintext); use authHeaderName + credentialRef");
            }
        }

        // Credential-based auth: optional, but when a credential is set the auth header is
        // required alongside it, and vice versa - a set-but-ignored credential is a contradiction.
        var authHeaderName = (input.Param("authHeaderName") ?? "").Trim();
        var credentialRef = (input.Param("credentialRef") ?? "").Trim();
        string? secret = null;
        // The checks below run in a fixed order: header name shape, reserved names, clash with
        // user headers, credential presence, then resolution, so the credential store is only
        // consulted once the header itself is acceptable.
        if (authHeaderName.Length > 0)
        {
            if (!HttpSupport.IsToken(authHeaderName))
            {
                return NodeResult.Failure(
                    $"authHeaderName '{authHeaderName}' is not a valid header name (must be an RFC token)");
            }

            if (authHeaderName.Equals("Content-Length", System.StringComparison.OrdinalIgnoreCase))
            {
                return NodeResult.Failure("Content-Length is managed automatically and must not be set");
            }

            // Content-Type is NOT an auth header. A credential stored on it would be attached as
            // the request Content-Type, overriding the node's JSON default.
            if (authHeaderName.Equals("Content-Type", System.StringComparison.OrdinalIgnoreCase))
            {
                return NodeResult.Failure(
                    "authHeaderName must be an authentication header; 'Content-Type' is not allowed");
            }

            // Rejecting the clash here means the auth header added below is the only one with this
            // name that comes from the user's headers.
            if (headers.Any(h => h.Name.Equals(authHeaderName, System.StringComparison.OrdinalIgnoreCase)))
            {
                return NodeResult.Failure(
                    $"header '{authHeaderName}' is set both in headers and as authHeaderName; pick one");
            }

            if (credentialRef.Length == 0)
            {
                return NodeResult.Failure("credentialRef is required when authHeaderName is set");
            }

            // On success, secret holds the resolved value; it stays in scope so every later
            // failure path can redact it.
            if (!CredentialSupport.TryResolveKey(_credentials, credentialRef, out secret, out var keyError))
            {
                return NodeResult.Failure(keyError!);
            }

            var authPrefix = input.Param("authPrefix") ?? "";
            // The prefix is checked on its own first, so the check on authValue below can only be
            // triggered by the secret.
            if (authPrefix.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                return NodeResult.Failure("authPrefix contains control characters");
            }

            var authValue = authPrefix + secret;

            // A secret carrying control characters throws in the sender and is re-wrapped into
            // "request failed: ..." - which embeds the exception text and would leak the secret
            // into the run error unredacted.
            if (authValue.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                return NodeResult.Failure(
                    $"the credential for '{credentialRef}' contains control characters and cannot be sent as a header");
            }

            headers.Add((authHeaderName, authValue));
        }
        else if (credentialRef.Length > 0)
        {
            return NodeResult.Failure(
                "credentialRef is set but authHeaderName is empty; set authHeaderName to the header that should carry the secret");
        }

        // Content-Type defaults to JSON: the node always sends a JSON body.
        if (!headers.Any(h => h.Name.Equals("Content-Type", System.StringComparison.OrdinalIgnoreCase)))
        {
            headers.Add(("Content-Type", "application/json"));
        }

        if (!HttpSupport.TryParseTimeoutSeconds(input.Param("timeoutSeconds"), out var timeoutSeconds, out var timeoutError))
        {
            return NodeResult.Failure(timeoutError!);
        }

        if (!HttpSupport.TryParseMaxResponseMb(input.Param("maxResponseMb"), out var maxMb, out var maxMbError))
        {
            return NodeResult.Failure(maxMbError!);
        }

        if (!HttpSupport.TryParseBoolParam(input.Param("failOnError"), "failOnError", fallback: true, out var failOnError, out var failError))
        {
            return NodeResult.Failure(failError!);
        }

        // Timeout goes in milliseconds and the size cap in bytes; the long cast comes before the
        // multiplications, so e.g. 4096 MB gives 4294967296 bytes instead of overflowing int. The
        // default 10 MB gives 10485760.
        var request = new HttpRequest(
            method,
            url,
            headers,
            body,
            timeoutSeconds * 1000,
            (long)maxMb * 1024 * 1024);

        HttpResponse response;
        try
        {
            // Only HttpTransportException is turned into a node failure; other exceptions,
            // including cancellation through ct, propagate to the caller.
            response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpTransportException ex)
        {
            return NodeResult.Failure(CredentialSupport.Redact("request failed: " + ex.Message, secret));
        }

        // Timeout and truncation fail the node regardless of failOnError, since there is no
        // complete body to report.
        if (response.TimedOut)
        {
            return NodeResult.Failure($"request timed out after {timeoutSeconds}s");
        }

        if (response.BodyTruncated)
        {
            return NodeResult.Failure($"response too large (max {maxMb} MB)");
        }

        var bodyText = HttpSupport.DecodeUtf8(response.Body);
        // 2xx counts as success, e.g. 204 succeeds while 302 or 404 do not.
        var responseSucceeded = response.StatusCode is >= 200 and <= 299;
        if (!responseSucceeded && failOnError)
        {
            // Redacted because an echoed credential in an error body must not land in run output.
            return NodeResult.Failure(CredentialSupport.Redact(
                HttpSupport.FailureMessage(response.StatusCode, bodyText), secret));
        }

        // Status is always present in a successful result, formatted culture-independently, e.g.
        // "200".
        var outputs = new Dictionary<string, object?>
        {
            ["status"] = response.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        var jsonParsed = HttpSupport.TryExtractJson(bodyText, out var jsonText);
        if (jsonParsed)
        {
            // Present even for Extract = ""; "result" alone is the Extract value.
            outputs["json"] = responseSucceeded ? jsonText : CredentialSupport.Redact(jsonText!, secret);
        }

        // With failOnError off, a non-2xx response still succeeds: result is empty, json is kept
        // if it parsed, the pointer is not applied and the status summary is a warning.
        if (!responseSucceeded)
        {
            outputs["result"] = "";
            return NodeResult.Success(outputs) with
            {
                Warnings = new[] { HttpSupport.StatusSummary(response.StatusCode) },
            };
        }

        // Without a pointer the raw decoded text is returned even when it is not JSON.
        if (pointer.Length == 0)
        {
            outputs["result"] = bodyText;
            return NodeResult.Success(outputs);
        }

        if (!jsonParsed)
        {
            return NodeResult.Failure("extractPointer is set but the response body is not valid JSON");
        }

        // The document is disposed when the method returns, after Unwrap has read the resolved
        // element.
        using var doc = JsonDocument.Parse(jsonText!);
        if (!JsonPointer.TryResolve(doc.RootElement, pointer, out var node, out var failedAt))
        {
            return NodeResult.Failure($"extractPointer '{pointer}' did not match the response (failed at '{failedAt}')");
        }

        outputs["result"] = JsonExtraction.Unwrap(node);
        return NodeResult.Success(outputs);
    }

    /// <summary>
    /// Substitutes the JSON-escaped query into the template. Without a {query} placeholder the
    /// template is sent verbatim (validated as JSON). With one, it must sit inside a JSON
    /// string: the query is serialized as a JSON string and its surrounding quotes are
    /// stripped, so a query containing characters such as quotes can never break the body.
    /// </summary>
    private static bool TryBuildBody(string template, string query, out string? body, out string error)
    {
        // Outputs are reset first so every return path leaves them assigned.
        body = null;
        error = "";
        if (template.Contains(Placeholder, System.StringComparison.Ordinal))
        {
            // A template with the placeholder is tried twice on failure: e.g. {"q": {query}} fails
            // with the probe text but parses as {"q": 0}, so the placeholder was outside a string
            // and the more specific message is chosen.
            if (!ParsesAsJson(template.Replace(Placeholder, ProbeToken, System.StringComparison.Ordinal)))
            {
                error = ParsesAsJson(template.Replace(Placeholder, "0", System.StringComparison.Ordinal))
                    ? "bodyTemplate: {query} must be inside a JSON string"
                    : "bodyTemplate is not valid JSON";
                return false;
            }
        }
        else
        {
            if (!ParsesAsJson(template))
            {
                error = "bodyTemplate is not valid JSON";
                return false;
            }

            body = template;
            return true;
        }

        // Serializing the query yields a quoted JSON string; [1..^1] drops the outer quotes and
        // keeps the escapes, so He said "hi" becomes He said \"hi\" inside the template's own
        // quotes.
        var escaped = JsonSerializer.Serialize(query);
        var candidate = template.Replace(Placeholder, escaped[1..^1], System.StringComparison.Ordinal);
        // The final text is parsed again because it is exactly what will be sent.
        if (!ParsesAsJson(candidate))
        {
            error = "bodyTemplate did not produce valid JSON after substitution";
            return false;
        }

        body = candidate;
        return true;
    }

    /// <summary>
    /// Only JsonException is caught, which is what JsonDocument.Parse throws for malformed text.
    /// </summary>
    private static bool ParsesAsJson(string text)
    {
        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
