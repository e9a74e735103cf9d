/*
 * Collects lines up to a UTF-8 byte budget, counting each line plus one byte for its newline.
 */
using System.Text;

namespace Evrizo.Infrastructure.Process;

internal sealed class BoundedStringBuilder
{
    private readonly int _maxBytes;
    private readonly StringBuilder _sb = new();
    private int _bytes;

    public BoundedStringBuilder(int maxBytes) => _maxBytes = maxBytes;
    public bool Truncated { get; private set; }

    public void AppendLine(string line)
    {
        if (Truncated)
        {
            return;
        }

        var size = Encoding.UTF8.GetByteCount(line) + 1;
        // An exact fit is still accepted; the first overflow latches Truncated, so every later
        // line is dropped, even a smaller one.
        if (_bytes + size > _maxBytes)
        {
            Truncated = true;
            return;
        }

        _bytes += size;
        _sb.Append(line).Append('\n');
    }

    public override string ToString() => _sb.ToString();
}
