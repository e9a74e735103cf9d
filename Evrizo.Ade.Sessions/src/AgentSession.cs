/*
 * Declares a command outcome (an accepted flag with an optional exception) and a record grouping a
 * launcher, two model-choice callbacks, a rejection callback and a stopping token.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Shared.Ade;
namespace Evrizo.Ade.Sessions;


public sealed record SessionCommandResult(bool Accepted, Exception? Failure = null);

public sealed record SessionEnvironment(
    IAgentLauncher Launcher,
    Func<ModelChoice, AgentRun> Resolve,
    Func<ModelChoice, ModelChoice> SelectModel,
    Action<string, long> Reject,
    CancellationToken Stopping = default);
