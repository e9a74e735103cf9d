/*
 * Runs the agent executable as a short-lived child process to list models or manage sign-in, and
 * stores attachments for later prompts. ProviderAgent gets a fresh ProcessStartInfo from the
 * supplied factory for each call, appends the subcommand, lets Configure add the provider flags
 * and environment, and hands it to RunAsync, which collects exit code and stdout. QueuedFiles
 * keeps attachment bytes in a per-session folder named by their SHA-256 hex digest. SaveAsync must
 * write a hash before PromptAsync can read it back, check it again and turn it into JSON prompt
 * blocks.
 */
using System.Diagnostics;
using System.Text.Json;
using Evrizo.Shared.Ade;
namespace Evrizo.Ade.Sessions;

public sealed class ProviderAgent(Func<ProcessStartInfo> startInfo, IAgentDiagnostics? diagnostics) : IProviderAgent
{
    /// <summary>
    /// Exit codes 0 and 1 are both accepted, as long as stdout deserializes to a listing whose
    /// Models is not null. Any other exit, or empty output, becomes the same connection-settings
    /// IOException, while malformed JSON throws from the deserializer instead.
    /// </summary>
    public async Task<ModelListing> ListAsync(AgentRun run, CancellationToken ct)
    {
        var info = startInfo();
        info.ArgumentList.Add("models");
        Configure(info, run);
        var (exit, text) = await RunAsync(info, ct);
        if ((exit is 0 or 1) && !string.IsNullOrWhiteSpace(text) &&
            JsonSerializer.Deserialize<ModelListing>(text, JsonSerializerOptions.Web) is { Models: not null } listing)
            return listing;
        throw new IOException(AdeText.Get("TheAgentRejectedTheConnectionSettings"));
    }

    /// <summary>
    /// "status" and "login" both run the login subcommand; status adds --active and only reports
    /// true for exit 0 with trimmed stdout exactly "true", never throwing. Login and logout throw
    /// on a nonzero exit, and any other action throws before a process starts.
    /// </summary>
    public async Task<bool> AccountAsync(string action, CancellationToken ct)
    {
        var info = startInfo();
        info.ArgumentList.Add(action switch
        {
            "status" or "login" => "login", "logout" => "logout",
            _ => throw new ArgumentException(AdeText.Get("UnknownSignInOperation"))
        });
        if (action == "status") info.ArgumentList.Add("--active");
        var (exit, text) = await RunAsync(info, ct);
        if (action == "status") return exit == 0 && text.Trim() == "true";
        if (exit != 0) throw new IOException(AdeText.Get("TheChatGPTSignInOperationDid"));
        return true;
    }

    /// <summary>
    /// The factory's start info must redirect all three streams, since StandardInput,
    /// StandardOutput and StandardError throw otherwise.
    /// </summary>
    private async Task<(int Exit, string Text)> RunAsync(ProcessStartInfo info, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var child = Process.Start(info) ?? throw new IOException(AdeText.Get("CouldNotStartTheAgent"));
        diagnostics?.Started(child.Id);
        // Closing stdin at once stops the child waiting for input, and reading stdout while
        // draining stderr keeps either pipe from filling and stalling the child.
        child.StandardInput.Close();
        var output = child.StandardOutput.ReadToEndAsync();
        var errors = child.StandardError.BaseStream.CopyToAsync(Stream.Null);
        try
        {
            await child.WaitForExitAsync(ct);
            return (child.ExitCode, await output);
        }
        finally
        {
            // Leaving a forgotten verification child running would be invisible to the person using Evrizo and unsafe on exit.
            if (!child.HasExited) { child.Kill(true); await child.WaitForExitAsync(CancellationToken.None); }
            // Both pipe tasks are awaited here, so no read outlives the disposed Process.
            await Task.WhenAll(output, errors);
            diagnostics?.Exited(child.Id, child.ExitCode, "");
        }
    }

    /// <summary>
    /// The kind lookup throws ArgumentException for an unknown preset, so no flags are added in
    /// that case.
    /// </summary>
    internal static void Configure(ProcessStartInfo info, AgentRun run)
    {
        void Option(string flag, string value) { info.ArgumentList.Add(flag); info.ArgumentList.Add(value); }
        var access = run.Access;
        var kind = ProviderCatalog.Kind(access.Preset);
        Option("--provider", kind.Preset);
        if (access.Address is not null) Option("--base-url", access.Address);
        if (access.AllowHttp) info.ArgumentList.Add("--allow-http");
        if (kind.ParameterVariable is string variable) info.Environment[variable] = access.Parameter;
        // The inherited key variable is removed first, so it is only set from run.Key; the command
        // line carries just the variable name, never the key.
        if (run.Key is not null || run.RequiresStoredKey) { info.Environment.Remove("EVRIZO_ADE_MODEL_KEY"); if (run.Key is not null) info.Environment["EVRIZO_ADE_MODEL_KEY"] = run.Key; Option("--api-key-env", "EVRIZO_ADE_MODEL_KEY"); }
    }
}

/// <summary>Persists attachment bytes under their content hashes and reads them back as prompt blocks.</summary>
internal sealed class QueuedFiles(string sessionDirectory)
{
    private readonly string directory = Path.Combine(sessionDirectory, "queued-files");

    /// <summary>
    /// Every file is checked and hashed before anything is written, so one invalid file leaves
    /// nothing on disk.
    /// </summary>
    public async Task<QueuedAttachment[]> SaveAsync(DraftAttachment[] files, CancellationToken ct)
    {
        var refs = new List<QueuedAttachment>();
        long total = 0;
        foreach (var file in files)
        {
            AttachmentFormats.Check(refs.Count, total, file.Data.Length);
            AttachmentFormats.MimeFor(file.Name);
            if (file.Name.Contains('/') || file.Name.Contains('\\') || file.Name.Any(char.IsControl)) throw new ArgumentException(AdeText.Get("InvalidFileName"));
            total += file.Data.Length;
            // Convert.ToHexString gives uppercase hex, and a 32-byte digest gives the 64
            // characters that BlobPath requires.
            refs.Add(new(file.Name, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file.Data))));
        }
        if (files.Length > 0) Directory.CreateDirectory(directory);
        for (int i = 0; i < files.Length; i++)
        {
            var path = BlobPath(refs[i].Hash);
            // Identical content shares one blob, so a second copy in the same call finds the first
            // one's file and skips writing.
            if (!File.Exists(path))
            {
                // Writing to a random temp name and then moving it means a blob path never holds
                // partly written bytes; the finally removes the temp file if the write or move
                // fails.
                var temp = Path.Combine(directory, Guid.NewGuid().ToString("N"));
                try { await File.WriteAllBytesAsync(temp, files[i].Data, ct); File.Move(temp, path); }
                finally { File.Delete(temp); }
            }
        }
        return refs.ToArray();
    }

    private string BlobPath(string hash)
    {
        // Only 64 hex digits pass, so a stored hash cannot carry separators or "..".
        if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit)) throw new InvalidDataException(AdeText.Get("InvalidAttachmentReference"));
        var path = Path.Combine(directory, hash);
        // Repeated local use cannot redirect Evrizo outside the session that owns this directory.
        if (new DirectoryInfo(directory).LinkTarget != null || new FileInfo(path).LinkTarget != null)
            throw new IOException(AdeText.Get("InvalidFileReference"));
        return path;
    }

    public async Task<System.Text.Json.Nodes.JsonArray> PromptAsync(PendingMessage message, CancellationToken ct)
    {
        var blocks = new System.Text.Json.Nodes.JsonArray();
        if (!string.IsNullOrWhiteSpace(message.Text)) blocks.Add(new System.Text.Json.Nodes.JsonObject { ["type"] = "text", ["text"] = message.Text });
        int count = 0, total = 0;
        foreach (var file in message.Attachments)
        {
            using var stream = File.OpenRead(BlobPath(file.Hash));
            long size = stream.Length;
            // The limits are given the on-disk length before the buffer is allocated, with the
            // running count and total.
            AttachmentFormats.Check(count++, total, size);
            var bytes = new byte[(int)size];
            await stream.ReadExactlyAsync(bytes, ct);
            // Hashing again catches a blob whose bytes changed after SaveAsync.
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) != file.Hash) throw new IOException(AdeText.Get("TheAttachmentHasChanged"));
            total += bytes.Length;
            var mime = AttachmentFormats.MimeFor(file.Name);
            var data = Convert.ToBase64String(bytes);
            var part = mime == "application/pdf"
                ? new System.Text.Json.Nodes.JsonObject { ["type"] = "resource", ["resource"] = new System.Text.Json.Nodes.JsonObject { ["uri"] = "attachment:///" + Uri.EscapeDataString(file.Name), ["mimeType"] = mime, ["blob"] = data } }
                : new System.Text.Json.Nodes.JsonObject { ["type"] = mime.StartsWith("image/", StringComparison.Ordinal) ? "image" : "audio", ["mimeType"] = mime, ["data"] = data };
            part["name"] = file.Name;
            blocks.Add(part);
        }
        return blocks;
    }
}
