using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// Runs a program to completion: arguments passed element by element (or a raw argument line
/// verbatim), stdin written then closed, the inherited environment with the request's variables
/// laid over it, stdout and stderr captured separately up to the request's byte cap, and the
/// whole process tree killed on timeout or cancellation.
/// </summary>
public sealed class SystemProcessRunner : IProcessRunner
{
    /// <summary>Prefix of the host's credential variables, removed when the request asks.</summary>
    private const string CredentialEnvPrefix = "EVRIZO_CREDENTIAL_";

    /// <summary>How long the output readers may take to finish after the process is gone.</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(2);

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public async Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(request.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8NoBom,
            StandardOutputEncoding = Utf8NoBom,
            StandardErrorEncoding = Utf8NoBom,
        };
        if (request.RawArgumentLine is not null)
        {
            startInfo.Arguments = request.RawArgumentLine;
        }
        else
        {
            foreach (var argument in request.Arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
        }

        // A blank working directory means the current one.
        if (!string.IsNullOrWhiteSpace(request.WorkingDirectory))
        {
            startInfo.WorkingDirectory = request.WorkingDirectory;
        }

        ApplyEnvironment(startInfo.Environment, request);

        using var process = new System.Diagnostics.Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            throw new ProcessStartException(request.FileName, ex);
        }

        // A cap of zero or less means no cap.
        var cap = request.MaxOutputBytes > 0 ? request.MaxOutputBytes : int.MaxValue;
        var stdout = new BoundedStringBuilder(cap);
        var stderr = new BoundedStringBuilder(cap);
        var stdoutTask = CaptureAsync(process.StandardOutput, stdout, cap);
        var stderrTask = CaptureAsync(process.StandardError, stderr, cap);
        var stdinTask = FeedAsync(process.StandardInput, request.StandardInput);

        using var timeout = request.TimeoutMilliseconds > 0
            ? new CancellationTokenSource(request.TimeoutMilliseconds)
            : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        var timedOut = false;
        var cancelled = false;
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller's cancellation wins over a timeout that fired at the same moment.
            cancelled = ct.IsCancellationRequested;
            timedOut = !cancelled;
            KillTree(process);
            try
            {
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(DrainTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }

        // A grandchild that inherited the pipes could keep them open after the child exited, so
        // the readers get a bounded time to finish.
        try
        {
            await Task.WhenAll(stdoutTask, stderrTask, stdinTask).WaitAsync(DrainTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        if (cancelled && !request.TreatCancellationAsSuccess)
        {
            throw new OperationCanceledException(ct);
        }

        int exitCode = process.HasExited ? process.ExitCode : -1;
        lock (stdout)
        lock (stderr)
        {
            return new ProcessResult(exitCode, stdout.ToString(), stderr.ToString(), timedOut,
                stdout.Truncated, stderr.Truncated);
        }
    }

    /// <summary>
    /// Inherited variables, less the credential ones when asked, then the request's environment,
    /// then its overlay; a null value removes the variable.
    /// </summary>
    private static void ApplyEnvironment(IDictionary<string, string?> target, ProcessRequest request)
    {
        if (request.StripCredentialEnvironment)
        {
            foreach (var key in target.Keys
                         .Where(k => k.StartsWith(CredentialEnvPrefix, StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                target.Remove(key);
            }
        }

        Overlay(target, request.Environment);
        Overlay(target, request.EnvironmentOverlay);
    }

    private static void Overlay(IDictionary<string, string?> target, IReadOnlyDictionary<string, string>? values)
    {
        if (values is null)
        {
            return;
        }

        foreach (var (key, value) in values)
        {
            if (value is null)
            {
                target.Remove(key);
            }
            else
            {
                target[key] = value;
            }
        }
    }

    /// <summary>
    /// Writes stdin and closes it, so a child that reads to the end never waits; a child that
    /// exits without reading is not an error.
    /// </summary>
    private static async Task FeedAsync(StreamWriter stdin, string? content)
    {
        try
        {
            if (!string.IsNullOrEmpty(content))
            {
                await stdin.WriteAsync(content).ConfigureAwait(false);
                await stdin.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            try
            {
                stdin.Close();
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Splits the stream into lines for the bounded builder. A line longer than the cap is never
    /// held whole: it marks the capture truncated, and the rest of the stream is only drained.
    /// </summary>
    private static async Task CaptureAsync(StreamReader reader, BoundedStringBuilder sink, int cap)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        var done = false;
        int read;
        while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            if (done)
            {
                continue;
            }

            for (var i = 0; i < read && !done; i++)
            {
                if (buffer[i] == '\n')
                {
                    done = Append(sink, line);
                    line.Clear();
                }
                else if (line.Length > cap)
                {
                    done = Append(sink, line);
                }
                else
                {
                    line.Append(buffer[i]);
                }
            }
        }

        // A last line without a newline is kept as well.
        if (!done && line.Length > 0)
        {
            Append(sink, line);
        }
    }

    private static bool Append(BoundedStringBuilder sink, StringBuilder line)
    {
        lock (sink)
        {
            sink.AppendLine(line.ToString());
            return sink.Truncated;
        }
    }

    private static void KillTree(System.Diagnostics.Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
        catch (Win32Exception)
        {
        }
    }
}
