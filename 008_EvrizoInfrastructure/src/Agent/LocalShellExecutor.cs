using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Evrizo.Infrastructure.Agent;

/// <summary>
/// Runs each command in a fresh shell on this machine (<c>bash -c</c>, or <c>sh -c</c> where bash
/// is missing; <c>cmd /d /s /c</c> on Windows), starting in the working directory, with stdin
/// closed, the policy checked first, the process tree killed at the timeout, and each stream cut
/// to its start and end when it exceeds the byte cap.
/// </summary>
internal sealed class LocalShellExecutor : ShellExecutor
{
    private static readonly string[] BasicVariables =
    [
        "PATH", "HOME", "USER", "LOGNAME", "SHELL", "LANG", "TMPDIR", "TEMP", "TMP",
        "SYSTEMROOT", "SYSTEMDRIVE", "WINDIR", "COMSPEC", "PATHEXT", "USERPROFILE",
    ];

    private readonly LocalShellExecutorOptions _options;
    private string? _shell;

    public LocalShellExecutor(LocalShellExecutorOptions options)
    {
        if (!options.AcknowledgeUnsafe)
        {
            throw new ArgumentException("commands run without a sandbox; AcknowledgeUnsafe must be set", nameof(options));
        }

        if (options.Mode != ShellMode.Stateless)
        {
            throw new NotSupportedException("persistent PowerShell sessions are not available; use the stateless mode");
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

        var shell = _shell ?? throw new InvalidOperationException("the shell is not initialized");
        var startInfo = new ProcessStartInfo(shell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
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

        if (!string.IsNullOrWhiteSpace(_options.WorkingDirectory))
        {
            startInfo.WorkingDirectory = _options.WorkingDirectory;
        }

        ApplyEnvironment(startInfo.Environment);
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
            CaptureAsync(process.StandardOutput, stdout),
            CaptureAsync(process.StandardError, stderr));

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

    private static async Task CaptureAsync(StreamReader reader, HeadTailBuffer buffer)
    {
        var chunk = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            lock (buffer)
            {
                buffer.Append(chunk.AsSpan(0, read));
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
