// Stands in for LocalShellExecutor of Microsoft.Agents.AI.Tools.Shell (the agent framework's shell
// tool), which no registry here serves.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Microsoft.Agents.AI.Tools.Shell;

/// <summary>
/// Runs each command in a fresh shell on this machine (<c>bash -c</c>, or <c>sh -c</c> where bash
/// is missing; <c>cmd /d /s /c</c> on Windows), starting in the working directory, with stdin
/// closed, the policy checked first, the process tree killed at the timeout, and each stream cut
/// to its start and end when it exceeds the byte cap. In persistent mode the commands run one at a
/// time in one PowerShell session, so the location and variables carry from one to the next.
/// </summary>
public sealed class LocalShellExecutor : ShellExecutor
{
    private static readonly string[] BasicVariables =
    [
        "PATH", "HOME", "USER", "LOGNAME", "SHELL", "LANG", "TMPDIR", "TEMP", "TMP",
        "SYSTEMROOT", "SYSTEMDRIVE", "WINDIR", "COMSPEC", "PATHEXT", "USERPROFILE",
    ];

    private readonly LocalShellExecutorOptions _options;
    private readonly string? _powerShell;
    private readonly string _marker = Guid.NewGuid().ToString("N");
    private readonly SemaphoreSlim _turn = new(1, 1);
    private System.Diagnostics.Process? _session;
    private string? _shell;

    public LocalShellExecutor(LocalShellExecutorOptions options)
    {
        if (!options.AcknowledgeUnsafe)
        {
            throw new ArgumentException("commands run without a sandbox; AcknowledgeUnsafe must be set", nameof(options));
        }

        if (options.Mode == ShellMode.PersistentPowerShell)
        {
            _powerShell = FindPowerShell()
                ?? throw new NotSupportedException("no PowerShell found: set AGENT_FRAMEWORK_SHELL, or put pwsh or powershell on PATH");
        }

        if (options.ConfineWorkingDirectory && string.IsNullOrWhiteSpace(options.WorkingDirectory))
        {
            throw new ArgumentException("a confined shell needs a working directory", nameof(options));
        }

        if (options.WorkingDirectory is { Length: > 0 } directory && !Directory.Exists(directory))
        {
            throw new ArgumentException($"working directory not found: {directory}", nameof(options));
        }

        _options = options;
    }

    public override Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_powerShell is not null)
        {
            StartSession();
            return Task.CompletedTask;
        }

        _shell = OperatingSystem.IsWindows()
            ? System.Environment.GetEnvironmentVariable("ComSpec") is { Length: > 0 } comSpec ? comSpec : "cmd.exe"
            : new[] { "/bin/bash", "/usr/bin/bash", "/bin/sh" }.FirstOrDefault(File.Exists)
              ?? throw new NotSupportedException("no shell found (/bin/bash or /bin/sh)");
        return Task.CompletedTask;
    }

    public override async Task<ShellResult> ExecuteAsync(ShellRequest request, CancellationToken cancellationToken)
    {
        if (_options.Policy?.Evaluate(request) is { } denied)
        {
            return new ShellResult(-1, "", "", false, denied.Reason);
        }

        if (_powerShell is not null)
        {
            return await ExecuteInSessionAsync(request.Command, cancellationToken).ConfigureAwait(false);
        }

        var startInfo = StartInfo(_shell ?? throw new InvalidOperationException("the shell is not initialized"));
        if (OperatingSystem.IsWindows())
        {
            // cmd takes the rest of its command line as the command, quotes and all, with /s.
            startInfo.Arguments = "/d /s /c \"" + request.Command + "\"";
        }
        else
        {
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(request.Command);
        }

        using var process = new System.Diagnostics.Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            return new ShellResult(127, "", "could not start the shell: " + ex.Message, false);
        }

        process.StandardInput.Close();
        var stdout = new HeadTailBuffer(_options.MaxOutputBytes);
        var stderr = new HeadTailBuffer(_options.MaxOutputBytes);
        var readers = Task.WhenAll(
            ReadToMarkerAsync(process.StandardOutput, stdout),
            ReadToMarkerAsync(process.StandardError, stderr));

        using var timeout = _options.Timeout is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            cancellationToken.ThrowIfCancellationRequested();
            timedOut = true;
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }

        try
        {
            await readers.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        return new ShellResult(process.ExitCode, stdout.ToString(), stderr.ToString(), timedOut);
    }

    /// <summary>
    /// Runs the command in the session. It goes as one line (in base64, so that a multi-line command
    /// stays whole) to Invoke-Expression, which runs it in the session's scope, so that the location
    /// and variables stay. Then a marker line on each stream ends the command's output; on stdout it
    /// carries the exit code: 1 after a terminating error, else the exit code of the last program
    /// run. Without the marker the session ended (<c>exit</c>, or killed at the timeout), and the
    /// next command starts a new one.
    /// </summary>
    private async Task<ShellResult> ExecuteInSessionAsync(string command, CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_session is not { HasExited: false })
            {
                try
                {
                    StartSession();
                }
                catch (Win32Exception ex)
                {
                    return new ShellResult(127, "", "could not start the shell: " + ex.Message, false);
                }
            }

            var session = _session!;
            var script = Convert.ToBase64String(Encoding.UTF8.GetBytes(command));
            await session.StandardInput.WriteAsync(
                "$global:LASTEXITCODE = 0\n"
                + $"Invoke-Expression ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{script}')))\n"
                + $"[Console]::Out.WriteLine('{_marker} ' + $(if ($?) {{ $global:LASTEXITCODE }} else {{ 1 }})); [Console]::Error.WriteLine('{_marker}')\n")
                .ConfigureAwait(false);
            await session.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);

            var stdout = new HeadTailBuffer(_options.MaxOutputBytes);
            var stderr = new HeadTailBuffer(_options.MaxOutputBytes);
            var exitCode = ReadToMarkerAsync(session.StandardOutput, stdout);
            var readers = Task.WhenAll(exitCode, ReadToMarkerAsync(session.StandardError, stderr));
            using var timeout = _options.Timeout is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            var timedOut = false;
            try
            {
                await readers.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Kill(session);
                cancellationToken.ThrowIfCancellationRequested();
                timedOut = true;
                try
                {
                    await readers.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }

            if (!exitCode.IsCompletedSuccessfully || exitCode.Result is not { } code)
            {
                await session.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                code = session.ExitCode;
            }

            return new ShellResult(code, stdout.ToString(), stderr.ToString(), timedOut);
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Starts PowerShell reading commands from stdin, in place of an ended session.</summary>
    private void StartSession()
    {
        _session?.Dispose();
        _session = null;
        var startInfo = StartInfo(_powerShell!);
        startInfo.Arguments = "-NoLogo -NoProfile -NonInteractive -Command -";
        // Any other terminal type has PowerShell write escape sequences into its output.
        startInfo.Environment["TERM"] = "dumb";
        _session = System.Diagnostics.Process.Start(startInfo);
    }

    /// <summary>Copies the stream to the buffer up to the marker line (to its end where no marker
    /// comes, as in stateless mode); the exit code on the marker line, or null at the end.</summary>
    private async Task<int?> ReadToMarkerAsync(StreamReader reader, HeadTailBuffer buffer)
    {
        var chunk = new char[4096];
        var pending = "";
        int read;
        while ((read = await reader.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            pending += new string(chunk, 0, read);
            var at = pending.IndexOf(_marker, StringComparison.Ordinal);
            var end = at < 0 ? -1 : pending.IndexOf('\n', at);
            if (end >= 0)
            {
                buffer.Append(pending.AsSpan(0, at));
                var code = pending.AsSpan(at + _marker.Length, end - at - _marker.Length);
                return int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exitCode) ? exitCode : 1;
            }

            // What may be the start of the marker line waits for the next read.
            var keep = at >= 0 ? at : Math.Max(0, pending.Length - _marker.Length);
            buffer.Append(pending.AsSpan(0, keep));
            pending = pending[keep..];
        }

        buffer.Append(pending);
        return null;
    }

    public override ValueTask DisposeAsync()
    {
        if (_session is { } session)
        {
            Kill(session);
            session.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>The shell AGENT_FRAMEWORK_SHELL names, else pwsh or powershell on PATH.</summary>
    private static string? FindPowerShell() =>
        System.Environment.GetEnvironmentVariable("AGENT_FRAMEWORK_SHELL") is { Length: > 0 } named
            ? named
            : new[] { "pwsh", "powershell" }
                .SelectMany(name => (System.Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Select(directory => Path.Combine(directory, OperatingSystem.IsWindows() ? name + ".exe" : name)))
                .FirstOrDefault(File.Exists);

    /// <summary>How the shell starts: streams redirected, in the working directory, with the environment.</summary>
    private ProcessStartInfo StartInfo(string shell)
    {
        var startInfo = new ProcessStartInfo(shell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (!string.IsNullOrWhiteSpace(_options.WorkingDirectory))
        {
            startInfo.WorkingDirectory = _options.WorkingDirectory;
        }

        ApplyEnvironment(startInfo.Environment);
        return startInfo;
    }

    private void ApplyEnvironment(IDictionary<string, string?> environment)
    {
        if (_options.CleanEnvironment)
        {
            foreach (var key in environment.Keys
                         .Where(k => !BasicVariables.Contains(k, StringComparer.OrdinalIgnoreCase))
                         .ToList())
            {
                environment.Remove(key);
            }
        }

        foreach (var (key, value) in _options.Environment ?? new Dictionary<string, string?>())
        {
            if (value is null)
            {
                environment.Remove(key);
            }
            else
            {
                environment[key] = value;
            }
        }
    }

    private static void Kill(System.Diagnostics.Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Keeps the first and the last half of the byte budget and counts what falls between, so a
    /// runaway command costs at most about twice the budget however much it prints.
    /// </summary>
    private sealed class HeadTailBuffer(int maxBytes)
    {
        private readonly int _half = maxBytes > 0 ? Math.Max(1, maxBytes / 2) : int.MaxValue;
        private readonly StringBuilder _head = new();
        private readonly StringBuilder _tail = new();
        private int _headBytes;
        private long _tailBytes;
        private long _omittedBytes;

        public void Append(ReadOnlySpan<char> text)
        {
            foreach (var rune in text.ToString().EnumerateRunes())
            {
                if (_tail.Length == 0 && _headBytes + rune.Utf8SequenceLength <= _half)
                {
                    _head.Append(rune.ToString());
                    _headBytes += rune.Utf8SequenceLength;
                }
                else
                {
                    _tail.Append(rune.ToString());
                    _tailBytes += rune.Utf8SequenceLength;
                }
            }

            // Trimming only once the tail holds twice its share keeps the copying linear.
            if (_tailBytes > 2L * _half)
            {
                TrimTail();
            }
        }

        /// <summary>Drops whole characters from the front of the tail until it fits its half.</summary>
        private void TrimTail()
        {
            var cut = 0;
            while (_tailBytes > _half && cut < _tail.Length)
            {
                var width = char.IsHighSurrogate(_tail[cut]) && cut + 1 < _tail.Length ? 2 : 1;
                var bytes = width == 2 ? 4 : Encoding.UTF8.GetByteCount(_tail.ToString(cut, 1));
                cut += width;
                _tailBytes -= bytes;
                _omittedBytes += bytes;
            }

            _tail.Remove(0, cut);
        }

        public override string ToString()
        {
            TrimTail();
            return _omittedBytes == 0
                ? _head.ToString() + _tail
                : $"{_head}\n…[{_omittedBytes} bytes omitted]…\n{_tail}";
        }
    }
}
