/*
 * Checks on Linux whether a StatusNotifier tray host exists by running gdbus. Monitor keeps a
 * gdbus monitor process alive and invokes the callback for every output line. CheckAsync reads the
 * watcher's host-registered property once. On other systems Monitor returns null and CheckAsync
 * returns true.
 */
using System.Diagnostics;
using System.Reactive.Disposables;

namespace Evrizo.Ade;

/// <summary>Observe StatusNotifier host registration on the session bus.</summary>
internal static class TrayAvailability
{
	public static IDisposable? Monitor(Action changed)
	{
		if (!OperatingSystem.IsLinux()) return null;
		var start = new ProcessStartInfo("gdbus")
		{
			RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
		};
		foreach (var value in new[] { "monitor", "--session", "--dest", "org.kde.StatusNotifierWatcher" })
			start.ArgumentList.Add(value);
		// A missing gdbus surfaces as Win32Exception and yields null, the same result as a
		// non-Linux system.
		try
		{
			var process = Process.Start(start)!;
			// Any output line triggers changed, without parsing. Standard error is read only to
			// keep its pipe drained.
			process.OutputDataReceived += (_, _) => changed();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Disposing kills the monitor if it still runs, waits for it to exit and releases the
			// process.
			return Disposable.Create(() =>
			{
				try { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
				finally { process.Dispose(); }
			});
		}
		catch (System.ComponentModel.Win32Exception) { return null; }
	}

	public static async Task<bool> CheckAsync()
	{
		if (!OperatingSystem.IsLinux()) return true;
		const string service = "org.kde.StatusNotifierWatcher";
		const string prop = "IsStatusNotifierHostRegistered";
		try
		{
			var start = new ProcessStartInfo("gdbus")
			{
				RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
			};
			foreach (var value in new[] { "call", "--session", "--timeout", "2", "--dest", service,
				"--object-path", "/StatusNotifierWatcher",
				"--method", "org.freedesktop.DBus.Properties.Get", service, prop })
				start.ArgumentList.Add(value);
			using var process = Process.Start(start)!;
			// Drain both pipes while waiting; DBus errors can exceed a pipe's buffer.
			var output = process.StandardOutput.ReadToEndAsync();
			var error = process.StandardError.ReadToEndAsync();
			await Task.WhenAll(output, error, process.WaitForExitAsync());
			// Registration requires exit code 0 and a reply containing "true".
			return process.ExitCode == 0 && output.Result.Contains("true", StringComparison.Ordinal);
		}
		catch (System.ComponentModel.Win32Exception) { return false; }
	}
}
