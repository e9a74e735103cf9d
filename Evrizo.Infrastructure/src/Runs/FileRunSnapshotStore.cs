/*
 * Persists each run in its own directory under runsRoot, as result.json from the serializer and
 * logs.jsonl with one JSON log line per row, and reads them back. Every path goes through
 * SafeRunId, so a run id must be a single plain file-name segment. Listing and port-value lookup
 * both go through GetAsync, so a directory without result.json is invisible to them.
 */
using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Runs;

namespace Evrizo.Infrastructure.Runs;

/// <summary>
/// File sink of run results and logs, kept under a caller-supplied root.
/// </summary>
public sealed class FileRunSnapshotStore(IFileSystem fs, RunRecordSerializer serializer, string runsRoot) : IRunSnapshotStore
{
    /// <summary>Reject any caller-supplied id that could escape the runs root before path combination.</summary>
    private static string SafeRunId(string runId)
    {
        // Blank ids, dot segments, separators, drive colons, rooted paths and invalid file-name
        // characters are all refused; for example "../x" and "a:b" throw RunFormatException.
        if (string.IsNullOrWhiteSpace(runId) || runId is "." or ".." ||
            runId.IndexOfAny(['/', '\\']) >= 0 ||
            runId.Contains(':') ||
            Path.IsPathRooted(runId) ||
            runId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new RunFormatException("invalid runId '" + runId + "'.");
        }

        return runId;
    }

    private string RunDir(string runId) => Path.Combine(runsRoot, SafeRunId(runId));
    private string ResultPath(string runId) => Path.Combine(RunDir(runId), "result.json");
    private string LogsPath(string runId) => Path.Combine(RunDir(runId), "logs.jsonl");

    // UTF-8 without BOM, byte-encoded explicitly.
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public async Task SaveAsync(RunRecord record, IReadOnlyList<LogLine> logs, CancellationToken ct)
    {
        // The directory is created first so both files can be written inside it; building the path
        // also validates the run id.
        fs.CreateDirectory(RunDir(record.RunId));

        // logs: concatenate lines joined INCLUDING a TRAILING newline (unconditional append('\n')).
        StringBuilder logBuilder = new();
        foreach (var line in logs)
        {
            logBuilder.Append(LogLineJson.Serialize(line)).Append('\n');
        }

        // Logs are written before the result, so a run becomes visible to GetAsync and ListAsync
        // only after its result.json is written.
        await fs.WriteNewFileAsync(LogsPath(record.RunId), Utf8NoBom.GetBytes(logBuilder.ToString()), ct)
            .ConfigureAwait(false);

        await fs.WriteNewFileAsync(ResultPath(record.RunId), Utf8NoBom.GetBytes(serializer.Serialize(record)), ct)
            .ConfigureAwait(false);
    }

    public async Task<RunRecord?> GetAsync(string runId, CancellationToken ct)
    {
        var path = ResultPath(runId);
        if (!fs.FileExists(path))
        {
            return null;
        }

        var bytes = await fs.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var text = Utf8NoBom.GetString(bytes);
        return serializer.Deserialize(text);
    }

    public async Task<IReadOnlyList<RunSummary>> ListAsync(CancellationToken ct)
    {
        var summaries = new List<RunSummary>();

        // Directories are visited in ordinal name order, so summaries come back sorted by
        // directory name.
        var dirs = fs.EnumerateDirectories(runsRoot).OrderBy(static d => d, StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            // Trimming a trailing separator first keeps GetFileName from returning an empty name.
            var runId = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
            var record = await GetAsync(runId, ct).ConfigureAwait(false);
            if (record is not null)
            {
                summaries.Add(new RunSummary(record.RunId, record.FlowName, record.Status,
                    record.StartedAt, record.ElapsedMs));
            }
        }

        return summaries;
    }

    public async Task<IReadOnlyList<LogLine>> GetLogsAsync(string runId, long sinceSeq, CancellationToken ct)
    {
        var path = LogsPath(runId);
        if (!fs.FileExists(path))
        {
            return Array.Empty<LogLine>();
        }

        var bytes = await fs.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        var text = Utf8NoBom.GetString(bytes);

        // Split by newlines; skip blank lines; skip malformed lines; skip seq <= sinceSeq.
        // (The chunk produced via append('\n') leaves a trailing empty split element that is skipped.)
        return text.Split('\n')
            .Select(LogLineJson.TryParse)
            .Where(l => l is not null && l.Seq > sinceSeq)
            .Select(l => l!)
            .ToList();
    }

    public async Task<IReadOnlyDictionary<(string NodeId, string Pin), object?>?> GetPortValuesAsync(
        string runId, CancellationToken ct)
    {
        // Returns null when the run has no result.json, which tells an unknown run apart from a
        // run with no recorded port values.
        var record = await GetAsync(runId, ct).ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        // Duplicate (NodeId, Port) entries overwrite each other, so the last one in PortValues
        // wins.
        var values = new Dictionary<(string NodeId, string Pin), object?>();
        foreach (var entry in record.PortValues)
        {
            values[(entry.NodeId, entry.Port)] = entry.Value;
        }

        return values;
    }
}
