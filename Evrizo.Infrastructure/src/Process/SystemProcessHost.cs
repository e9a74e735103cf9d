using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Process.Native;
using Microsoft.Win32.SafeHandles;

namespace Evrizo.Infrastructure.Process;

/// <summary>
/// Starts a child process suspended and adopts it into a kill-on-close job object before
/// handing it back, so that no grandchild can escape the job between creation and adoption.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemProcessHost : IProcessHost
{
    /// <summary>Prefix for a Evrizo credential variable: stripped from the child's environment
    /// when the request asks for it.</summary>
    private const string CredentialEnvPrefix = "EVRIZO_CREDENTIAL_";

    /// <summary>
    /// These are the Win32 creation-flag values for CREATE_SUSPENDED, CREATE_NEW_PROCESS_GROUP and
    /// CREATE_UNICODE_ENVIRONMENT.
    /// </summary>
    private const uint CreateSuspended = 0x00000004;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    public Evrizo.Core.Abstractions.IProcessHandle StartSuspended(Evrizo.Core.Abstractions.ProcessRequest request)
    {
        var job = CreateKillOnCloseJob();
        try
        {
            var commandLine = BuildCommandLine(request);
            var envBlock = BuildEnvironmentBlock(request);
            var startInfo = new STARTUPINFO
            {
                cb = (uint)Marshal.SizeOf<STARTUPINFO>()
            };

            // Pin the environment block for the CreateProcess call only.
            var envHandle = GCHandle.Alloc(envBlock, GCHandleType.Pinned);
            try
            {
                // The block is a char array of UTF-16 text, so CREATE_UNICODE_ENVIRONMENT must
                // stay set. CREATE_SUSPENDED keeps the child from running, and spawning
                // grandchildren, until it is inside the job.
                if (!Kernel32.CreateProcess(
                        null,
                        commandLine,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        bInheritHandles: false,
                        CreateUnicodeEnvironment | CreateNewProcessGroup | CreateSuspended,
                        envHandle.AddrOfPinnedObject(),
                        request.WorkingDirectory,
                        in startInfo,
                        out var processInformation))
                {
                    throw new ProcessStartException(request.FileName, new Win32Exception(Marshal.GetLastPInvokeError()));
                }

                var process = new SafeProcessHandle(processInformation.hProcess, ownsHandle: true);
                var thread = WrapThread(processInformation.hThread);

                // Adoption strictly before resume — never resume and then adopt.
                if (!Kernel32.AssignProcessToJobObject(job, process))
                {
                    // The error is read before any further Win32 call can overwrite the last
                    // error.
                    var error = new Win32Exception(Marshal.GetLastPInvokeError());
                    // A suspended child that never joined the job would otherwise be left paused
                    // and outside any kill-on-close group, so it is ended here with exit code 1.
                    Kernel32.TerminateProcess(process, 1);
                    process.Dispose();
                    thread.Dispose();
                    throw new ProcessStartException(request.FileName, error);
                }

                // On success the returned handle takes ownership of the job. Closing the job kills
                // the child and everything it spawned.
                return new WindowsProcessHandle(job, process, thread, (int)processInformation.dwProcessId);
            }
            finally
            {
                envHandle.Free();
            }
        }
        catch
        {
            // This runs on every failure path, including a failed CreateProcess. The job is closed
            // only when no handle took ownership of it.
            job.Dispose();
            throw;
        }
    }

    private static SafeJobHandle CreateKillOnCloseJob()
    {
        var job = Kernel32.CreateJobObject(IntPtr.Zero, IntPtr.Zero);
        if (job.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        // With KILL_ON_JOB_CLOSE, closing the last job handle terminates every process in the job.
        info.BasicLimitInformation.LimitFlags = (uint)JobObjectLimitFlags.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!Kernel32.SetInformationJobObject(
                job,
                (int)JobObjectInformationClass.JobObjectExtendedLimitInformation,
                in info,
                (uint)Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
        {
            // Captured before Dispose because closing the handle can reset the last error.
            var setterError = new Win32Exception(Marshal.GetLastPInvokeError());
            job.Dispose();
            throw setterError;
        }

        return job;
    }

    /// <summary>
    /// Adopts the thread handle CreateProcess already returned into a <see cref="SafeThreadHandle"/>
    /// via <see cref="Marshal.InitHandle"/>, so the handle is closed when the wrapper is disposed.
    /// </summary>
    private static SafeThreadHandle WrapThread(IntPtr raw)
    {
        var handle = new SafeThreadHandle();
        // From here the wrapper owns the raw thread handle and closes it on Dispose.
        Marshal.InitHandle(handle, raw);
        return handle;
    }

    /// <remarks>
    /// Prefers <see cref="ProcessRequest.RawArgumentLine"/>, the caller's already-quoted argument
    /// segment, appended verbatim after the file name; otherwise the argument list is composed
    /// with <see cref="CrtQuote(string, bool)"/>.
    /// </remarks>
    private static StringBuilder BuildCommandLine(Evrizo.Core.Abstractions.ProcessRequest request)
    {
        if (request.RawArgumentLine is not null)
        {
            var raw = QuoteIfNeeded(request.FileName) + " " + request.RawArgumentLine;
            // CreateProcess may write into the command-line buffer, so it is passed as a writable
            // StringBuilder with one extra slot for the terminating NUL.
            return new StringBuilder(raw, raw.Length + 1);
        }

        var line = ComposeArgumentList(request.FileName, request.Arguments);
        return new StringBuilder(line, line.Length + 1);
    }

    private static string ComposeArgumentList(string fileName, IReadOnlyList<string> arguments)
    {
        var builder = new StringBuilder();
        // The file name is always quoted, even without spaces.
        builder.Append(CrtQuote(fileName, forceQuote: true));
        foreach (var arg in arguments)
        {
            builder.Append(' ');
            builder.Append(CrtQuote(arg));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Wraps the value in double quotes when it contains a space or tab and is not already
    /// enclosed in quotes.
    /// </summary>
    private static string QuoteIfNeeded(string s)
    {
        // This only adds surrounding quotes. Embedded quotes and backslashes are not escaped, and
        // a value that already starts and ends with a quote is passed through unchanged.
        if (s.IndexOfAny(new[] { ' ', '\t' }) < 0 || (s.StartsWith('"') && s.EndsWith('"')))
        {
            return s;
        }

        return "\"" + s + "\"";
    }

    /// <remarks>
    /// Standard CRT rules for CreateProcess's command line: quote only args that are empty or
    /// contain whitespace/quotes; escape embedded quotes with a backslash; double preceding
    /// backslashes only when they immediately precede a quote or the closing quote of the
    /// wrapping pair.
    /// </remarks>
    internal static string CrtQuote(string arg, bool forceQuote = false)
    {
        // An empty argument must be quoted, because an unquoted empty string would vanish from the
        // command line.
        if (!forceQuote && arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
        {
            return arg;
        }

        var builder = new StringBuilder();
        builder.Append('"');
        for (var i = 0; i < arg.Length; i++)
        {
            var backslashes = 0;
            while (i < arg.Length && arg[i] == '\\')
            {
                backslashes++;
                i++;
            }

            // For example, c:\dir\ becomes "c:\dir\\".
            if (i == arg.Length)
            {
                // Trailing backslashes: double them so they don't swallow the closing quote.
                builder.Append('\\', backslashes * 2);
                break;
            }

            // Backslashes before a quote are doubled and one more escapes the quote. For example,
            // a\"b becomes "a\\\"b".
            if (arg[i] == '"')
            {
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
            }
            else
            {
                builder.Append('\\', backslashes);
                builder.Append(arg[i]);
            }
        }

        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Builds a Unicode environment block: the inherited variables (credential-prefixed ones
    /// dropped when <see cref="ProcessRequest.StripCredentialEnvironment"/> is set), then the
    /// overlay, sorted case-insensitively as CreateProcess requires, each entry NUL-terminated
    /// and the block NUL-terminated.
    /// </summary>
    private static char[] BuildEnvironmentBlock(ProcessRequest request)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // A null value becomes an empty string, so the entry is written as KEY=.
            environment[(string)entry.Key] = (string?)entry.Value ?? string.Empty;
        }

        if (request.StripCredentialEnvironment)
        {
            // The keys are copied to a list first so the dictionary is not modified while it is
            // being enumerated.
            var credentialKeys = environment.Keys
                .Where(k => k.StartsWith(CredentialEnvPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var key in credentialKeys)
            {
                environment.Remove(key);
            }
        }

        if (request.EnvironmentOverlay is not null)
        {
            foreach (var (key, value) in request.EnvironmentOverlay)
            {
                // The overlay is applied after stripping, so it can set a credential-prefixed
                // variable again. Keys match case-insensitively, which means an overlay key
                // replaces an inherited one that differs only in case.
                environment[key] = value;
            }
        }

        var block = new StringBuilder();
        // CreateProcess expects the block sorted case-insensitively by name.
        foreach (var (key, value) in environment.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            block.Append(key).Append('=').Append(value).Append('\0');
        }

        block.Append('\0');
        return block.ToString().ToCharArray();
    }
}
