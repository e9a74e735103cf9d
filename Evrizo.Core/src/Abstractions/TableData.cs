namespace Evrizo.Core.Abstractions;

/// <summary>Rows passed into and out of an <see cref="ITriggerNode"/>.</summary>
public sealed class TableData
{
    /// <summary>No rows.</summary>
    public static TableData Empty { get; } = new();
}
