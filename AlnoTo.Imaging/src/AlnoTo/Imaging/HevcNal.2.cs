using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Behandelt HEVC-NAL-Einheiten: Emulationsverhuetungs-Bytes entfernen, Typ bestimmen.
/// </summary>
public static class HevcNal
{
    /// <summary>
    /// Entfernt die Emulationsverhuetungs-Bytes (00 00 03 -> 00 00) und liefert die rohe Bitfolge;
    /// <paramref name="removed"/> nimmt ihre Lage in <paramref name="bytes"/> auf.
    /// </summary>
    public static byte[] RemoveEmulationPrevention(ReadOnlySpan<byte> bytes, List<int>? removed = null)
    {
        byte[] output = new byte[bytes.Length];
        int outputPosition = 0;
        int zeroRun = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            byte value = bytes[i];
            // A 0x03 after two zeros is dropped only if a byte 0x00 to 0x03 follows, so a 0x03 at
            // the end stays. Resetting the run means 00 00 03 00 00 03 01 drops both 0x03.
            if (zeroRun >= 2 && value == 0x03 && i + 1 < bytes.Length && bytes[i + 1] <= 0x03)
            {
                removed?.Add(i);
                zeroRun = 0;      // Das 3er ist ein Verhuetungs-Byte; nicht ausgeben.
                continue;
            }
            output[outputPosition++] = value;
            zeroRun = value == 0x00 ? zeroRun + 1 : 0;
        }
        return output[..outputPosition];
    }

    /// <summary>
    /// Liest den Einheitstyp aus dem Nal-Kopf (zwei Bytes).
    /// </summary>
    public static int UnitType(ReadOnlySpan<byte> nal)
    {
        // The type sits in bits 1 to 6 of the first byte, e.g. 0x40 gives 32.
        if (nal.Length < 2) { throw new InvalidDataException("HEVC-NAL: kein Kopf."); }
        return (nal[0] >> 1) & 0x3F;
    }
}
