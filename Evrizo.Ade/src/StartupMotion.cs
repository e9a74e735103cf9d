/*
 * Decides whether animation is allowed. On Windows it asks SystemParametersInfoW for client-area
 * animation. On macOS it reads the accessibility reduceMotion default, and elsewhere the GNOME
 * enable-animations setting, both through the injected process runner.
 */
using System.Runtime.InteropServices;
using Evrizo.Core.Abstractions;

namespace Evrizo.Ade;

/// <summary>Ask the desktop whether animations are enabled.</summary>
internal sealed class StartupMotion(IProcessRunner runner)
{
	private const uint GetClientAreaAnimation = 0x1042;

	[DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", ExactSpelling = true)]
	private static extern bool SystemParametersInfoW(uint action, uint parameter, out int value, uint flags);

	public async Task<bool> IsAllowedAsync(CancellationToken ct)
	{
		if (OperatingSystem.IsWindows())
			return SystemParametersInfoW(GetClientAreaAnimation, 0, out var enabled, 0) && enabled != 0;
		var mac = OperatingSystem.IsMacOS();
		var request = mac
			? new ProcessRequest("/usr/bin/defaults", ["read", "com.apple.universalaccess", "reduceMotion"], null, null, null, 750, 128, true, null, null)
			: new ProcessRequest("gsettings", ["get", "org.gnome.desktop.interface", "enable-animations"], null, null, null, 750, 128, true, null, null);
		// If the tool cannot be started, motion is allowed; cancellation through the caller's
		// token returns false instead of throwing.
		try
		{
			var result = await runner.RunAsync(request, ct).ConfigureAwait(false);
			// macOS allows motion unless the output reads 1, and other systems unless it reads
			// false, so empty or unexpected output counts as allowed.
			return mac ? result.StdOut.Trim() != "1" : result.StdOut.Trim() != "false";
		}
		catch (ProcessStartException) { return true; }
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
	}
}
