using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// JSON-RPC 2.0 over an agent's standard streams, one message per line. Requests the agent
/// answers complete their <see cref="AcpRequest.Reply"/>; every message the agent starts itself
/// (notifications and its own requests) goes whole to the receiver, in the order it was read.
/// </summary>
public sealed class AcpClient : IAsyncDisposable
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly Stream output;
    private readonly Action<JsonObject> receive;
    private readonly Dictionary<long, TaskCompletionSource<JsonObject>> pending = [];
    private readonly Channel<(byte[] Line, TaskCompletionSource Written)> outbox = Channel.CreateUnbounded<(byte[], TaskCompletionSource)>(new() { SingleReader = true });
    private readonly Task writing;
    private long lastId;
    private bool closed;

    /// <param name="input">The agent's standard output.</param>
    /// <param name="output">The agent's standard input.</param>
    /// <param name="receive">Called on the reading thread for each message the agent starts.</param>
    public AcpClient(Stream input, Stream output, Action<JsonObject> receive)
    {
        this.output = output;
        this.receive = receive;
        writing = Task.Run(WriteAsync);
        Completion = Task.Run(() => ReadAsync(input));
    }

    /// <summary>Ends when the agent's output ends; faults when it cannot be read or a received
    /// message could not be handled.</summary>
    public Task Completion { get; }

    public async Task InitializeAsync() =>
        await Request("initialize", new()
        {
            ["protocolVersion"] = 1,
            ["clientCapabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = "evrizo-ade" },
        }).Reply;

    /// <summary>Sends a request without waiting, so it may be called under a lock.</summary>
    public AcpRequest Request(string method, JsonObject parameters)
    {
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        long id;
        lock (pending)
        {
            id = ++lastId;
            if (closed) reply.SetException(Exited());
            else pending[id] = reply;
        }
        if (!reply.Task.IsCompleted)
            _ = Send(writer =>
                {
                    writer.WriteNumber("id", id);
                    writer.WriteString("method", method);
                    writer.WritePropertyName("params");
                    parameters.WriteTo(writer);
                })
                .ContinueWith(sent => Take(id)?.TrySetException(sent.Exception!.InnerException!), TaskContinuationOptions.OnlyOnFaulted);
        return new(id, reply.Task);
    }

    public Task NotifyAsync(string method, JsonObject parameters) =>
        Send(writer =>
        {
            writer.WriteString("method", method);
            writer.WritePropertyName("params");
            parameters.WriteTo(writer);
        });

    /// <summary>Answers the agent's <c>session/request_permission</c> with the option chosen:
    /// allow-once, allow-always or reject-once.</summary>
    public Task AnswerAsync(string requestId, string outcome) =>
        Send(writer =>
        {
            writer.WriteString("id", requestId);
            writer.WritePropertyName("result");
            new JsonObject { ["outcome"] = new JsonObject { ["outcome"] = "selected", ["optionId"] = outcome } }.WriteTo(writer);
        });

    /// <summary>
    /// Writes the message out at once, so the caller's parameters are neither held nor adopted
    /// (a node can have one parent) and may be changed or sent again afterwards.
    /// </summary>
    private Task Send(Action<Utf8JsonWriter> body)
    {
        using var line = new MemoryStream();
        using (var writer = new Utf8JsonWriter(line))
        {
            writer.WriteStartObject();
            writer.WriteString("jsonrpc", "2.0");
            body(writer);
            writer.WriteEndObject();
        }
        line.WriteByte((byte)'\n');
        var written = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!outbox.Writer.TryWrite((line.ToArray(), written)))
            written.SetException(Exited());
        return written.Task;
    }

    private async Task WriteAsync()
    {
        Exception? broken = null;
        await foreach (var (line, written) in outbox.Reader.ReadAllAsync())
        {
            // After one failed write the stream is gone; later messages fail the same way.
            if (broken is null)
                try
                {
                    await output.WriteAsync(line);
                    await output.FlushAsync();
                    written.SetResult();
                    continue;
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { broken = ex; }
            written.SetException(new IOException(Exited().Message, broken));
        }
    }

    private async Task ReadAsync(Stream input)
    {
        try
        {
            using var reader = new StreamReader(input, Utf8);
            while (await reader.ReadLineAsync() is { } line)
            {
                JsonObject? message;
                // A line that is not a JSON object (stray output) carries no protocol message.
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; }
                if (message is null) continue;
                if (message.ContainsKey("method")) receive(message);
                else if (message["id"] is JsonValue value && value.TryGetValue<long>(out var id) && Take(id) is { } reply)
                    Complete(reply, message);
            }
        }
        finally
        {
            TaskCompletionSource<JsonObject>[] open;
            lock (pending)
            {
                closed = true;
                open = [.. pending.Values];
                pending.Clear();
            }
            foreach (var reply in open) reply.TrySetException(Exited());
        }
    }

    private TaskCompletionSource<JsonObject>? Take(long id)
    {
        lock (pending)
            return pending.Remove(id, out var reply) ? reply : null;
    }

    private static void Complete(TaskCompletionSource<JsonObject> reply, JsonObject message)
    {
        if (message["error"] is JsonObject error)
            reply.TrySetException(new AcpException((int?)error["code"] ?? 0, (string?)error["message"] ?? ""));
        else
        {
            var result = message["result"] as JsonObject ?? new JsonObject();
            // Taken out of the message so the caller owns a node without a parent.
            message.Remove("result");
            reply.TrySetResult(result);
        }
    }

    private static IOException Exited() => new(AdeText.Get("AgentExited").TrimEnd(' ', ':'));

    /// <summary>Sends what is queued, then closes the agent's input, which tells it to exit.</summary>
    public async ValueTask DisposeAsync()
    {
        outbox.Writer.TryComplete();
        await writing;
        // A pipe the agent already closed has nothing left to flush.
        try { await output.DisposeAsync(); }
        catch (IOException) { }
    }
}

/// <summary>A request sent to the agent: its JSON-RPC id and the agent's result.</summary>
public sealed class AcpRequest(long id, Task<JsonObject> reply)
{
    public long Id { get; } = id;

    /// <summary>The result object; faults with <see cref="AcpException"/> when the agent answers
    /// with an error and with <see cref="IOException"/> when the connection ends first.</summary>
    public Task<JsonObject> Reply { get; } = reply;
}

/// <summary>An error the agent answered a request with. Codes the host acts on: -32000 access
/// denied, -32002 not found, -32800 cancelled.</summary>
public sealed class AcpException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
