using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

/// <summary>One transcript row as the feed shows it: its kind, text and status, the permission
/// question it holds open, the recovery a failed round offers, and the images its prompt sent.</summary>
public sealed class FeedRowViewModel : ReactiveObject
{
    public FeedRowViewModel(FeedRow row, Func<string, string, Task<CommandReply>> answer)
    {
        Value = row;
        Answer = ReactiveCommand.CreateFromTask<string>(async option =>
        {
            if (Question is { } question) await answer(option, question.Id);
        });
    }

    public FeedRow Value { get; private set; }

    public int Index => Value.Index;

    /// <summary>The session's open question when it is asked on this row, otherwise null.</summary>
    public Permission? Question { get; private set; }

    public bool IsUser => Value.Kind == "user";

    public bool IsAgent => Value.Kind == "agent";

    public bool IsTool => Value.Kind == "tool";

    public bool IsPermission => Value.Kind == "permission";

    public bool IsRoundError => Value is { Kind: FeedKind.End, Status: "error" };

    /// <summary>Model and effort changes and the ends of rounds that did not fail.</summary>
    public bool IsNote => Value.Kind is "model" or "effort" || Value.Kind == FeedKind.End && !IsRoundError;

    public bool IsAsking => Question is not null;

    /// <summary>Answers the open question with "allow-once", "allow-always" or "reject-once".</summary>
    public ReactiveCommand<string, Unit> Answer { get; }

    /// <summary>The note's text: a round's end shows its outcome, a change what it changed to.</summary>
    public string NoteText => Value.Kind == FeedKind.End ? RoundStatus.Label(Value.Status) : Value.Text;

    /// <summary>A tool call's first line, cut to 80 characters.</summary>
    public string CommandPreview
    {
        get
        {
            var line = Value.Text.Split('\n', 2)[0].Trim();
            return line.Length > 80 ? line[..79] + "…" : line;
        }
    }

    public string ToolStatus => Value.Status ?? "";

    public bool HasOutput => !string.IsNullOrEmpty(Value.Output);

    public bool NeedsRepair { get; private set; }

    public string? Provider { get; private set; }

    /// <summary>The key Retry resends; null when no retry is offered on this row.</summary>
    public string? RetryKey { get; private set; }

    public bool OfferRetry => RetryKey is not null;

    public SentImage[] Images { get; private set; } = [];

    public bool HasImages => Images.Length > 0;

    public void Update(FeedRow value, Permission? question)
    {
        Value = value;
        // A settled permission row keeps its outcome as status and asks nothing more.
        Question = question is { } asked && asked.Row == value.Index && value.Status is null ? asked : null;
        this.RaisePropertyChanged(nameof(Value));
        this.RaisePropertyChanged(nameof(Question));
        this.RaisePropertyChanged(nameof(IsAsking));
        this.RaisePropertyChanged(nameof(NoteText));
        this.RaisePropertyChanged(nameof(CommandPreview));
        this.RaisePropertyChanged(nameof(ToolStatus));
        this.RaisePropertyChanged(nameof(HasOutput));
    }

    /// <summary>The recovery the row offers: Fix while its connection needs repair, Retry with
    /// <paramref name="retryKey"/>. Whether the failure was here and is repaired is already
    /// folded into those two.</summary>
    public void SetRecovery(bool failedHere, bool needsRepair, bool repaired, string? provider, string? retryKey)
    {
        NeedsRepair = needsRepair;
        Provider = provider;
        RetryKey = retryKey;
        this.RaisePropertyChanged(nameof(NeedsRepair));
        this.RaisePropertyChanged(nameof(Provider));
        this.RaisePropertyChanged(nameof(RetryKey));
        this.RaisePropertyChanged(nameof(OfferRetry));
    }

    /// <summary>Keeps the markers that stand in this row's text; images are read from the
    /// session's cache under <paramref name="directory"/>.</summary>
    public void SetImages(string? directory, FeedImage[] images)
    {
        var next = directory is null ? [] : images.Where(image => SentImage.Valid(image, Value.Text))
            .Select(image => new SentImage(directory, image)).ToArray();
        if (next.SequenceEqual(Images)) return;
        Images = next;
        this.RaisePropertyChanged(nameof(Images));
        this.RaisePropertyChanged(nameof(HasImages));
    }
}
