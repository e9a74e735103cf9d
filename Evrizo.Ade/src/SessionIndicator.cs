using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// Session status derived from the daemon session, not from transcript row kind.
public sealed record SessionIndicator(string Kind)
{
    /// Waiting on the user: an agent permission or question, or a paused flow.
    public bool IsQuestion => Kind is "permission" or "flow_paused";
    public bool IsError => Kind is "error" or "flow_failed";
    public bool IsRunning => Kind is "running";
    public bool IsSuccess => Kind is "end_turn" or "flow_finished";

    public string Label => Kind switch
    {
        "permission" => AdeText.Get("WaitingForPermission"),
        "running" => AdeText.Get("Working"),
        "error" => AdeText.Get("Error"),
        "idle" => AdeText.Get("Idle"),
        _ => RoundStatus.Label(Kind),
    };

    public static SessionIndicator From(SessionView? view) => new(view is null ? "idle" :
        view.Question is not null || view.State is "requires_action" ? "permission" :
        view.State is "running" ? "running" :
        view.Error is not null || view.Finished?.Reason == "error" ? "error" : "idle");

    /// A paused flow comes first, then an agent waiting on the user, then running and failed states.
    public static SessionIndicator? FromFlow(FlowRunView? run, SessionIndicator? agent) => run?.State switch
    {
        "paused" => new("flow_paused"),
        _ when agent is { IsQuestion: true } => agent,
        "running" => new("running"),
        _ when agent is { IsRunning: true } => new("running"),
        "failed" => new("flow_failed"),
        _ when agent is { IsError: true } => agent,
        _ => null,
    };
}
