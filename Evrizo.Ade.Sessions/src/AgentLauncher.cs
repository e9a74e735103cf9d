using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// Starts the agent program: <c>models</c>, <c>login</c> and <c>logout</c> through
/// <see cref="Providers"/>, and for a session <c>acp</c>, which speaks the protocol on its
/// standard streams. The agent keeps its data under <c>EVRIZO_CODE_DATA_DIR</c> when the host
/// runs isolated, and archives a session's transcript into the ADE session directory it is
/// given with <c>--ade-sessions</c>.
/// </summary>
public sealed class AgentLauncher : IAgentLauncher
{
    private readonly string binary;
    private readonly string? isolatedAgentData;
    private readonly IAgentDiagnostics diagnostics;
    private readonly string sessionsDirectory;
    private readonly string cliDirectory;

    /// <param name="binary">The agent program.</param>
    /// <param name="isolatedAgentData">The agent's data directory; null for its own default.</param>
    /// <param name="sessionsDirectory">The ADE's session directories, where archived transcripts go.</param>
    /// <param name="cliDirectory">Put first on the agent's PATH, so it can run <c>evrizo</c>.</param>
    public AgentLauncher(string binary, string? isolatedAgentData, IAgentDiagnostics diagnostics,
        string sessionsDirectory, string cliDirectory)
    {
        this.binary = binary;
        this.isolatedAgentData = isolatedAgentData;
        this.diagnostics = diagnostics;
        this.sessionsDirectory = sessionsDirectory;
        this.cliDirectory = cliDirectory;
        Providers = new ProviderAgent(StartInfo, diagnostics);
    }

    /// <summary>The host's state root, given to the agent as <c>EVRIZO_ADE_STATE_DIR</c>.</summary>
    public string? AdeStateDir { get; init; }

    public IProviderAgent Providers { get; }

    public IAgentConnection Start(string directory, AgentRun run, Action<JsonObject> receive)
    {
        var info = StartInfo();
        void Option(string flag, string? value)
        {
            if (value is null) return;
            info.ArgumentList.Add(flag);
            info.ArgumentList.Add(value);
        }
        info.ArgumentList.Add("acp");
        ProviderAgent.Configure(info, run);
        Option("--model", run.Model.Length > 0 ? run.Model : null);
        Option("--effort", run.Effort);
        Option("--context", run.Context?.ToString(CultureInfo.InvariantCulture));
        Option("--log-level", run.LogLevel);
        Option("--ade-sessions", sessionsDirectory);
        info.WorkingDirectory = directory;
        info.Environment["EVRIZO_ADE_PROJECT"] = directory;
        if (AdeStateDir is not null) info.Environment["EVRIZO_ADE_STATE_DIR"] = AdeStateDir;
        // The source is the run's alone; an inherited one would let the agent act as its parent.
        info.Environment.Remove("EVRIZO_ADE_SOURCE");
        if (run.AdeSource is not null) info.Environment["EVRIZO_ADE_SOURCE"] = run.AdeSource;
        info.Environment.TryGetValue("PATH", out var path);
        info.Environment["PATH"] = cliDirectory + Path.PathSeparator + path;
        Process process;
        try { process = Process.Start(info) ?? throw new IOException(AdeText.Get("CouldNotStartTheAgent")); }
        catch (Win32Exception ex) { throw new IOException(AdeText.Get("CouldNotStartTheAgent"), ex); }
        diagnostics.Started(process.Id);
        return new AgentProcess(process, receive, diagnostics);
    }

    private ProcessStartInfo StartInfo()
    {
        var info = new ProcessStartInfo(binary)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (isolatedAgentData is not null) info.Environment["EVRIZO_CODE_DATA_DIR"] = isolatedAgentData;
        return info;
    }
}

/// <summary>An agent process with the protocol client on its standard streams.</summary>
internal sealed class AgentProcess : IAgentConnection
{
    /// <summary>Only the end of the error stream is kept; it is what explains an exit.</summary>
    private const int DiagnosticLimit = 16 * 1024;
    private readonly Process process;
    private readonly IAgentDiagnostics diagnostics;
    private readonly StringBuilder errors = new();
    private readonly Task draining;
    private int disposed;

    public AgentProcess(Process process, Action<JsonObject> receive, IAgentDiagnostics diagnostics)
    {
        this.process = process;
        this.diagnostics = diagnostics;
        draining = DrainAsync(process.StandardError);
        Client = new(process.StandardOutput.BaseStream, process.StandardInput.BaseStream, receive);
    }

    public AcpClient Client { get; }

    public string Diagnostic
    {
        get { lock (errors) return errors.ToString(); }
    }

    public void SessionBound(AgentBinding binding) => diagnostics.SessionBound(process.Id, binding);

    private async Task DrainAsync(StreamReader stderr)
    {
        var buffer = new char[4096];
        int read;
        while ((read = await stderr.ReadAsync(buffer)) > 0)
            lock (errors)
            {
                errors.Append(buffer, 0, read);
                if (errors.Length > DiagnosticLimit) errors.Remove(0, errors.Length - DiagnosticLimit);
            }
    }

    /// <summary>
    /// Closing the agent's input asks it to finish; an agent still running five seconds later is
    /// killed with its children.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await Client.DisposeAsync().AsTask().WaitAsync(exit.Token);
            await process.WaitForExitAsync(exit.Token);
        }
        catch (OperationCanceledException) { }
        if (!process.HasExited)
        {
            process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
        }
        // The streams end with the process; both readers finish before it is disposed. A fault in
        // reading is the connection's to report, through Completion, not this disposal's.
        try { await Task.WhenAll(Client.Completion, draining); }
        catch (Exception) { }
        diagnostics.Exited(process.Id, process.ExitCode, Diagnostic);
        process.Dispose();
    }
}
