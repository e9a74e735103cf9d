using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// Which loop iteration and which scattered part a message belongs to: the loop frames
/// (<c>loop:&lt;looperId&gt;</c>) and the parts frame (<c>parts</c>) of its metadata. Messages
/// join in one activation only when their correlations are equal. Equality compares the frames by
/// value; <see cref="None"/> (the default) has no frames.
/// </summary>
public readonly struct Correlation : IEquatable<Correlation>
{
    private const string LoopPrefix = "loop:";
    private const string PartsKey = "parts";

    // Sorted by looper id, so equal frame sets compare and hash alike.
    private readonly (string LooperId, LoopFrame Frame)[]? _frames;
    private readonly PartsFrame? _parts;

    private Correlation((string LooperId, LoopFrame Frame)[]? frames, PartsFrame? parts)
    {
        _frames = frames is { Length: > 0 } ? frames : null;
        _parts = parts;
    }

    public static Correlation None => default;

    /// <summary>The loop frames, ordered by looper id.</summary>
    public IEnumerable<(string LooperId, LoopFrame Frame)> Frames => _frames ?? [];

    public bool HasParts => _parts is not null;

    public static Correlation FromMessage(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var frames = new List<(string, LoopFrame)>();
        PartsFrame? parts = null;
        foreach (var key in message.Metadata.Keys)
        {
            if (key.StartsWith(LoopPrefix, StringComparison.Ordinal)
                && message.Metadata.TryGet(key, out var value) && value is LoopFrame frame)
            {
                frames.Add((key[LoopPrefix.Length..], frame));
            }
            else if (key == PartsKey && message.Metadata.TryGet(key, out var p) && p is PartsFrame partsFrame)
            {
                parts = partsFrame;
            }
        }
        // Metadata keys come in ordinal order, so the frames are already sorted by looper id.
        return new Correlation(frames.ToArray(), parts);
    }

    public bool TryGetParts([NotNullWhen(true)] out PartsFrame? parts)
    {
        parts = _parts;
        return parts is not null;
    }

    public bool TryGetFrame(string looperId, [NotNullWhen(true)] out LoopFrame? frame)
    {
        foreach (var (id, f) in Frames)
        {
            if (id == looperId)
            {
                frame = f;
                return true;
            }
        }
        frame = null;
        return false;
    }

    /// <summary>A copy with <paramref name="looperId"/>'s frame set to <paramref name="frame"/>.</summary>
    public Correlation With(string looperId, LoopFrame frame)
    {
        var frames = Frames.Where(f => f.LooperId != looperId).Append((LooperId: looperId, Frame: frame))
            .OrderBy(f => f.LooperId, StringComparer.Ordinal).ToArray();
        return new Correlation(frames, _parts);
    }

    /// <summary>
    /// A copy without the frame of the looper <paramref name="nodeId"/>, i.e. the correlation a
    /// looper's own activation is keyed by; unchanged for any other node.
    /// </summary>
    public Correlation WithoutSelf(string nodeId)
    {
        if (_frames is null || _frames.All(f => f.LooperId != nodeId)) return this;
        return new Correlation(_frames.Where(f => f.LooperId != nodeId).ToArray(), _parts);
    }

    public Correlation WithoutParts() => new(_frames, null);

    /// <summary>
    /// A copy keeping only the frames of the given loopers, as seen from an output that sits in
    /// those loops. The parts frame is dropped: a template reference never reads a scattered part.
    /// </summary>
    public Correlation RestrictTo(IReadOnlySet<string> looperIds)
    {
        ArgumentNullException.ThrowIfNull(looperIds);
        if (_frames is null) return WithoutParts();
        return new Correlation(_frames.Where(f => looperIds.Contains(f.LooperId)).ToArray(), null);
    }

    public bool Equals(Correlation other)
    {
        if (!Equals(_parts, other._parts)) return false;
        var mine = _frames ?? [];
        var theirs = other._frames ?? [];
        if (mine.Length != theirs.Length) return false;
        for (var i = 0; i < mine.Length; i++)
        {
            if (mine[i].LooperId != theirs[i].LooperId || !Equals(mine[i].Frame, theirs[i].Frame)) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is Correlation other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var (id, frame) in Frames)
        {
            hash.Add(id, StringComparer.Ordinal);
            hash.Add(frame);
        }
        hash.Add(_parts);
        return hash.ToHashCode();
    }

    public static bool operator ==(Correlation left, Correlation right) => left.Equals(right);

    public static bool operator !=(Correlation left, Correlation right) => !left.Equals(right);

    /// <summary>E.g. <c>[loop1#3@i2, parts p7 1/4]</c>, or <c>[]</c> for <see cref="None"/>.</summary>
    public override string ToString()
    {
        var text = new StringBuilder("[");
        foreach (var (id, frame) in Frames)
        {
            if (text.Length > 1) text.Append(", ");
            text.Append(id).Append('#').Append(frame.InstanceId).Append("@i").Append(frame.Iteration);
        }
        if (_parts is not null)
        {
            if (text.Length > 1) text.Append(", ");
            text.Append("parts ").Append(_parts.Id).Append(' ').Append(_parts.Index).Append('/').Append(_parts.Count);
        }
        return text.Append(']').ToString();
    }
}
