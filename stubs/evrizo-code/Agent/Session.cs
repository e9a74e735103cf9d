// Stands in for the session store of the ADE's agent program evrizo-code, which is not available
// here. A session is a directory <data>/sessions/<id>: session.json (cwd, title), events.jsonl (one
// {"kind":"message","data":{role,id,text,time}} a line) and execution.log.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvrizoCode;

internal sealed record Entry(string Role, string Id, string Text, DateTimeOffset Time);

/// <summary>A prompt waiting for the turn before it, known by its request id.</summary>
internal sealed class Queued(JsonNode? id)
{
    public JsonNode? Id { get; } = id;
}

internal sealed class Session
{
    private readonly string directory;
    private readonly List<Entry> history = [];
    private readonly List<Queued> waiting = [];
    private Task tail = Task.CompletedTask;
    private CancellationTokenSource? current;

    public Session(string directory, string cwd)
    {
        this.directory = directory;
        Cwd = cwd;
    }

    public string Id => Path.GetFileName(directory);
    public string Cwd { get; }
    public string? Title { get; set; }

    public static Session? Load(string directory)
    {
        var file = Path.Combine(directory, "session.json");
        if (!File.Exists(file)) return null;
        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        var session = new Session(directory, (string)saved["cwd"]!) { Title = (string?)saved["title"] };
        var events = Path.Combine(directory, "events.jsonl");
        if (File.Exists(events))
            foreach (var line in File.ReadLines(events))
                if (JsonNode.Parse(line)?["data"] is JsonObject data)
                    session.history.Add(data.Deserialize<Entry>(JsonSerializerOptions.Web)!);
        return session;
    }

    public void Save()
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "session.json"), new JsonObject { ["cwd"] = Cwd, ["title"] = Title }.ToJsonString());
    }

    public Entry[] History()
    {
        lock (history) return [.. history];
    }

    public void Record(string role, string id, string text)
    {
        var entry = new Entry(role, id, text, DateTimeOffset.UtcNow);
        lock (history)
        {
            history.Add(entry);
            var line = new JsonObject { ["kind"] = "message", ["data"] = JsonSerializer.SerializeToNode(entry, JsonSerializerOptions.Web) };
            File.AppendAllText(Path.Combine(directory, "events.jsonl"), line.ToJsonString() + "\n");
        }
    }

    public void Log(string text)
    {
        lock (history) File.AppendAllText(Path.Combine(directory, "execution.log"), $"{DateTimeOffset.UtcNow:O} {text}\n");
    }

    /// <summary>Runs the turn after every turn queued before it.</summary>
    public Task Enqueue(JsonNode? id, Func<Queued, Task> turn)
    {
        var queued = new Queued(id);
        lock (waiting)
        {
            waiting.Add(queued);
            return tail = tail.ContinueWith(_ => turn(queued)).Unwrap();
        }
    }

    /// <summary>Starts a queued turn; null when it was withdrawn or cancelled while it waited.</summary>
    public CancellationTokenSource? Begin(Queued queued)
    {
        lock (waiting)
            return waiting.Remove(queued) ? current = new() : null;
    }

    public void End()
    {
        lock (waiting) current = null;
    }

    /// <summary>Cancels the running turn; prompts still waiting are answered as cancelled.</summary>
    public void Cancel(AcpAgent agent)
    {
        lock (waiting)
        {
            current?.Cancel();
            foreach (var queued in waiting) agent.Refuse(queued.Id, -32800, "Cancelled.");
            waiting.Clear();
        }
    }

    public void Withdraw(AcpAgent agent, JsonNode? requestId)
    {
        lock (waiting)
            foreach (var queued in waiting.Where(q => JsonNode.DeepEquals(q.Id, requestId)).ToArray())
            {
                waiting.Remove(queued);
                agent.Refuse(queued.Id, -32800, "Cancelled.");
            }
    }
}
