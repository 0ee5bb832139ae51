using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Abschnitts- und Kopffelder eines AV1 OBUs.
/// </summary>
/// <param name="Type">OBU-Art nach Bit 3..6.</param>
/// <param name="TemporalId">Zeitliche Schichtnummer.</param>
/// <param name="SpatialId">Räumliche Schichtnummer.</param>
/// <param name="PayloadOffset">Byteversatz der Nutzdaten ab Beginn der Daten.</param>
/// <param name="PayloadLength">Länge der Nutzdaten in Byte.</param>
public readonly record struct Av1ObuInfo(
    Av1ObuType Type,
    int TemporalId,
    int SpatialId,
    int PayloadOffset,
    int PayloadLength);

/// <summary>
/// Abtastet AV1-OBUs mit LEB128-Längenfeldern ab dem Bytestrom.
/// </summary>
public static class Av1Obu
{
    /// <summary>Liest höchstens 4096 aneinandergereihte OBUs.</summary>
    public static IReadOnlyList<Av1ObuInfo> Enumerate(ReadOnlySpan<byte> data)
    {
        var treffer = new List<Av1ObuInfo>();
        var at = 0;
        // The cap of 4096 bounds the work on any input. On any malformed unit the loop stops and
        // returns the units read so far.
        while (at < data.Length && treffer.Count < 4096)
        {
            var kopf = data[at];
            at++;
            // A set top bit in the header ends the scan.
            if ((kopf & 0x80) != 0)
            {
                break;
            }
            var type = (Av1ObuType)((kopf >> 3) & 0xF);
            var extension = (kopf & 0x04) != 0;
            var hasSize = (kopf & 0x02) != 0;
            var temporal = 0;
            var spatial = 0;
            if (extension)
            {
                if (at >= data.Length)
                {
                    break;
                }
                temporal = (data[at] >> 5) & 7;
                spatial = (data[at] >> 3) & 3;
                at++;
            }
            long payload;
            if (hasSize)
            {
                if (!TryReadLeb128(data, ref at, out payload))
                {
                    break;
                }
            }
            else
            {
                // Without a size field, the unit runs to the end of the data.
                payload = data.Length - at;
            }
            // This bound also keeps the (int) casts below within range.
            if (payload < 0 || payload > data.Length - at)
            {
                break;
            }
            treffer.Add(new Av1ObuInfo(type, temporal, spatial, at, (int)payload));
            at += (int)payload;
        }
        return treffer;
    }

    /// <summary>Holt den ersten OBU einer gesuchten Art.</summary>
    public static bool TryFind(ReadOnlySpan<byte> data, Av1ObuType type, out Av1ObuInfo found)
    {
        // The whole stream is enumerated before searching, so the 4096-unit cap also applies here.
        foreach (var obu in Enumerate(data))
        {
            if (obu.Type == type)
            {
                found = obu;
                return true;
            }
        }
        found = default;
        return false;
    }

    /// <summary>Liest einen AV1 LEB128-Wert bis höchstens 56 Bit.</summary>
    public static bool TryReadLeb128(ReadOnlySpan<byte> data, ref int at, out long value)
    {
        value = 0;
        for (var stelle = 0; stelle < 8; stelle++)
        {
            if (at >= data.Length)
            {
                return false;
            }
            var b = data[at++];
            // Seven bits per byte, lowest group first. For example, E5 8E 26 gives 101 + 14·128 +
            // 38·16384 = 624485.
            value |= (long)(b & 0x7F) << (7 * stelle);
            if ((b & 0x80) == 0)
            {
                return value >= 0;
            }
        }
        // Eight bytes that all carry the continuation bit are rejected.
        return false;
    }
}
