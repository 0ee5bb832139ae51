/*
 * Maps a codepoint to its joining type by decoding a Base64 byte stream once, in the static
 * constructor, into two parallel arrays: ascending range starts and one type byte per range. Of
 * binary-searches the starts for the last range beginning at or below the codepoint and returns
 * that range's type, so each range reaches up to the next start.
 */
namespace AlnoTo.Text;

/// <summary>
/// Arabische Anbindung eines Codepoints (<c>Joining_Type</c>).
/// </summary>
/// <remarks>
/// <see cref="JoiningTypeTable.Of"/> dekodiert die gepackte Tabelle aus eigenen Bytes und
/// hängt zur Anfragezeit <b>keine</b> Bibliothek ein.
/// </remarks>
public static class JoiningTypeTable
{
    /// <summary>
    /// Gepackte Bereichsdaten.
    /// </summary>
    private const string Packed = "kQcArQEB0gRwkwIHhwItAQEBAgECAQFICwEBAwEBBAEBAQEFBA0BBwECFQ4CAQMBAxASJgECCQEBAQECAgEBBwIGAgIBBAIKAwIBDwEBAQMFBAEJAQEBAQECARsCAQsDDwIEAQECAwIGJgsZIQkGAQIBGAQBCQEDAQUSAQUCAQEKAQEDAwQBAQQBAQECBRMDAQIFAQgJCgMBAQICBgEPARgBIDcBAQEECAQBAwcKAh0BOgEEBAgBFAIaAQICOQEEAgQCAgMDAR4CAwELAjkBBAUBAgQBFAIWBgEBOgECAQEECAEHAgsCHgE9AQwBMgEDATcBAQMFAwEEBwILAh0BOgECAQYBBQIUAhwCOQIEBAgBFAIdAUgBBwMBAVoBAgcMCGIBAgkLB0kCGwEBAQEBNw4BBQECBQsBJAkBZgQBBgECAgIZAgQDEAQNAQICBgEPAb8FA7IHAx0CHgIeAkACAQcIAQILCQEpAQIBAwEBEFkMAiIBAXUDBAIJAQYD2wECAgE6AQEHAQEBAQIIBgoCATAfMQQwAQEFAQEFASgJDAIgBAICAQM4AQECAwEBAzoIAgKYAQMBDQEHBAEGAQMCxgFAiwQBAQECGgUxBQUGYCH+FwONAQFgIKoEBGsC1OsBBAEKIAJQApACAQMBBAEZAgUBEzIBUQIaEg0BJggZCy4DMAECBAICJwFDBgICAgIMAQgBLwEzAQEDAgIFAgEBKgIIAe4BAQIBBAGwngEB4QUQEBDPAQH5AQOBBAHiAQGVAQWGDQMBAgUEKAMEAYABBQEBAQECAgEFBAEFAQMBAgECBAQBkAEBAQEDAwECAQECAQEXBALRAgEhAQEEQQW9AgIVAQI3BDADAREBCwMBGwQCDAQqAQECAwEBAgIBAgEBAgEEAQEBNQE2DykBAgIKAzEEAgIHAT0DJAUBCD4BDAI0CQoEAgFfAwIBAQIGAQIBnQEBAwgVAjkCAwElBwMFRgYNAQEBAQEOAlUIAgMBARcBVAYBAQQCAQLuAQQGAgECGwJVCAIBAQJqAQEBAgYBAWUBAQECBAEFgwIJAQKAAgIBAQQBkAEEAgIEASAKKAYCBAgBCQYCAy4NAQKWAwcBBgEBUhYCBwECAQJ6BgMBAQIBBwEBSAIDAQEB2wICCwI0BQUBAQEXAdUpEQYPyFkMAwPAEwU7B5gIAT8EUQG4mQECAQTcJC4CF6AEAwkQAgceBJQBA7sPNwQyCAEOARYFAQ/QCgcBEQIHAQIBBWQBoAEH9wIBPQT8AwT+AQLgBQcpRAi1rTABHmCAAfABAAUABQAFAAUABQAFAAUABQAFAAUAAwABAwEDAQMBAwQDAQMFAAMFAQABAwEDAQMBAwEDAQMBAAEFAAUABQAFAQADAAMABQEFAwEDAQMBAwEDAQMBBQABAwEDAQMBAwEDAQMABQADBQAEAAUABQAFAAUABQABAwEDAQMBAwEFAAMAAwABAwEAAQQDAAMBAAUDAQABAwEDAQMABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUAAwAEBQAFAAMABQMFAwAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUAAwIABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUAAwEAAQABAAIBAwIDAQMBAAEFAAMBAAMBAwEDAQMBAwEDAQABAwACAwEDBQAFAAUAAQMABQADAQMABQMBAAMBAwUAAwADAQADAQMBAwADAQMAAQMCAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAUABQAFAAMFAAUABQAFAA==";

    /// <summary>
    /// Start codepoint of each range, accumulated from deltas; it never decreases because deltas
    /// are never negative, and the binary search in Of depends on that order.
    /// </summary>
    private static readonly int[] Starts;
    /// <summary>
    /// Type byte for the range at the same index in Starts, cast directly to JoiningType.
    /// </summary>
    private static readonly byte[] Types;

    static JoiningTypeTable()
    {
        // The stream is a varint count, then that many varint deltas, then that many raw type
        // bytes.
        byte[] data = Convert.FromBase64String(Packed);
        int pos = 0, count = ReadVarint(data, ref pos);
        Starts = new int[count];
        Types = new byte[count];
        int cp = 0;
        // Each delta is added to the previous start, so the first delta is the first start itself;
        // deltas 0, 10, 10 give starts 0, 10, 20.
        for (int i = 0; i < count; i++) { cp += ReadVarint(data, ref pos); Starts[i] = cp; }
        // The type bytes follow all the deltas, so this pass has to run after the first one to
        // begin at the right position.
        for (int i = 0; i < count; i++) Types[i] = data[pos++];
    }

    private static int ReadVarint(byte[] data, ref int pos)
    {
        int shift = 0, result = 0;
        // Little-endian base-128: the low seven bits of each byte go in at the current shift, and
        // a set high bit means another byte follows; bytes 0xAC 0x02 give 0x2C | (2 << 7) = 300,
        // and pos ends past the last byte read.
        while (true) { byte b = data[pos++]; result |= (b & 0x7F) << shift; if ((b & 0x80) == 0) break; shift += 7; }
        return result;
    }

    /// <summary>
    /// Anbindung; außerhalb des Codepoint-Bereichs <see cref="JoiningType.NonJoining"/>.
    /// </summary>
    public static JoiningType Of(int codepoint)
    {
        if (codepoint is < 0 or > 0x10FFFF) return JoiningType.NonJoining;
        int lo = 0, hi = Starts.Length - 1;
        // Rounding mid up means lo = mid always makes progress, while rounding down would loop
        // forever once hi = lo + 1; with starts 0, 10, 20 and codepoint 15, mid 1 sets lo to 1,
        // then mid 2 sets hi to 1, so index 1 is the result.
        while (lo < hi) { int mid = (lo + hi + 1) >> 1; if (Starts[mid] <= codepoint) lo = mid; else hi = mid - 1; }
        return (JoiningType)Types[lo];
    }
}
