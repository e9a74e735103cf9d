namespace Evrizo.Core.Abstractions;

/// <summary>What a port or parameter carries.</summary>
public enum PortKind
{
    /// <summary>Any value; no shape is promised.</summary>
    Data,
    Text,
    Json,
    Binary,
    /// <summary>A 64-bit integer.</summary>
    I64,
    /// <summary>A file-system path.</summary>
    Path,
    /// <summary>A secret; editors mask it.</summary>
    Secret,
    /// <summary>A control signal whose arrival matters, not its value.</summary>
    Execution,
}
