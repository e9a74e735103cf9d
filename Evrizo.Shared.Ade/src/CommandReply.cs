namespace Evrizo.Shared.Ade;

/// <summary>A successful command reply; <see cref="Error"/> carries failures.</summary>
public sealed record CommandReply {
  /// <summary>True for AdeHost's missing-model handoff reply.</summary>
  public bool RequiresModel { get; init; }

  /// <summary>Whether the command was accepted.</summary>
  public bool Accepted { get; init; }

  /// <summary>Command identifier when one is assigned.</summary>
  public string? Id { get; init; }

  /// <summary>Failure detail when <see cref="Accepted"/> is false.</summary>
  public string? Error { get; init; }

  /// <summary>Session list for session queries.</summary>
  public SavedSession[]? History { get; init; }

  /// <summary>Conversation rows for a resumed agent session.</summary>
  public FeedRow[]? Rows { get; init; }

  /// <summary>Project state returned after state-changing commands.</summary>
  public ProjectView? View { get; init; }

  /// <summary>Requested provider snapshot when one was not already supplied.</summary>
  public ProviderState? Connections { get; init; }

  /// <summary>Editable provider catalogue.</summary>
  public ProviderKind[]? Catalog { get; init; }

  /// <summary>Bounded operator outcome summary.</summary>
  public string? Outcome { get; init; }

  /// <summary>Flow run state.</summary>
  public FlowRunView? FlowRun { get; init; }

  /// <summary>Run history for pipelines.</summary>
  public FlowRunView[]? FlowRuns { get; init; }

  /// <summary>Persisted run log.</summary>
  public FlowLogRow[]? FlowLogs { get; init; }

  /// <summary>Output of a single pipeline node.</summary>
  public FlowNodeOutputReply? NodeOutput { get; init; }

  /// <summary>Validation findings.</summary>
  public FlowValidationItem[]? Validation { get; init; }

  /// <summary>Raw pipeline text.</summary>
  public string? FlowText { get; init; }

  /// <summary>Saved pipeline path.</summary>
  public string? FlowPath { get; init; }

  /// <summary>Pipeline trigger information.</summary>
  public FlowTriggerView? Trigger { get; init; }

  /// <summary>Persistent coordinator state returned with provider-session commands.</summary>
  public CoordinatorView? Coordinator { get; init; }

  /// <summary>Managed session information.</summary>
  public ManagedSessionInfo? ManagedSession { get; init; }

  /// <summary>Managed sessions in the selected project.</summary>
  public ManagedSessionInfo[]? ManagedSessions { get; init; }
}
