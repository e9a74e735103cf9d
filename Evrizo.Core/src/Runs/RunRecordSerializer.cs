using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evrizo.Core.Runs;

/// <summary>
/// Reads and writes the run record — the human-readable JSON document a run produces.
///
/// The run record is <b>never evaluated</b>: this type only parses JSON into a <see cref="RunRecord"/>
/// and writes it back out deterministically. The embedded <c>startedAt</c> is taken from the record
/// as is, so the output is a pure function of the record passed in.
///
/// <para><b>Format:</b> JSON, two-space indent, <c>LF</c> line endings and a terminal newline,
/// camel-cased property names, null properties omitted. A run record is a generated artifact, so it is
/// simply re-serialized with no attempt to preserve any hand formatting — Deserialize + Serialize are not
/// a strict round-trip. Determinism, by contrast, holds: the same <see cref="RunRecord"/> produces a
/// byte-identical document every time (<c>NodeStatuses</c> is written as an ordinal-sorted dictionary;
/// <c>PortValues</c> is ordered by NodeId then Port, ordinal; <c>SkippedNodeIds</c> is ordered ordinally).
/// </para>
/// </summary>
public sealed class RunRecordSerializer
{
    /// <summary>
    /// Written into every document and required to match exactly on read.
    /// </summary>
    public const string SchemaVersion = "0.1";

    /// <summary>
    /// Shared static options; System.Text.Json caches metadata per options instance, so one
    /// instance is reused.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IndentCharacter = ' ',
        IndentSize = 2,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Serialize(RunRecord r)
    {
        var dto = new RunDto
        {
            SchemaVersion = SchemaVersion,
            RunId = r.RunId,
            FlowId = r.FlowId,
            FlowName = r.FlowName,
            FlowPath = r.FlowPath,
            Status = r.Status,
            StartedAt = r.StartedAt,
            ElapsedMs = r.ElapsedMs,
            NodeStatuses = new SortedDictionary<string, string>(
                r.NodeStatuses.ToDictionary(kv => kv.Key, kv => kv.Value),
                StringComparer.Ordinal),
            PortValues = r.PortValues
                .OrderBy(e => e.NodeId, StringComparer.Ordinal)
                .ThenBy(e => e.Port, StringComparer.Ordinal)
                .Select(e => new PortValueDto { NodeId = e.NodeId, Port = e.Port, Value = PortValuePayload.Encode(e.Value) })
                .ToList(),
            FailedNodeId = r.FailedNodeId,
            Failures = r.Failures?
                .Select(f => new FailureDto { NodeId = f.NodeId, Error = f.Error })
                .ToList(),
            SkippedNodeIds = r.SkippedNodeIds is { Count: > 0 } skipped
                ? skipped.OrderBy(s => s, StringComparer.Ordinal).ToList()
                : null,
            Error = r.Error,
            Result = r.HasResult ? PortValuePayload.Encode(r.Result) : null,
            HasResult = r.HasResult ? true : null,
        };

        // The serializer ends without a newline; the added "\n" gives the terminal LF the format
        // requires.
        return JsonSerializer.Serialize(dto, Options) + "\n";
    }

    /// <summary>
    /// Validates only the shape of <paramref name="json"/> and materializes a <see cref="RunRecord"/> —
    /// the document is never evaluated or executed. Throws <see cref="RunFormatException"/> on malformed
    /// JSON, an empty document, a missing/empty <c>schemaVersion</c>, a <c>schemaVersion</c> that isn't
    /// <see cref="SchemaVersion"/> (no migrations are wired yet), or a missing/empty <c>runId</c>.
    /// Other absent fields fall back to defaults: a missing status reads as <c>"failed"</c>, missing
    /// node statuses and port values become empty collections.
    /// </summary>
    public RunRecord Deserialize(string json)
    {
        RunDto? dto;
        try
        {
            // A JSON literal null deserializes to null without throwing, so it is reported as an
            // empty document below.
            dto = JsonSerializer.Deserialize<RunDto>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new RunFormatException("malformed JSON: " + ex.Message, ex);
        }

        if (dto is null)
            throw new RunFormatException("document is empty.");

        if (string.IsNullOrWhiteSpace(dto.SchemaVersion))
            throw new RunFormatException("missing 'schemaVersion'.");
        // Exact ordinal match, so "0.1.0" or "0.10" are rejected the same as any other version.
        if (dto.SchemaVersion != SchemaVersion)
            throw new RunFormatException($"unsupported schemaVersion '{dto.SchemaVersion}' (this build expects '{SchemaVersion}').");
        if (string.IsNullOrWhiteSpace(dto.RunId))
            throw new RunFormatException("missing run 'runId'.");

        return new RunRecord(
            RunId: dto.RunId,
            FlowId: dto.FlowId,
            FlowName: dto.FlowName,
            FlowPath: dto.FlowPath,
            Status: dto.Status ?? "failed",
            StartedAt: dto.StartedAt,
            ElapsedMs: dto.ElapsedMs,
            NodeStatuses: dto.NodeStatuses ?? new SortedDictionary<string, string>(StringComparer.Ordinal),
            PortValues: (dto.PortValues ?? new List<PortValueDto>())
                .Select(p => new PortValueEntry(p.NodeId, p.Port, PortValuePayload.Decode(p.Value)))
                .ToList(),
            FailedNodeId: dto.FailedNodeId,
            Failures: dto.Failures?
                .Select(f => new NodeFailureEntry(f.NodeId, f.Error))
                .ToList(),
            SkippedNodeIds: dto.SkippedNodeIds,
            Error: dto.Error,
            Result: dto.HasResult == true ? PortValuePayload.Decode(dto.Result) : null,
            HasResult: dto.HasResult == true);
    }

    private sealed record RunDto
    {
        [JsonPropertyOrder(0)] public string? SchemaVersion { get; init; }
        [JsonPropertyOrder(1)] public string? RunId { get; init; }
        [JsonPropertyOrder(2)] public string? FlowId { get; init; }
        [JsonPropertyOrder(3)] public string? FlowName { get; init; }
        [JsonPropertyOrder(4)] public string? FlowPath { get; init; }
        [JsonPropertyOrder(5)] public string? Status { get; init; }
        [JsonPropertyOrder(6)] public DateTimeOffset StartedAt { get; init; }
        /// <summary>
        /// Non-nullable as well: a missing elapsedMs reads as 0.
        /// </summary>
        [JsonPropertyOrder(7)] public long ElapsedMs { get; init; }
        /// <summary>
        /// Non-nullable, so a document without startedAt reads as default(DateTimeOffset) rather
        /// than failing the load.
        /// </summary>
        [JsonPropertyOrder(8)] public SortedDictionary<string, string>? NodeStatuses { get; init; }
        [JsonPropertyOrder(9)] public List<PortValueDto>? PortValues { get; init; }
        [JsonPropertyOrder(10)] public string? FailedNodeId { get; init; }
        [JsonPropertyOrder(11)] public List<FailureDto>? Failures { get; init; }
        [JsonPropertyOrder(12)] public List<string>? SkippedNodeIds { get; init; }
        [JsonPropertyOrder(13)] public string? Error { get; init; }
        [JsonPropertyOrder(14)] public JsonNode? Result { get; init; }
        [JsonPropertyOrder(15)] public bool? HasResult { get; init; }
    }

    private sealed record PortValueDto
    {
        [JsonPropertyOrder(0)] public required string NodeId { get; init; }
        [JsonPropertyOrder(1)] public required string Port { get; init; }
        [JsonPropertyOrder(2)] public JsonNode? Value { get; init; }
    }

    private sealed record FailureDto
    {
        [JsonPropertyOrder(0)] public required string NodeId { get; init; }
        [JsonPropertyOrder(1)] public required string Error { get; init; }
    }
}
