/*
 * Recomputes the tray's attention target on every snapshot, but rewrites the tooltip and open
 * label only when the running or asking counts change. A null snapshot counts as zero of each.
 */
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Project tray statistics onto native shell resources.</summary>
public sealed class TrayPresenter(ITrayPresentation tray)
{
	private (int Running, int Asking)? counts;
	public Attention? Target { get; private set; }

	public void Update(ProjectView? snapshot)
	{
		Target = RailViewModel.TrayTarget(snapshot?.Waiting ?? []);
		var running = snapshot?.Running ?? 0;
		var asking = snapshot?.Asking ?? 0;
		if (counts is ({ } lastRunning, { } lastAsking)
			&& lastRunning == running && lastAsking == asking) return;
		counts = (running, asking);
		tray.ToolTip = AdeText.Format("TrayActivity", running, asking);
		tray.OpenLabel = AdeText.Format("OpenWaitingCount", asking);
	}
}
