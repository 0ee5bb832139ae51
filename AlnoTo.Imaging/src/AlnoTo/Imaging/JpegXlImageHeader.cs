using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Liest die Bildangaben eines JPEG-XL-Codestroms, *ohne* ihn zu dekodieren.
/// So lässt sich das Seitenverhältnis bestimmen, um ein vermindert aufgelöstes Bild
/// mit der richtigen Seitengröße zu erzeugen:
/// es ist viel billiger, nur so groß zu dekodieren, wie es am Ende braucht.
/// </summary>
public static class JpegXlImageHeader
{
    /// <summary>
    /// Liest die Maße eines JPEG-XL-Codestroms, nur zu Anfang und ohne ihn zu dekodieren.
    /// So lässt sich das Seitenverhältnis bestimmen, ehe man dekodiert:
    /// es ist viel billiger, nur so groß zu dekodieren, wie das Bild am Ende ist.
    /// </summary>
    /// <param name="daten">Der Codestrom in der Umhüllung, oder für sich.</param>
    public static JpegXlImageInfo Read(ReadOnlySpan<byte> daten)
    {
        // The signature is checked on the unwrapped bytes, so a container and a bare codestream
        // pass the same test. Fewer than two bytes count as a missing signature.
        byte[] codestrom = JpegXlContainer.ExtractCodestream(daten);
        if (codestrom.Length < 2 || codestrom[0] != CodestreamSignature0
            || codestrom[1] != CodestreamSignature1)
            throw new InvalidDataException("JPEG XL: die Signatur FF 0A fehlt.");

        // The reader starts behind the signature, so its bit positions count from byte 2.
        // ReadHeaders instead skips the 16 bits and keeps positions from the codestream start.
        var leser = new JpegXlBitReader(codestrom.AsSpan(2));
        // SizeHeader, dann ImageMetadata; was danach folgt, braucht es hier nicht.
        var (breite, hoehe) = LiesGroesse(leser);
        // Reading stops after ImageMetadata. The transform data is not consumed, and an embedded
        // ICC profile is only reported here, not rejected as in ReadHeaders.
        return LiesBildangaben(leser, breite, hoehe);
    }

    /// <summary>
    /// Liest, was nach der Signatur im Teilstrom 0 steht,
    /// bis an die Grenze, hinter der die Bilddaten folgen,
    /// und gibt die Bildangaben samt dem Leser an dieser Stelle zurück.
    /// </summary>
    /// <param name="codestream">Der unverpackte Codestrom, mit der Signatur.</param>
    internal static (JpegXlImageInfo Axen, JpegXlBitReader Leser) ReadHeaders(byte[] codestream)
    {
        if (codestream.Length < 2 || codestream[0] != CodestreamSignature0
            || codestream[1] != CodestreamSignature1)
            throw new InvalidDataException("JPEG XL: die Signatur FF 0A fehlt.");

        // The whole buffer goes to the reader, so the reader handed back keeps offsets counted
        // from the first signature byte.
        var leser = new JpegXlBitReader(codestream);
        leser.Skip(2 * 8);                 // die beiden Signaturbytes
        var (breite, hoehe) = LiesGroesse(leser);
        var axen = LiesBildangaben(leser, breite, hoehe);
        // This must come after ImageMetadata and before the alignment, because the XYB flag from
        // the metadata decides whether the first block of values is present.
        UeberspringeTransformationsdaten(leser, axen.XybEncoded);
        // This is checked only once all header bits are consumed; an image that wants a profile in
        // the codestream ends here.
        if (axen.WantsIccProfile)
            throw new NotSupportedException(
                "JPEG XL: ein eingebettetes ICC-Profil im Codestream wird nicht gelesen.");
        // The headers can end on any bit, so alignment makes the returned reader start the
        // following data on a byte boundary.
        leser.AlignToByte();
        return (axen, leser);
    }

    /// <summary>
    /// Überspringt die Transformationsdaten nach den Bildangaben.
    /// </summary>
    /// <param name="leser">Der Bitstrom.</param>
    /// <param name="xyb">Ob die Bilddaten in <i>XYB</i> codiert sind.</param>
    private static void UeberspringeTransformationsdaten(JpegXlBitReader leser, bool xyb)
    {
        // When set, no further bits belong to this block.
        if (leser.ReadBool()) return;      // all_default
        // The 16 F16 values occur only for XYB images, and only when this flag is false.
        if (xyb && !leser.ReadBool())
        {
            for (int i = 0; i < 16; i++) leser.ReadF16();
        }
        // Each of the three bits adds its own block, read in bit order: 15, 55 and 210 F16 values.
        // For example, 5 (bits 0 and 2) skips 15 + 210 = 225 values.
        uint dqtEncoding = leser.Read(3);  // welche Tabellen folgen
        if ((dqtEncoding & 1u) != 0)
        {
            for (int i = 0; i < 15; i++) leser.ReadF16();
        }
        if ((dqtEncoding & 2u) != 0)
        {
            for (int i = 0; i < 55; i++) leser.ReadF16();
        }
        if ((dqtEncoding & 4u) != 0)
        {
            for (int i = 0; i < 210; i++) leser.ReadF16();
        }
    }

    /// <summary>Liest den SizeHeader. <c>(breite, hoehe)</c></summary>
    private static (int Breite, int Hoehe) LiesGroesse(JpegXlBitReader leser)
    {
        // The small form stores the height as a 5-bit count of 8-pixel steps: 0 gives 8 and 31
        // gives 256.
        bool small = leser.ReadBool();
        uint ySize = small ? (leser.Read(5) + 1) * 8 : LiesGroessenwert(leser);
        // 0 means an explicit width follows in the same form as the height; 1 to 7 pick a fixed
        // ratio, and no width bits are read.
        uint ratio = leser.Read(3);
        uint xSize;
        if (ratio == 0)
            xSize = small ? (leser.Read(5) + 1) * 8 : LiesGroessenwert(leser);
        else
        {
            // The 3-bit value minus one indexes the seven-entry table, so 1 maps to 1:1 and 7 to
            // 2:1.
            var (zaehler, nenner) = Seitenverhaeltnisse[ratio - 1];
            // The product is taken in 64 bits so height times numerator cannot wrap, and the
            // division truncates. For example, height 600 at ratio 5 (16:9) gives 9600 / 9 = 1066.
            xSize = (uint)((ulong)ySize * zaehler / nenner);
        }

        if (xSize == 0 || ySize == 0)
            throw new InvalidDataException("JPEG XL: ein Bild ohne Ausdehnung.");
        // A width from the 2:1 ratio can pass int.MaxValue: a height of 2^30 gives 2^31.
        if (xSize > int.MaxValue || ySize > int.MaxValue)
            throw new InvalidDataException("JPEG XL: die Masse sind unbrauchbar gross.");
        return ((int)xSize, (int)ySize);
    }

    /// <summary>Ein Bildmaß im <i>SizeHeader</i>, wenn es nicht klein ist.</summary>
    private static uint LiesGroessenwert(JpegXlBitReader leser)
    {
        // Each form adds 1, so a size read this way lies between 1 and 2^30.
        return leser.ReadU32(
            JpegXlU32Distribution.BitsWithOffset(9, 1),
            JpegXlU32Distribution.BitsWithOffset(13, 1),
            JpegXlU32Distribution.BitsWithOffset(18, 1),
            JpegXlU32Distribution.BitsWithOffset(30, 1));
    }


    /// <summary>Die Bildangaben nach dem <i>SizeHeader</i> (ImageMetadata).</summary>
    private static JpegXlImageInfo LiesBildangaben(JpegXlBitReader leser, int breite, int hoehe)
    {
        // The default metadata means three 8-bit integer colour channels in RGB, coded as XYB,
        // with no extra channels, preview, animation or embedded profile.
        if (leser.ReadBool())  // all_default
            return new JpegXlImageInfo(breite, hoehe, 3, 8, 0, JpegXlColourSpace.Rgb, 1,
                true, false, false, false, Array.Empty<JpegXlExtraChannel>());

        int vorschaueveraenderungsanteil = 1;
        bool animiert = false, ersterRahmenTragtKopf = false, zeitstempel = false;
        // When this flag is clear, none of the fields in this block are present, and neither are
        // the fields skipped by UeberspringeHelligkeitsabstimmung. The defaults stay: 1, no
        // animation, no timecodes.
        bool kopfBefehltVorschaue = leser.ReadBool();
        if (kopfBefehltVorschaue)
        {
            // Three bits plus one, so the value lies in 1..8.
            vorschaueveraenderungsanteil = (int)leser.Read(3) + 1;
            // This size is read only to advance past it, and the result is dropped. Its limits in
            // LiesGroesse still apply and can end the read.
            if (leser.ReadBool()) LiesGroesse(leser);
            ersterRahmenTragtKopf = leser.ReadBool();
            if (ersterRahmenTragtKopf) UeberspringeVorschaugroesse(leser);
            animiert = leser.ReadBool();
            if (animiert) zeitstempel = UeberspringeAnimation(leser);
        }
        var (bittetiefe, exponent) = LiesBittiefe(leser);
        // This is read only to keep the bit position; the value is not used.
        leser.ReadBool();  // modular_16bit_buffer_sufficient
        // Anzahl der Zusatzkanäle (A.6.2)
        long anzahl = leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.BitsWithOffset(4, 2), JpegXlU32Distribution.BitsWithOffset(12, 1));
        // The count is checked before the list is allocated; the distribution itself allows up to
        // 4096.
        if (anzahl > 256)
            throw new InvalidDataException($"JPEG XL: {anzahl} Zusatzkanaele sind unbrauchbar viele.");
        var zusatzkanaele = new List<JpegXlExtraChannel>((int)anzahl);
        for (int i = 0; i < anzahl; i++)
            zusatzkanaele.Add(LiesZusatzkanal(leser));
        // The XYB flag sits after all extra-channel descriptions, so those must be read completely
        // first.
        bool xyb = leser.ReadBool();
        var (farbkodierung, eingebettet) = LiesFarbkodierung(leser);
        if (kopfBefehltVorschaue)
            UeberspringeHelligkeitsabstimmung(leser);
        UeberspringeErweiterungen(leser);
        // Only Grey counts as one colour channel; every other colour space, XYB included, counts
        // as three.
        int farbkanaele = farbkodierung == JpegXlColourSpace.Grey ? 1 : 3;
        return new JpegXlImageInfo(
            breite, hoehe, farbkanaele, bittetiefe, exponent, farbkodierung,
            vorschaueveraenderungsanteil, xyb, eingebettet, ersterRahmenTragtKopf, animiert,
            zusatzkanaele) { HasTimecodes = zeitstempel };
    }

    /// <summary>Liest die Helligkeitsabstimmung (C.4.2, G.1.2).</summary>
    private static void UeberspringeHelligkeitsabstimmung(JpegXlBitReader leser)
    {
        // A set flag means default values and no further bits.
        if (leser.ReadBool()) return;

        leser.ReadF16();
        leser.ReadF16();
        leser.ReadBool();
        leser.ReadF16();
    }

    /// <summary>Überspringt die Erweiterungen (A.8).</summary>
    internal static void UeberspringeErweiterungen(JpegXlBitReader leser)
    {
        // Each set bit of this 64-bit mask announces one extension. A length in bits follows for
        // each, and all payloads come after all the lengths.
        ulong bits = leser.ReadU64();
        if (bits == 0) return;      // keine Erweiterungen

        ulong gesamt = 0;
        // b &= b - 1 clears the lowest set bit, so the loop runs once per set bit. For example,
        // mask 0b1010 reads two lengths.
        for (ulong b = bits; b != 0; b &= b - 1)
        {
            ulong laenge = leser.ReadU64();
            gesamt += laenge;
            // The running sum is bounded by the stream length at every step, so the cast to long
            // below cannot go negative.
            if (gesamt > (ulong)leser.BitLength)
                throw new InvalidDataException("JPEG XL: unbrauchbare Laenge einer Erweiterung.");
        }
        leser.Skip((long)gesamt);
    }

    /// <summary>Liest Bittiefe und Exponentenbits (A.6.3).</summary>
    private static (int Bittetiefe, int Exponent) LiesBittiefe(JpegXlBitReader leser)
    {
        // A clear flag means integer samples; a set flag means floating point with exponent bits.
        if (!leser.ReadBool())
        {
            uint t = leser.ReadU32(
                JpegXlU32Distribution.Value(8), JpegXlU32Distribution.Value(10),
                JpegXlU32Distribution.Value(12), JpegXlU32Distribution.BitsWithOffset(6, 1));
            return ((int)t, 0);  // Ganzzahl; 8, 10, 12 oder 1 bis 64
        }
        uint fliess = leser.ReadU32(
            JpegXlU32Distribution.Value(32), JpegXlU32Distribution.Value(16),
            JpegXlU32Distribution.Value(24), JpegXlU32Distribution.BitsWithOffset(6, 1));
        // Four bits plus one give 1..16, but only 2..8 pass.
        int exponent = (int)leser.Read(4) + 1;
        if (exponent is < 2 or > 8)
            throw new InvalidDataException($"JPEG XL: {exponent} Exponentenbits sind unzulaessig.");
        return ((int)fliess, exponent);
    }

    /// <summary>Liest die Beschreibung eines Zusatzkanals (A.6.2).</summary>
    private static JpegXlExtraChannel LiesZusatzkanal(JpegXlBitReader leser)
    {
        if (leser.ReadBool())  // all_default: die Blendkanal-Fassung mit 8 Bit
            return new JpegXlExtraChannel(JpegXlExtraChannelType.Alpha, 8, 0, string.Empty, false);

        var art = (JpegXlExtraChannelType)(int)leser.ReadEnum();
        // Only the depth is kept; the exponent bits of a floating-point extra channel are read and
        // dropped.
        int bittetiefe = LiesBittiefe(leser).Bittetiefe;
        // The four forms give 0, 3, 4 or 1..8.
        uint offset = leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(3),
            JpegXlU32Distribution.Value(4), JpegXlU32Distribution.BitsWithOffset(3, 1));
        // The name always precedes the type-specific fields.
        string name = LiesName(leser);
        bool pfadweise = false;
        // Alpha adds one flag, spot colour four F16 values, and colour filter array one number;
        // every other type adds nothing.
        if (art == JpegXlExtraChannelType.Alpha)
            pfadweise = leser.ReadBool();
        else if (art == JpegXlExtraChannelType.SpotColour)
        {
            for (int i = 0; i < 4; i++) leser.ReadF16();   // die Farbe des Sonderfarbblatts
        }
        else if (art == JpegXlExtraChannelType.ColourFilterArray)
        {
            leser.ReadU32(
                JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Bits(2),
                JpegXlU32Distribution.BitsWithOffset(4, 3), JpegXlU32Distribution.BitsWithOffset(8, 19));
        }
        return new JpegXlExtraChannel(art, bittetiefe, (int)offset, name, pfadweise);
    }

    /// <summary>Der Name eines Kanals (A.6.2).</summary>
    private static string LiesName(JpegXlBitReader leser)
    {
        // The four forms give 0, 0..15, 16..47 or 48..1071 bytes.
        uint laenge = leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Bits(4),
            JpegXlU32Distribution.BitsWithOffset(5, 16), JpegXlU32Distribution.BitsWithOffset(10, 48));
        // 1071 ist das Höchste, was die Verteilung hergibt.
        if (laenge > 1071)
            throw new InvalidDataException($"JPEG XL: ein Kanalname der Laenge {laenge} ist unzulaessig.");
        var namenBytes = new byte[(int)laenge];
        // Bytes are taken 8 bits at a time from the bit reader, so the name need not start on a
        // byte boundary.
        for (int i = 0; i < laenge; i++)
            namenBytes[i] = (byte)leser.Read(8);
        // Invalid UTF-8 sequences become replacement characters instead of throwing.
        return System.Text.Encoding.UTF8.GetString(namenBytes);
    }

    /// <summary>Liest die Farbkodierung; gibt den Farbraum und ob ein Codestrom-Profil folgt (A.4, A.5).</summary>
    private static (JpegXlColourSpace Farbraum, bool Profil) LiesFarbkodierung(JpegXlBitReader leser)
    {
        // The default means RGB without an embedded profile.
        if (leser.ReadBool())  // all_default
            return (JpegXlColourSpace.Rgb, false);

        // With an embedded profile, only the colour space follows; all fields below are then
        // absent.
        bool eingebettetesProfil = leser.ReadBool();
        var farbraum = (JpegXlColourSpace)(int)leser.ReadEnum();
        if (!eingebettetesProfil)
        {
            // The && order matters: the enum is read only for spaces other than XYB, and value 2
            // is followed by a custom point.
            if (farbraum != JpegXlColourSpace.Xyb && leser.ReadEnum() == 2)
                LiesCustomXy(leser);                          // weisser Punkt
            // Primaries appear only for spaces other than Grey and XYB. Here too, the enum is
            // consumed only when the first test passes.
            if (farbraum is not (JpegXlColourSpace.Grey or JpegXlColourSpace.Xyb)
                && leser.ReadEnum() == 2)
            {
                LiesCustomXy(leser);                          // rote, grüne und blaue Grundfarbe
                LiesCustomXy(leser);
                LiesCustomXy(leser);
            }
            if (farbraum != JpegXlColourSpace.Xyb)
            {
                // Either a 24-bit gamma value or an enum follows, never both; XYB has neither.
                if (leser.ReadBool()) leser.Read(24);         // benutzerdefinierter Gammawert
                else leser.ReadEnum();                        // Übertragungsfunktion
            }
            // This is present for every colour space whenever no embedded profile is signalled.
            leser.ReadEnum();                                 // Wiedergabeabsicht
        }
        return (farbraum, eingebettetesProfil);
    }

    /// <summary>Ein benutzerdefinierter Punkt, zwei vorzeichenweise Zahlen (A.5.2).</summary>
    private static void LiesCustomXy(JpegXlBitReader leser)
    {
        for (int i = 0; i < 2; i++)
        {
            // Both coordinates are only skipped, so their signed form is never unpacked. The four
            // forms cover 0 to 4194303.
            leser.ReadU32(
                JpegXlU32Distribution.Bits(19), JpegXlU32Distribution.BitsWithOffset(19, 524288),
                JpegXlU32Distribution.BitsWithOffset(20, 1048576), JpegXlU32Distribution.BitsWithOffset(21, 2097152));
        }
    }

    /// <summary>Die Vorschaugröße (A.6.1).</summary>
    private static void UeberspringeVorschaugroesse(JpegXlBitReader leser)
    {
        // The small form gives 16, 32, 1..32 or 33..544. The other form, in LiesVorschauwert,
        // gives 1..64, 65..320, 321..1344 or 1345..5440.
        bool klein = leser.ReadBool();
        if (klein)
            leser.ReadU32(
                JpegXlU32Distribution.Value(16), JpegXlU32Distribution.Value(32),
                JpegXlU32Distribution.BitsWithOffset(5, 1), JpegXlU32Distribution.BitsWithOffset(9, 33));
        else
            LiesVorschauwert(leser);
        // As in LiesGroesse, 0 means an explicit width in the same form as the height follows.
        if (leser.Read(3) != 0)
            return;  // die Breite folgt aus dem Seitenverhältnis
        if (klein)
            leser.ReadU32(
                JpegXlU32Distribution.Value(16), JpegXlU32Distribution.Value(32),
                JpegXlU32Distribution.BitsWithOffset(5, 1), JpegXlU32Distribution.BitsWithOffset(9, 33));
        else
            LiesVorschauwert(leser);
    }

    private static void LiesVorschauwert(JpegXlBitReader leser)
    {
        leser.ReadU32(
            JpegXlU32Distribution.BitsWithOffset(6, 1), JpegXlU32Distribution.BitsWithOffset(8, 65),
            JpegXlU32Distribution.BitsWithOffset(10, 321), JpegXlU32Distribution.BitsWithOffset(12, 1345));
    }

    /// <summary>Liest die Animationsangaben und ob Zeitstempel dabei sind (A.4, C.6.2).</summary>
    private static bool UeberspringeAnimation(JpegXlBitReader leser)
    {
        // Three numbers are skipped; only the final flag, whether timestamps are present, is
        // returned.
        leser.ReadU32(
            JpegXlU32Distribution.Value(100), JpegXlU32Distribution.Value(1000),
            JpegXlU32Distribution.BitsWithOffset(10, 1), JpegXlU32Distribution.BitsWithOffset(30, 1));
        leser.ReadU32(
            JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(1001),
            JpegXlU32Distribution.BitsWithOffset(8, 1), JpegXlU32Distribution.BitsWithOffset(10, 1));
        leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Bits(3),
            JpegXlU32Distribution.Bits(16), JpegXlU32Distribution.Bits(32));
        return leser.ReadBool();
    }

    // Signaturbytes des Codestroms: zuerst die tiefe, dann die hohe Hälfte der 0x0AFF-Zahl (A.2).
    private const int CodestreamSignature0 = 0xFF;
    private const int CodestreamSignature1 = 0x0A;

    /// <summary>(Zähler, Nenner) der festen Seitenverhältnisse (A.6.1).</summary>
    private static readonly (uint Zaehler, uint Nenner)[] Seitenverhaeltnisse =
    [
        (1, 1), (12, 10), (4, 3), (3, 2), (16, 9), (5, 4), (2, 1),
    ];
}
