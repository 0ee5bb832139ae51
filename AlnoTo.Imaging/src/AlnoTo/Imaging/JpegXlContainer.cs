/*
 * Recognises JPEG XL input by its leading bytes and returns the codestream inside it. A bare
 * codestream is returned as a copy. A container is walked box by box: the first jxlc box is
 * returned at once, while jxlp boxes are collected and joined by their index. Malformed box sizes
 * end the walk quietly instead of throwing.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Packt JPEG XL aus – sowohl nacktes Codestream-Format (<c>FF 0A</c>) als auch den
/// ISOBMFF-Container (<c>jxlc</c> / <c>jxlp</c>-Boxen).
/// </summary>
public static class JpegXlContainer {
    private static ReadOnlySpan<byte> ContainerSignature => new byte[] { 0x00, 0x00, 0x00, 0x0C, (byte)'J', (byte)'X', (byte)'L', (byte)' ', 0x0D, 0x0A, 0x87, 0x0A };

    /// <summary>
    /// Erkennt JXL-Daten anhand der Signatur (Codestream oder Container).
    /// </summary>
    public static bool IsJpegXl(ReadOnlySpan<byte> daten)
        => IsBareCodestream(daten) || IsContainer(daten);

    /// <summary>Prüft auf <c>FF 0A</c> am Stream-Anfang.</summary>
    public static bool IsBareCodestream(ReadOnlySpan<byte> daten)
        => daten.Length >= 2 && daten[0] == 0xFF && daten[1] == 0x0A;

    /// <summary>Prüft auf die 12 Byte lange ISOBMFF-Signatur des JXL-Containers.</summary>
    public static bool IsContainer(ReadOnlySpan<byte> daten) {
        return daten.Length >= ContainerSignature.Length
            && daten[..ContainerSignature.Length].SequenceEqual(ContainerSignature);
    }

    /// <summary>
    /// Extrahiert den Codestream. Für Bare-Codestream gibt sie eine Kopie zurück.
    /// Für Container setzt sie <c>jxlc</c>-Boxen vollständig und <c>jxlp</c>-Boxen
    /// in Index-Reihenfolge zusammen.
    /// </summary>
    public static byte[] ExtractCodestream(ReadOnlySpan<byte> daten) {
        if (IsBareCodestream(daten)) return daten.ToArray();
        if (!IsContainer(daten)) throw new InvalidDataException(Resources.Messages.NotJpegXl());

        List<(uint Index, byte[] Payload)> partiell = new();
        int pos = 0;
        // Each box header is at least 8 bytes: a big-endian 32-bit size followed by a 4-byte type.
        while (pos + 8 <= daten.Length) {
            ulong boxGröße = ReadBigEndian32(daten[pos..]);
            var typ = daten.Slice(pos + 4, 4);
            int headerLänge = 8;
            // A size of 1 means the real size follows as a 64-bit big-endian value, which makes
            // the header 16 bytes.
            if (boxGröße == 1) { // Extended size
                if (pos + 16 > daten.Length) break;
                boxGröße = ((ulong)ReadBigEndian32(daten[(pos + 8)..]) << 32) | ReadBigEndian32(daten[(pos + 12)..]);
                headerLänge = 16;
            } else if (boxGröße == 0) {
                // A size of 0 means the box runs to the end of the data.
                boxGröße = (ulong)(daten.Length - pos);
            }
            // A size smaller than its header, or one reaching past the end, stops the walk; jxlp
            // parts found before it are still used.
            if (boxGröße < (ulong)headerLänge || boxGröße > (ulong)(daten.Length - pos)) break;
            var inhalt = daten.Slice(pos + headerLänge, (int)boxGröße - headerLänge);
            if (typ.SequenceEqual("jxlc"u8))
                return inhalt.ToArray();
            if (typ.SequenceEqual("jxlp"u8) && inhalt.Length >= 4) {
                // The top bit of the 4-byte index is masked off, so it has no effect on ordering.
                uint index = ReadBigEndian32(inhalt) & 0x7FFFFFFFu; // ignoriert Final-Bit
                partiell.Add((index, inhalt[4..].ToArray()));
            }
            pos += (int)boxGröße;
        }

        if (partiell.Count == 0) throw new InvalidDataException(Resources.Messages.NoCodestreamBox());
        // OrderBy is stable, so parts sharing an index keep file order; indices 1 then 0 yield
        // payload 0 followed by payload 1.
        return partiell.OrderBy(static teil => teil.Index).SelectMany(static teil => teil.Payload).ToArray();
    }

    private static uint ReadBigEndian32(ReadOnlySpan<byte> b)
        => ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
}
