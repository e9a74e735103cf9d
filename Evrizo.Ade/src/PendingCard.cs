/*
 * Labels a pending message as queued or sending, and prefixes that label to its preview.
 */
namespace Evrizo.Ade;

public sealed record PendingCard(Evrizo.Shared.Ade.PendingMessage Message, bool IsQueued)
{
    public string AccessibleName => Status + ": " + Message.Preview;

    public string Status => IsQueued ? Evrizo.Shared.Ade.AdeText.Get("Queued") : Evrizo.Shared.Ade.AdeText.Get("Sending");
}
