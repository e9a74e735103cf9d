namespace Evrizo.Core.Abstractions;

/// <summary>
/// TypeId carries the unknown id, so callers need not parse the message.
/// </summary>
public sealed class UnknownNodeTypeException : Exception
{
    public UnknownNodeTypeException(string typeId)
        : base($"Unknown node type '{typeId}'.")
    {
        TypeId = typeId;
    }

    public string TypeId { get; }
}
