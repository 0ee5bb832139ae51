namespace AlnoTo.Imaging;

/// <summary>
/// Anzeige-Record für ein QCD-/QCC-Teilband: Exponent und 11-Bit-Mantisse.
/// </summary>
internal readonly record struct Jpeg2000SubbandQuant(int Exponent, int Mantissa);

/// <summary>
/// Anzeige-Record der QCD-/QCC-Quantisierung (T.800 A.6.4/A.6.5): Stil,
/// Guard-Bits und je Teilband ein
/// <see cref="Jpeg2000SubbandQuant"/>-Paar (Exponent/Mantisse).
/// </summary>
internal sealed record Jpeg2000QcdQuantization(
    int Style,
    int GuardBits,
    IReadOnlyList<Jpeg2000SubbandQuant> Bands);

/// <summary>
/// Liest einen QCD-/QCC-Quantisierungsabschnitt (T.800, A.6.4/A.6.5).
/// </summary>
internal static class Jpeg2000QcdParser
{
    /// <summary>
    /// Zerlegt das QCD-Bytefeld eines Markerabschnitts in seine Werte.
    /// Eingabe ist ``segment`` ohne Markerkennung und Länge;
    /// ``subbands`` ist die Teilbandzahl der Zerlegung. Geliefert wird
    /// ein <see cref="Jpeg2000QcdQuantization"/> mit je Teilband einem Paar aus Exponent und 11-Bit-Mantisse.
    /// </summary>
    /// <param name="segment">Bytefolge ohne Markeridentifikation und Länge (T.800 A.6.4).</param>
    /// <param name="subbands">Anzahl Teilbänder der betreffenden Zerlegung; muss größer als ``0`` sein.</param>
    public static Jpeg2000QcdQuantization Parse(ReadOnlySpan<byte> segment, int subbands)
    {
        // The Sqcd byte at index 0 is read unconditionally, so an empty segment has to fail first.
        if (segment.Length < 1)
            throw new InvalidDataException("JPEG 2000: QCD-Segment ist leer.");
        // The list below is preallocated with this count, so the upper cap also bounds that
        // allocation.
        if (subbands < 1 || subbands > 100_000)
            throw new InvalidDataException("JPEG 2000: unsinnige Teilbandzahl.");
        int sqcd = segment[0];
        // Guard bits take the top three bits (0–7) and the style the low five. Example: Sqcd 0x42
        // gives 2 guard bits and style 2.
        int guards = sqcd >> 5; // Guard-Bits (Bits 5–7)
        int style = sqcd & 0x1F; // Quantisierungsstil (0 none, 1 skalar ableitend, 2 skalar vollständig)
        var bands = new List<Jpeg2000SubbandQuant>(subbands);
        switch (style)
        {
            case 0:
                // Exponent in den Bits 3–7, keine Mantisse.
                if (segment.Length < 1 + subbands)
                    throw new InvalidDataException("JPEG 2000: QCD (Stil 0) zu kurz.");
                for (int i = 0; i < subbands; i++)
                    bands.Add(new(segment[1 + i] >> 3, 0));
                break;

            case 1:
                {
                    // Ein (Exponent, Mantisse)-Paar reicht für alle Teilbänder.
                    if (segment.Length < 3)
                        throw new InvalidDataException("JPEG 2000: QCD (Stil 1) zu kurz.");
                    // The value is big-endian and splits into a 5-bit exponent (0–31) and an
                    // 11-bit mantissa (0–2047). Example: 0x4800 gives exponent 9 and mantissa 0.
                    int v = (segment[1] << 8) | segment[2];
                    var q = new Jpeg2000SubbandQuant(v >> 11, v & 0x7FF);
                    // Only bytes 1–2 are read, and any further bytes are ignored. Every band gets
                    // a copy of the same pair.
                    for (int i = 0; i < subbands; i++)
                        bands.Add(q);
                    break;
                }

            case 2:
                // Je Teilband ein 16-Bit-Wert (Exponent in den oberen 5 Bits, Mantisse in den unteren 11).
                if (segment.Length < 1 + 2 * subbands)
                    throw new InvalidDataException("JPEG 2000: QCD (Stil 2) zu kurz.");
                for (int i = 0; i < subbands; i++)
                {
                    int v = (segment[1 + 2 * i] << 8) | segment[1 + 2 * i + 1];
                    bands.Add(new(v >> 11, v & 0x7FF));
                }
                break;

            default:
                // Style values 3–31 come from the same five bits, but they raise
                // NotSupportedException rather than InvalidDataException.
                throw new NotSupportedException($"JPEG 2000: unbekannter Quantisierungsstil {style}.");
        }
        return new(style, guards, bands);
    }
}
