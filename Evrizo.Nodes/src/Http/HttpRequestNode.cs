using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Http;

/// <summary>
/// <c>http.request</c> — issue an HTTP request (GET/POST/PUT/…) to a URL with optional headers and body.
/// Status 2xx outputs the status, (decoded) response body, the headers, and parsed JSON when applicable;
/// anything else fails unless FailOnError is false. Transport is the injected <see cref="IHttpClient"/> —
/// no socket I/O here.
/// </summary>
public sealed class HttpRequestNode : INode
{
    /// <summary>
    /// Shared transport handed in by the factory; every instance built by one factory sends through
    /// the same client.
    /// </summary>
    private readonly IHttpClient _httpClient;

    public HttpRequestNode(IHttpClient httpClient)
    {
        _httpClient = httpClient;
        Descriptor = new NodeDescriptor(
            "http.request",
            "HTTP Request",
            "Issues an HTTP request (GET/POST/…) to a URL with headers and an optional body; outputs status, body, headers, and parsed JSON when the response body is JSON.",
            "Http",
            "http");

        // The body and query input ports are optional; when wired they replace the matching inline
        // parameter through WiredOrParam.
        Inputs =
        [
            new PortDescriptor("body", PortKind.Data, false, 1, false, 0),
            new PortDescriptor("query", PortKind.Data, false, 1, false, 0),
        ];
        // Body is the only output with the last descriptor value set to 1, unlike status, headers
        // and json.
        Outputs =
        [
            new PortDescriptor("status", PortKind.Data, true, 1, false, 0),
            new PortDescriptor("body", PortKind.Data, true, 1, false, 1),
            new PortDescriptor("headers", PortKind.Data, true, 1, false, 0),
            new PortDescriptor("json", PortKind.Data, false, 1, false, 0),
        ];

        Parameters =
        [
            new ParameterDescriptor("url", PortKind.Data, IsDataValueParameter: true,
                DefaultValue: null, Label: "URL", Description: null, Editor: ParameterEditor.Text),
            new ParameterDescriptor("method", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: "GET", Label: "Method", Description: null, Editor: ParameterEditor.Dropdown,
                Options: ["GET", "POST", "PUT", "DELETE", "PATCH"]),
            new ParameterDescriptor("query", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: null, Label: "Query parameters",
                Description: "Optional 'name=value' pairs, one per line; URL-encoded and appended to the URL. Overridden by the query input port when wired.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("headers", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: null, Label: "Headers",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("body", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: null, Label: "Body",
                Description: "Optional request body. Overridden by the body input port when wired.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("responseEncoding", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: "utf-8", Label: "Response encoding", Editor: ParameterEditor.Text),
            new ParameterDescriptor("timeoutSeconds", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: "0", Label: "Timeout (s)", Editor: ParameterEditor.Number),
            new ParameterDescriptor("maxResponseMb", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: "10", Label: "Max response (MB)", Editor: ParameterEditor.Number),
            new ParameterDescriptor("failOnError", PortKind.Data, IsDataValueParameter: false,
                DefaultValue: "true", Label: "Fail on error", Editor: ParameterEditor.Bool),
        ];
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>
    /// Accepts HEAD although the method combo offers only five choices, and matches
    /// case-insensitively, so "get" passes and is upper-cased below.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.OrdinalIgnoreCase)
    {
        "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD",
    };

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // ----- 1. Validation -----
        var rawUrl = input.Param("url");
        if (string.IsNullOrWhiteSpace(rawUrl))
            return NodeResult.Failure("url is required");
        // The scheme check runs on the raw URL before query pairs are appended, so the appended
        // text never changes what is validated here.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return NodeResult.Failure($"url must be an absolute http/https URL, got '{rawUrl}'");

        // query: wired input overrides the inline 'name=value' param. Each is encoded and appended to the URL.
        if (!TryBuildQuery(input.WiredOrParam("query"), out var queryPairs, out var qErr))
            return NodeResult.Failure(qErr);
        // The query is appended to the raw string rather than to the parsed Uri, so the URL keeps
        // the text the user wrote.
        var url = AppendQuery(rawUrl, queryPairs);

        var methodRaw = (input.Param("method") ?? "GET").Trim();
        if (!Methods.Contains(methodRaw))
            return NodeResult.Failure($"method must be one of GET, POST, PUT, PATCH, DELETE, HEAD, got '{methodRaw}'");
        // Normalise only after the set lookup; the transport always receives upper-case, e.g. "
        // patch " becomes "PATCH".
        var method = methodRaw.ToUpperInvariant();

        // Lower-cased before comparison so "UTF-8" and "Base64" are accepted; the same normalised
        // value picks decoding and JSON extraction below.
        var encPref = (input.Param("responseEncoding") ?? "utf-8").Trim().ToLowerInvariant();
        if (encPref is not ("utf-8" or "base64"))
            return NodeResult.Failure($"responseEncoding must be 'utf-8' or 'base64', got '{encPref}'");

        if (!HttpSupport.TryParseTimeoutSeconds(input.Param("timeoutSeconds"), out var timeoutSeconds, out var tErr))
            return NodeResult.Failure(tErr);
        if (!HttpSupport.TryParseMaxResponseMb(input.Param("maxResponseMb"), out var maxResponseMb, out var mErr))
            return NodeResult.Failure(mErr);
        // Cast to long before multiplying; the ceiling of 1024 MB gives 1073741824 bytes, which an
        // int multiply would overflow.
        var maxResponseBytes = (long)maxResponseMb * 1024L * 1024L;

        if (!HttpSupport.TryParseBoolParam(input.Param("failOnError"), "failOnError", fallback: true, out var failOnError, out var fErr))
            return NodeResult.Failure(fErr);

        if (!HttpSupport.TryParseHeaders(input.Param("headers"), out var headers, out var hdrErr))
            return NodeResult.Failure(hdrErr);

        var bodyRaw = input.WiredOrParam("body");
        // An empty wired or inline body is sent as no body at all, never as a zero-length body.
        string? body = string.IsNullOrEmpty(bodyRaw) ? null : bodyRaw;

        var request = new HttpRequest(
            Method: method,
            Url: url,
            Headers: headers,
            Body: body,
            TimeoutMs: timeoutSeconds * 1000,
            MaxResponseBytes: maxResponseBytes);

        // ----- 2. Send (transport is injected; we depend only on IHttpClient) -----
        HttpResponse response;
        try
        {
            // Only HttpTransportException is turned into a failure; cancellation and any other
            // exception propagate to the caller.
            response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpTransportException ex)
        {
            return NodeResult.Failure($"request failed: {ex.Message}");
        }

        // ----- 3. Map the outcome -----
        // Timeout is a failure even with FailOnError=false — the result would be garbage.
        if (response.TimedOut)
            return NodeResult.Failure($"request timed out after {timeoutSeconds}s");

        // A truncated body is a failure even with failOnError off, because outputs would hold a
        // partial body.
        if (response.BodyTruncated)
            return NodeResult.Failure($"response too large (max {maxResponseMb} MB)");

        string bodyText = encPref == "base64"
            ? Convert.ToBase64String(response.Body)
            : HttpSupport.DecodeUtf8(response.Body);

        int status = response.StatusCode;
        // Only 200–299 count as success; 1xx and 3xx responses reaching here are treated as
        // errors.
        bool isSuccess = status >= 200 && status <= 299;

        // 2xx outputs always populate, regardless of FailOnError.
        if (failOnError && !isSuccess)
            return NodeResult.Failure(HttpSupport.FailureMessage(response.StatusCode, bodyText));

        var outs = new Dictionary<string, object?>();
        outs["status"] = status.ToString(System.Globalization.CultureInfo.InvariantCulture);
        outs["body"] = bodyText;
        outs["headers"] = HttpSupport.FormatHeaders(response.Headers);

        // json is extracted only for a UTF-8 response with a valid JSON root token; otherwise it is simply
        // absent and no warning is emitted.
        if (encPref == "utf-8" && HttpSupport.TryExtractJson(bodyText, out var json))
            outs["json"] = json;

        // With failOnError off a non-2xx response still succeeds, with outputs populated and the
        // status summary added as a warning.
        return isSuccess
            ? NodeResult.Success(outs)
            : NodeResult.Success(outs) with { Warnings = [HttpSupport.StatusSummary(response.StatusCode)] };
    }

    /// <summary>
    /// Parse the newline-delimited <c>name=value</c> query pairs and return them RFC 3986 URL-encoded. Blank
    /// lines are skipped; a missing <c>=</c> encodes the whole line as a key with no value; the value (if any)
    /// is encoded too; an empty name fails. An empty/blank input yields an empty string (nothing appended).
    /// </summary>
    private static bool TryBuildQuery(string? raw, out string encoded, out string error)
    {
        // Outputs start empty so an early true return on empty input appends nothing.
        encoded = "";
        error = "";
        if (string.IsNullOrEmpty(raw))
            return true;

        var parts = new List<string>();
        foreach (var line in HttpSupport.SplitNonBlankLines(raw))
        {
            int eq = line.IndexOf('=');
            // Only the first '=' splits, so "a=b=c" gives name "a" and value "b=c".
            var name = (eq < 0 ? line : line[..eq]).Trim();
            if (name.Length == 0)
            {
                error = $"invalid query parameter (empty name): '{line}'";
                return false;
            }
            // A line without '=' becomes a bare key, e.g. "flag" gives "flag"; "x = 1 2" gives
            // "x=1%202".
            var part = eq < 0
                ? Uri.EscapeDataString(name)
                : Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(line[(eq + 1)..].Trim());
            parts.Add(part);
        }
        encoded = string.Join("&", parts);
        return true;
    }

    /// <summary>Append <paramref name="encodedQuery"/> to <paramref name="url"/> as <c>?</c> (or <c>&amp;</c> if
    /// the URL already has a query), before any fragment. Returns the URL unchanged when the query is empty.</summary>
    private static string AppendQuery(string url, string encodedQuery)
    {
        if (encodedQuery.Length == 0)
            return url;
        // If the URL has a fragment, the query belongs before it.
        int hash = url.IndexOf('#');
        var head = hash < 0 ? url : url[..hash];
        var frag = hash < 0 ? "" : url[hash..];
        var sep = !head.Contains('?') ? "?" : head.EndsWith('?') || head.EndsWith('&') ? "" : "&";
        return head + sep + encodedQuery + frag;
    }
}
