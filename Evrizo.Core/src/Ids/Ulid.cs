using System.Security.Cryptography;

namespace Evrizo.Core.Ids;

/// <summary>
/// Lexicographically sortable identifiers: 26 Crockford base-32 characters, the first 10 holding
/// the Unix time in milliseconds and the last 16 holding 80 random bits. Ids minted within the
/// same millisecond increment the random part, so they still sort in creation order.
/// </summary>
public static class Ulid
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly object Gate = new();
    private static long _lastTime = -1;
    private static readonly byte[] LastRandom = new byte[10];

    /// <summary>A new id, e.g. <c>01HZX3J9K8Q2W5T7V4N6M8P0RA</c>.</summary>
    public static string NewId()
    {
        Span<byte> bytes = stackalloc byte[16];
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now <= _lastTime)
            {
                // Same (or an earlier, clock-stepped) millisecond: keep the last time and add one
                // to the random part. On the rare overflow of all 80 bits the time moves on by one.
                now = _lastTime;
                if (!Increment(LastRandom))
                {
                    now++;
                    RandomNumberGenerator.Fill(LastRandom);
                }
            }
            else
            {
                RandomNumberGenerator.Fill(LastRandom);
            }
            _lastTime = now;
            for (var i = 5; i >= 0; i--)
            {
                bytes[i] = (byte)(now & 0xFF);
                now >>= 8;
            }
            LastRandom.CopyTo(bytes[6..]);
        }
        return Encode(bytes);
    }

    private static bool Increment(byte[] value)
    {
        for (var i = value.Length - 1; i >= 0; i--)
        {
            if (++value[i] != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// 128 bits as 26 five-bit groups, most significant first; the leading group holds only the
    /// top 3 bits.
    /// </summary>
    private static string Encode(ReadOnlySpan<byte> bytes)
    {
        Span<char> chars = stackalloc char[26];
        var hi = ((ulong)bytes[0] << 56) | ((ulong)bytes[1] << 48) | ((ulong)bytes[2] << 40) | ((ulong)bytes[3] << 32)
            | ((ulong)bytes[4] << 24) | ((ulong)bytes[5] << 16) | ((ulong)bytes[6] << 8) | bytes[7];
        var lo = ((ulong)bytes[8] << 56) | ((ulong)bytes[9] << 48) | ((ulong)bytes[10] << 40) | ((ulong)bytes[11] << 32)
            | ((ulong)bytes[12] << 24) | ((ulong)bytes[13] << 16) | ((ulong)bytes[14] << 8) | bytes[15];
        var value = new UInt128(hi, lo);
        for (var i = 25; i >= 0; i--)
        {
            chars[i] = Alphabet[(int)(value & 31)];
            value >>= 5;
        }
        return new string(chars);
    }
}
