namespace Evrizo.Core.Automation;

/// <summary>What one executed step did: its line and verb, whether it passed, and a short detail or error.</summary>
public sealed record AutomationStepTrace(int Line, string Verb, bool Ok, string Detail);
