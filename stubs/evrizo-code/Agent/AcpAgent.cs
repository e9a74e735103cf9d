// Stands in for the session mode of the ADE's agent program evrizo-code, which is not available
// here. JSON-RPC 2.0, one message a line, on stdin/stdout, until stdin ends:
//   initialize; session/new {cwd} -> {sessionId}; session/resume {cwd, sessionId, replayFrom?}
//   -> {lastUserMessageId} (history first streamed as updates, then replay_complete; -32002 when
//   unknown); session/prompt {sessionId, prompt | retryMessageId, idempotencyKey} -> {messageId},
//   sent when the turn starts; session/close; session/list {cwd}; session/archive and
//   session/restore {sessionId, adeSession}, which move the transcript to and from
//   <ade-sessions>/<adeSession>/context-<sessionId>. Notifications in: session/cancel {sessionId},
//   $/cancel_request {requestId} (a prompt still queued is answered -32800).
// A turn sends session/update: user_message (messageId = hex SHA-256 of "<sessionId>:<key>"),
// session_info_update (first turn), state_update running, a tool_call for each file of the working
// directory the prompt names (its first line read), agent_message_chunk word by word,
// usage_update, and state_update idle with stopReason end_turn, cancelled or error (-32000 when
// the provider would refuse access). The reply is "[<model>] you said: <prompt>" plus what the
// files begin with.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EvrizoCode;

/// <param name="Denied">Why the provider would refuse this run's access; null when it would not.</param>
internal sealed record Settings(string Model, int Context, string? Denied, string Data, string? AdeSessions, string LogLevel);

internal sealed class AgentError(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

internal sealed class AcpAgent(Settings settings)
{
    private static readonly TimeSpan ChunkDelay = TimeSpan.FromMilliseconds(20);
    private readonly Stream output = Console.OpenStandardOutput();
    private readonly Dictionary<string, Session> open = [];
    private readonly List<Task> turns = [];
    private string Sessions => Path.Combine(settings.Data, "sessions");

    public async Task RunAsync()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (await input.ReadLineAsync() is { } line)
        {
            JsonObject? message;
            try { message = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { message = null; }
            if (message?["method"] is null) continue;
            var id = message["id"]?.DeepClone();
            try { Handle((string)message["method"]!, message["params"] as JsonObject ?? [], id); }
            catch (Exception ex) when (id is not null && ex is AgentError or IOException or UnauthorizedAccessException)
            {
                Send(new() { ["id"] = id, ["error"] = new JsonObject { ["code"] = ex is AgentError e ? e.Code : -32603, ["message"] = ex.Message } });
            }
        }
        // The host closed the connection: running turns are cancelled and allowed to finish.
        lock (open)
            foreach (var session in open.Values) session.Cancel(this);
        Task[] running;
        lock (turns) running = [.. turns];
        await Task.WhenAll(running);
    }

    private void Handle(string method, JsonObject p, JsonNode? id)
    {
        switch (method)
        {
            case "initialize":
                Reply(id, new()
                {
                    ["protocolVersion"] = 1,
                    ["agentCapabilities"] = new JsonObject { ["loadSession"] = true },
                    ["agentInfo"] = new JsonObject { ["name"] = "evrizo-code" },
                });
                break;
            case "session/new":
                var created = new Session(Path.Combine(Sessions, Guid.NewGuid().ToString("N")), Cwd(p));
                created.Save();
                lock (open) open[created.Id] = created;
                Reply(id, new() { ["sessionId"] = created.Id });
                break;
            case "session/resume":
                var resumed = Session.Load(Path.Combine(Sessions, Id(p["sessionId"])))
                    ?? throw new AgentError(-32002, "Session not found.");
                if (p["replayFrom"] is not null)
                {
                    foreach (var entry in resumed.History())
                        Update(resumed, entry.Role == "user"
                            ? new() { ["sessionUpdate"] = "user_message", ["messageId"] = entry.Id, ["timestamp"] = entry.Time, ["content"] = new JsonArray(Text(entry.Text)) }
                            : new() { ["sessionUpdate"] = "agent_message_chunk", ["messageId"] = entry.Id, ["timestamp"] = entry.Time, ["content"] = Text(entry.Text) });
                    Update(resumed, new() { ["sessionUpdate"] = "replay_complete" });
                }
                lock (open) open[resumed.Id] = resumed;
                Reply(id, new() { ["lastUserMessageId"] = resumed.History().LastOrDefault(e => e.Role == "user")?.Id });
                break;
            case "session/prompt":
                Prompt(Loaded(p), p, id);
                break;
            case "session/cancel":
                Loaded(p).Cancel(this);
                break;
            case "$/cancel_request":
                lock (open)
                    foreach (var session in open.Values) session.Withdraw(this, p["requestId"]);
                break;
            case "session/close":
                var closing = Loaded(p);
                closing.Cancel(this);
                lock (open) open.Remove(closing.Id);
                Reply(id, []);
                break;
            case "session/list":
                var cwd = Cwd(p);
                var listed = Directory.Exists(Sessions)
                    ? Directory.EnumerateDirectories(Sessions).Select(Session.Load).OfType<Session>().Where(s => s.Cwd == cwd)
                    : [];
                Reply(id, new() { ["sessions"] = new JsonArray(listed.Select(s => (JsonNode)new JsonObject { ["sessionId"] = s.Id, ["title"] = s.Title }).ToArray()) });
                break;
            case "session/archive" or "session/restore":
                var agentSession = Id(p["sessionId"]);
                var context = Path.Combine(settings.AdeSessions ?? throw new AgentError(-32602, "Start with --ade-sessions to archive."),
                    Id(p["adeSession"]), "context-" + agentSession);
                var live = Path.Combine(Sessions, agentSession);
                var (from, to) = method == "session/archive" ? (live, context) : (context, live);
                if (!Directory.Exists(from)) throw new AgentError(-32002, "Session not found.");
                lock (open)
                    if (open.Remove(agentSession, out var moving)) moving.Cancel(this);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
                Reply(id, []);
                break;
            default:
                if (id is not null) throw new AgentError(-32601, $"Method not found: {method}");
                break;
        }
    }

    private Session Loaded(JsonObject p)
    {
        lock (open)
            return open.GetValueOrDefault((string?)p["sessionId"] ?? "") ?? throw new AgentError(-32002, "Session not loaded.");
    }

    private static string Cwd(JsonObject p) =>
        (string?)p["cwd"] is { } cwd && Path.IsPathFullyQualified(cwd)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd))
            : throw new AgentError(-32602, "cwd must be an absolute path.");

    /// <summary>Session ids are 32 hex digits, so they are safe as directory names.</summary>
    private static string Id(JsonNode? node) =>
        (string?)node is { } id && Guid.TryParseExact(id, "N", out _) ? id : throw new AgentError(-32602, "Invalid session id.");

    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    private void Prompt(Session session, JsonObject p, JsonNode? id)
    {
        var key = (string?)p["idempotencyKey"] ?? Guid.NewGuid().ToString("N");
        JsonArray blocks;
        if ((string?)p["retryMessageId"] is { } retry)
            blocks = [Text(session.History().LastOrDefault(e => e.Role == "user" && e.Id == retry)?.Text
                ?? throw new AgentError(-32602, "No such message to retry."))];
        else blocks = (p["prompt"] as JsonArray)?.DeepClone().AsArray() ?? throw new AgentError(-32602, "prompt is required.");
        var messageId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{session.Id}:{key}")));
        // A turn that fails (its session moved away under it) says why on stderr, which the host keeps.
        var turn = session.Enqueue(id, queued => TurnAsync(session, queued, messageId, blocks))
            .ContinueWith(done => { if (done.Exception is { } ex) Console.Error.WriteLine(ex.InnerException!.Message); });
        lock (turns) turns.Add(turn);
    }

    private async Task TurnAsync(Session session, Queued queued, string messageId, JsonArray blocks)
    {
        var cancel = session.Begin(queued);
        if (cancel is null) return;
        Reply(queued.Id, new() { ["messageId"] = messageId });
        var prompt = string.Join("\n", blocks.OfType<JsonObject>().Select(b => (string?)b["text"] ?? $"[{b["name"]}]"));
        session.Record("user", messageId, prompt);
        Update(session, new() { ["sessionUpdate"] = "user_message", ["messageId"] = messageId, ["content"] = blocks });
        if (session.Title is null)
        {
            session.Title = string.Join(' ', prompt.Split((char[]?)null, 7, StringSplitOptions.RemoveEmptyEntries).Take(6));
            session.Save();
            Update(session, new() { ["sessionUpdate"] = "session_info_update", ["title"] = session.Title });
        }
        Update(session, new() { ["sessionUpdate"] = "state_update", ["state"] = "running" });
        var stop = "end_turn";
        JsonObject? error = null;
        if (settings.Denied is { } denied) (stop, error) = ("error", new() { ["code"] = -32000, ["message"] = denied });
        else if (settings.Model.Length == 0) (stop, error) = ("error", new() { ["code"] = -32602, ["message"] = "Select a model with --model." });
        else
        {
            var answer = new StringBuilder($"[{settings.Model}] you said: {prompt}");
            foreach (var file in Mentioned(session.Cwd, prompt))
            {
                var call = Guid.NewGuid().ToString("N");
                Update(session, new() { ["sessionUpdate"] = "tool_call", ["toolCallId"] = call, ["title"] = "Read " + file, ["kind"] = "read", ["status"] = "pending" });
                var first = File.ReadLines(Path.Combine(session.Cwd, file)).FirstOrDefault() ?? "";
                Update(session, new()
                {
                    ["sessionUpdate"] = "tool_call_update", ["toolCallId"] = call, ["status"] = "completed",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "content", ["content"] = Text(first) }),
                });
                answer.Append($"\n{file} begins with: {first}");
            }
            var replyId = Guid.NewGuid().ToString("N");
            var sent = new StringBuilder();
            try
            {
                foreach (var chunk in Regex.Split(answer.ToString(), @"(?<=\s)"))
                {
                    await Task.Delay(ChunkDelay, cancel.Token);
                    Update(session, new() { ["sessionUpdate"] = "agent_message_chunk", ["messageId"] = replyId, ["content"] = Text(chunk) });
                    sent.Append(chunk);
                }
            }
            catch (OperationCanceledException) { stop = "cancelled"; }
            if (sent.Length > 0) session.Record("assistant", replyId, sent.ToString());
        }
        // About four characters a token, over everything the session holds.
        Update(session, new() { ["sessionUpdate"] = "usage_update", ["used"] = session.History().Sum(e => e.Text.Length) / 4 + 1, ["size"] = settings.Context });
        session.End();
        if (settings.LogLevel is "Verbose" or "Debug" or "Information")
            session.Log($"turn {messageId} model={settings.Model} stop={stop}");
        var idle = new JsonObject { ["sessionUpdate"] = "state_update", ["state"] = "idle", ["stopReason"] = stop };
        if (error is not null) idle["error"] = error;
        Update(session, idle);
    }

    /// <summary>Files of the working directory the prompt names, at most three.</summary>
    private static IEnumerable<string> Mentioned(string cwd, string prompt) =>
        prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '`'))
            .Where(word => word.Length > 0 && !Path.IsPathRooted(word)
                && Path.GetFullPath(Path.Combine(cwd, word)).StartsWith(cwd + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && File.Exists(Path.Combine(cwd, word)))
            .Distinct().Take(3);

    internal void Reply(JsonNode? id, JsonObject result)
    {
        if (id is not null) Send(new() { ["id"] = id.DeepClone(), ["result"] = result });
    }

    internal void Refuse(JsonNode? id, int code, string message)
    {
        if (id is not null) Send(new() { ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
    }

    private void Update(Session session, JsonObject update) =>
        Send(new() { ["method"] = "session/update", ["params"] = new JsonObject { ["sessionId"] = session.Id, ["update"] = update } });

    private void Send(JsonObject message)
    {
        message["jsonrpc"] = "2.0";
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        lock (output)
        {
            // A host that has gone away no longer reads; what is left to say is dropped.
            try { output.Write(bytes); output.Flush(); }
            catch (IOException) { }
        }
    }
}
