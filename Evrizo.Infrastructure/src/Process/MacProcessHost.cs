/*
 * Starts a program on macOS through posix_spawnp, stopped and in a new process group whose id
 * equals the child's pid. It returns a MacProcessHandle that later resumes or kills that group.
 * StartSuspended builds null-terminated argv and envp arrays in unmanaged memory and sets up spawn
 * attributes and an optional chdir file action. It releases every native allocation in finally
 * blocks, whether the spawn succeeds or not. BuildEnvironment merges the inherited environment,
 * the optional credential stripping and the request's overlay.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Process;

[SupportedOSPlatform("macos")]
public sealed class MacProcessHost : IProcessHost
{
    private static class Native
    {
        private const string LibSystem = "/usr/lib/libSystem.B.dylib";

        [DllImport(LibSystem)]
        public static extern int posix_spawnp(
            out int pid,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            nint fileActions,
            nint attributes,
            nint argv,
            nint envp);

        [DllImport(LibSystem)]
        public static extern int posix_spawnattr_init(ref nint attributes);

        [DllImport(LibSystem)]
        public static extern int posix_spawnattr_destroy(ref nint attributes);

        [DllImport(LibSystem)]
        public static extern int posix_spawnattr_setflags(ref nint attributes, short flags);

        [DllImport(LibSystem)]
        public static extern int posix_spawnattr_setpgroup(ref nint attributes, int processGroup);

        [DllImport(LibSystem)]
        public static extern int posix_spawn_file_actions_init(ref nint actions);

        [DllImport(LibSystem)]
        public static extern int posix_spawn_file_actions_destroy(ref nint actions);

        [DllImport(LibSystem)]
        public static extern int posix_spawn_file_actions_addchdir_np(
            ref nint actions,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    }

    private const string CredentialEnvPrefix = "EVRIZO_CREDENTIAL_";
    private const short PosixSpawnSetPGroup = 2;
    private const short PosixSpawnStartSuspended = 128;

    public IProcessHandle StartSuspended(ProcessRequest request)
    {
        // Raw argument lines are rejected before any native memory is allocated.
        if (request.RawArgumentLine is not null)
        {
            throw new ProcessStartException(request.FileName,
                new NotSupportedException("raw command lines are Windows-only; use structured arguments on macOS"));
        }

        nint attributes = 0;
        nint fileActions = 0;
        // argv[0] is the file name itself, followed by the request's arguments; both arrays are
        // freed when the method returns.
        using var argv = new NativeStringArray([request.FileName, .. request.Arguments]);
        using var envp = new NativeStringArray(BuildEnvironment(request));
        try
        {
            Check(Native.posix_spawnattr_init(ref attributes), request.FileName);
            Check(Native.posix_spawnattr_setflags(
                ref attributes,
                (short)(PosixSpawnSetPGroup | PosixSpawnStartSuspended)),
                request.FileName);
            // Together with the SETPGROUP flag, group 0 makes the child's process group id equal
            // to its own pid, which is what MacProcessHandle targets with kill(-Pid).
            Check(Native.posix_spawnattr_setpgroup(ref attributes, 0), request.FileName);

            nint fileActionsPtr = nint.Zero;
            // A chdir action is created only for a non-blank working directory; otherwise a null
            // file-actions pointer is passed and the child keeps the parent's current directory.
            if (!string.IsNullOrWhiteSpace(request.WorkingDirectory))
            {
                Check(Native.posix_spawn_file_actions_init(ref fileActions), request.FileName);
                Check(Native.posix_spawn_file_actions_addchdir_np(ref fileActions, request.WorkingDirectory!),
                    request.FileName);
                // posix_spawnp takes pointers to the attribute and file-action objects, so each
                // opaque handle value is copied into a pointer-sized unmanaged slot and that
                // slot's address is passed.
                fileActionsPtr = Marshal.AllocHGlobal(nint.Size);
                Marshal.WriteIntPtr(fileActionsPtr, fileActions);
            }

            var attributesPtr = Marshal.AllocHGlobal(nint.Size);
            try
            {
                Marshal.WriteIntPtr(attributesPtr, attributes);
                // posix_spawnp searches PATH when the file name contains no slash; Check turns a
                // non-zero result into ProcessStartException.
                Check(Native.posix_spawnp(out var pid, request.FileName, fileActionsPtr, attributesPtr, argv.Pointer,
                    envp.Pointer), request.FileName);
                return new MacProcessHandle(pid);
            }
            finally
            {
                Marshal.FreeHGlobal(attributesPtr);
                if (fileActionsPtr != nint.Zero)
                {
                    Marshal.FreeHGlobal(fileActionsPtr);
                }
            }
        }
        finally
        {
            if (fileActions != nint.Zero)
            {
                Native.posix_spawn_file_actions_destroy(ref fileActions);
            }

            if (attributes != nint.Zero)
            {
                Native.posix_spawnattr_destroy(ref attributes);
            }
        }
    }

    private static IReadOnlyList<string> BuildEnvironment(ProcessRequest request)
    {
        // Ordinal keys keep names that differ only in case distinct; later sources overwrite
        // earlier ones, so the overlay wins over inherited values.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            values[(string)entry.Key] = (string?)entry.Value ?? string.Empty;
        }

        if (request.StripCredentialEnvironment)
        {
            // ToArray snapshots the matching keys, so removing them does not modify the dictionary
            // during enumeration.
            foreach (var key in values.Keys.Where(key => key.StartsWith(CredentialEnvPrefix, StringComparison.Ordinal))
                         .ToArray())
            {
                values.Remove(key);
            }
        }

        if (request.EnvironmentOverlay is not null)
        {
            foreach (var (key, value) in request.EnvironmentOverlay)
            {
                values[key] = value;
            }
        }

        // Sorted NAME=VALUE entries give the child a deterministic environment order.
        return values.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
            .Select(static pair => pair.Key + "=" + pair.Value)
            .ToArray();
    }

    private static void Check(int status, string fileName)
    {
        // posix_spawn functions return the error number directly rather than setting errno, so the
        // status itself becomes the Win32Exception code.
        if (status is 0)
        {
            return;
        }

        throw new ProcessStartException(fileName, new Win32Exception(status));
    }

    private sealed class NativeStringArray : IDisposable
    {
        private readonly nint[] _strings;

        /// <summary>
        /// Each string is copied to unmanaged UTF-8, and the pointer array gets one extra slot for
        /// the terminating null entry; three values need four slots.
        /// </summary>
        public NativeStringArray(IReadOnlyList<string> values)
        {
            _strings = values.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
            Pointer = Marshal.AllocHGlobal((_strings.Length + 1) * nint.Size);
            for (var index = 0; index < _strings.Length; index++)
            {
                Marshal.WriteIntPtr(Pointer, index * nint.Size, _strings[index]);
            }

            Marshal.WriteIntPtr(Pointer, _strings.Length * nint.Size, nint.Zero);
        }

        public nint Pointer { get; }

        public void Dispose()
        {
            foreach (var value in _strings)
            {
                Marshal.FreeCoTaskMem(value);
            }

            Marshal.FreeHGlobal(Pointer);
        }
    }
}
