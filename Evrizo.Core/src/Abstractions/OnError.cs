namespace Evrizo.Core.Abstractions;

/// <summary>What the engine does once a node's retries are spent.</summary>
public enum OnError
{
    /// <summary>Fail the run.</summary>
    Stop,
    /// <summary>Record the failure and let independent branches go on.</summary>
    Continue,
    /// <summary>Route the failure message to the node's <c>error</c> output.</summary>
    Error,
}
