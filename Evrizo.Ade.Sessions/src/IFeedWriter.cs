using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>Where a feed's rows are written.</summary>
public interface IFeedWriter
{
    /// <summary>Appends the row and returns its index.</summary>
    int Append(FeedRow row);
    /// <summary>Replaces a row already written.</summary>
    void Replace(FeedRow row);
}
