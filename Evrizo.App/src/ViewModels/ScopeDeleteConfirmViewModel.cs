/*
 * Builds delete-confirmation text, naming both boundaries for exactly one pair and quoting the
 * count otherwise, zero included.
 */
namespace Evrizo.App.ViewModels;

public sealed class ScopeDeleteConfirmViewModel
{
    public ScopeDeleteConfirmViewModel(int pairCount)
    {
        PairCount = pairCount;
    }

    public int PairCount { get; }

    public string Message => PairCount == 1
        ? "This is a scope pair. Delete both process.start and process.kill?"
        : $"This deletes {PairCount} scope pairs. Delete both boundaries of each?";
}
