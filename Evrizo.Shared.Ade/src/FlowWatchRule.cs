namespace Evrizo.Shared.Ade;

/// <summary>
/// A filesystem watch rule: when a file under <see cref="Project"/>'s flow directory changes, start
/// <see cref="FlowPath"/>. The ID-bearing trigger form is <see cref="FlowTriggerView"/>.
/// </summary>
public sealed record FlowWatchRule(string Project, string FlowPath, string Policy);
