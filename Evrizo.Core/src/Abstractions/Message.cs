namespace Evrizo.Core.Abstractions;

/// <summary>A value travelling along a connection, with the engine's metadata about it.</summary>
public sealed record Message(object? Payload, MessageMetadata Metadata)
{
    public Message(object? payload)
        : this(payload, MessageMetadata.Empty)
    {
    }
}
