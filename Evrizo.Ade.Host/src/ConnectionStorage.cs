using Evrizo.Infrastructure.Local;

namespace Evrizo.Ade.Host;

internal sealed partial class ConnectionStorage
{
    /// <summary>
    /// Settles a recorded key change: of its old and new slot, each one the published
    /// <see cref="State"/> does not refer to is deleted, then the record. The state decides either
    /// way: with <paramref name="keepCurrent"/> (start-up) it is the snapshot loaded from disk, so
    /// its key is kept; after a write it is the one just published, or the previous one when
    /// publishing failed.
    /// </summary>
    private void FinishKeyChange(bool keepCurrent)
    {
        if (!File.Exists(transaction)) return;
        var change = AtomicJsonFile.TryRead<KeyChange>(transaction);
        if (change is not null)
        {
            var referenced = State.Connections.Select(c => c.KeySlot).OfType<string>().ToHashSet();
            foreach (var slot in new[] { change.Old, change.New }.OfType<string>().Distinct())
                if (!referenced.Contains(slot)) keys.Write(slot, null);
        }
        AtomicJsonFile.Delete(transaction);
    }
}
