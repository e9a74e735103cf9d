using System.Reactive.Linq;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

/// <summary>Delivers the host's snapshots on the main thread: each view follows at most one batch
/// later, the batch's last view winning, so a burst of model changes reads as one instead of stalling
/// every receiver behind each frame.</summary>
internal sealed class SnapshotBatch(Action<ProjectView> deliver) : IDisposable
{
    private readonly Action<ProjectView> deliver = deliver;

    private readonly object gate = new();

    private ProjectView? latest;

    private IDisposable? scheduled;

    /// <summary>Holds the view, scheduling its hand-over once per batch interval.</summary>
    public void Post(ProjectView view)
    {
        lock (gate)
        {
            latest = view;
            // Only the first Post in a window starts the 32 ms timer. Later Posts just replace
            // latest, so a burst yields one delivery.
            scheduled ??= ReactiveUI.Primitives.LinqExtensions.ObserveOn(
                    Observable.Timer(TimeSpan.FromMilliseconds(32)), RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => Flush());
        }
    }

    private void Flush()
    {
        ProjectView? view;
        lock (gate)
        {
            view = latest;
            latest = null;
            // Clearing scheduled under the lock lets the next Post start a new batch.
            scheduled = null;
        }

        // Outside the lock even though the scheduler already queued this on the main thread: the
        // lock guards accumulation, and a consumer that re-enters Post must not find it still held.
        if (view is { })
        {
            deliver(view);
        }
    }

    /// <summary>Cancels a batch the dispose overtook before it fires.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            // The field is not nulled here, so a Post after Dispose finds it set and schedules
            // nothing.
            scheduled?.Dispose();
            latest = null;
        }
    }
}
