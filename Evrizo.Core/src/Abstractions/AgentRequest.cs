namespace Evrizo.Core.Abstractions;

/// <summary>One agent run: the provider to use, the task, and the tools and limits granted.</summary>
public sealed record AgentRequest
{
    public AgentProtocol Protocol { get; init; }
    public string BaseUrl { get; init; } = "";
    public string Model { get; init; } = "";
    public string? ApiKey { get; init; }

    /// <summary>The user task the agent works on.</summary>
    public string Task { get; init; } = "";

    public string? Instructions { get; init; }

    /// <summary>Instructions for the harness that drives the agent's loop.</summary>
    public string? HarnessInstructions { get; init; }

    /// <summary>Root for file tools and the shell; tools are confined to it.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>When set, the final answer must match this schema.</summary>
    public string? JsonSchema { get; init; }

    public int? MaxIterations { get; init; }

    /// <summary>When set, the agent loops until its todos are done, at most this many times.</summary>
    public int? LoopMaxIterations { get; init; }

    public int? MaxOutputTokens { get; init; }
    public int? MaxContextWindowTokens { get; init; }

    /// <summary>Wall-clock limit for the whole run; 0 means none.</summary>
    public int TimeoutMilliseconds { get; init; }

    public AgentFileOptions Files { get; init; } = new(false, false);

    /// <summary>A shell tool for the agent; null gives none.</summary>
    public AgentShellOptions? Shell { get; init; }

    /// <summary>Values redacted from any text the run reports.</summary>
    public IReadOnlyList<string> SensitiveValues { get; init; } = [];
}

/// <summary>File tools rooted at the working directory; writing needs <paramref name="AllowWrite"/>.</summary>
public sealed record AgentFileOptions(bool Enabled, bool AllowWrite);
