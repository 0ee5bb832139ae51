namespace AlnoTo.Imaging;

/// <summary>
/// Liest den Kopf eines Rahmens.
/// </summary>
/// <remarks>
/// Jeder Rahmen traegt einen Kopf: die Art, die Kodierung, die Merkmale, das Farbsystem, die
/// Hochrechnung, den Ausschnitt, die Mischung und die Filter. Gedeutet wird er mit den Angaben
/// des Bildkopfs.
/// </remarks>
internal static class JpegXlFrameReader
{
    private const uint RegularFrame = 0;
    private const uint LfFrame = 1;
    private const uint ReferenceOnly = 2;
    private const uint SkipProgressive = 3;

    /// <summary>
    /// Liest den Kopf des Rahmens, der am Leseort des Leseregisters beginnt.
    /// </summary>
    /// <param name="leser">Der Leseort; gleich danach beginnt der Bildinhalt.</param>
    /// <param name="info">Der Bildkopf, dessen Vorgaben der Rahmenkopf erbt.</param>
    public static JpegXlFrameHeader Read(JpegXlBitReader leser, JpegXlImageInfo info)
    {
        int kanaele = info.ExtraChannels;
        // When the first bit is set, nothing else of the header is in the stream. No further bits
        // are consumed, and each extra channel gets upsampling 1.
        if (leser.ReadBool())
        {
            // Alle Felder stehen auf ihren Vorgaben.
            return new JpegXlFrameHeader
            {
                FrameType = 0,
                Encoding = JpegXlFrameEncoding.VarDct,
                Flags = 0,
                ColorTransform = info.XybEncoded ? JpegXlColorTransform.Xyb : JpegXlColorTransform.None,
                ExtraChannelUpsampling = Enumerable.Repeat(1u, kanaele).ToArray()
            };
        }

        uint art = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.Value(2), JpegXlU32Distribution.Value(3));
        bool modular = leser.ReadBool();
        ulong merkmale = leser.ReadU64();
        JpegXlColorTransform farben;
        if (info.XybEncoded)
        {
            farben = JpegXlColorTransform.Xyb;
        }
        else
        {
            farben = leser.ReadBool() ? JpegXlColorTransform.YCbCr : JpegXlColorTransform.None;
        }

        // Die Unterabtastung des Farbpaars gilt nur im YCbCr-Farbsystem und nur ohne den Vorgabe-
        // merker: sonst bleibt die Kantenlaenge unveraendert.
        int[] hShift = new int[3];
        int[] vShift = new int[3];
        // Both this block and the upsampling below depend on the same clear flag bit. With the bit
        // set, the shifts stay zero and every upsampling factor stays 1.
        if (farben == JpegXlColorTransform.YCbCr && (merkmale & 32) == 0)
        {
            LiesUnterabtastung(leser, hShift, vShift);
        }

        uint hochrechnung = 1;
        uint[] zusatzHochrechnung = Enumerable.Repeat(1u, kanaele).ToArray();
        if ((merkmale & 32) == 0)
        {
            hochrechnung = LiesHochrechnung(leser);
            for (int k = 0; k < kanaele; k++)
            {
                int versatz = info.ExtraChannelList[k].DimensionShift;
                // The channel's own factor is scaled by its dimension shift. Factor 2 with shift 1
                // gives 4.
                zusatzHochrechnung[k] = LiesHochrechnung(leser) << versatz;
            }
        }

        uint gruppenversatz = 1;
        if (modular)
        {
            gruppenversatz = leser.Read(2);
        }

        // The two 3-bit values exist only for VarDCT frames in XYB and are skipped.
        if (!modular && farben == JpegXlColorTransform.Xyb)
        {
            // Die zwei Quantisierungsskalen.
            leser.Read(3);
            leser.Read(3);
        }

        uint durchgaenge = 1;
        // Reference-only frames carry no passes field, so one pass is assumed.
        if (art != ReferenceOnly)
        {
            durchgaenge = LiesDurchgaenge(leser);
        }

        if (art == LfFrame)
        {
            // Die Stufe des LF-Rahmens.
            leser.ReadU32(JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(2),
                JpegXlU32Distribution.Value(3), JpegXlU32Distribution.Value(4));
        }

        bool abweichend = false;
        uint breite = 0;
        uint hoehe = 0;
        bool teilrahmen = false;
        // LF frames carry no size or origin. Width and height stay 0 and CustomSizeOrOrigin stays
        // false.
        if (art != LfFrame)
        {
            abweichend = leser.ReadBool();
            if (abweichend)
            {
                int ursprungX = 0;
                int ursprungY = 0;
                // Only regular and skip-progressive frames carry an origin; the other kinds read
                // just the size.
                if (art == RegularFrame || art == SkipProgressive)
                {
                    ursprungX = UnpackSigned(LiesRahmenwert(leser));
                    ursprungY = UnpackSigned(LiesRahmenwert(leser));
                }

                breite = LiesRahmenwert(leser);
                hoehe = LiesRahmenwert(leser);
                // A frame with zero extent is rejected here, before it can reach any size
                // arithmetic.
                if (breite == 0 || hoehe == 0)
                {
                    throw new InvalidDataException("JPEG XL: ein Rahmen ohne Ausdehnung.");
                }

                if (art == RegularFrame || art == SkipProgressive)
                {
                    // The frame counts as partial only when it leaves part of the image uncovered.
                    // A 100-wide frame at origin 0 in a 120-wide image is partial; a frame running
                    // past the image edge is not. The long casts keep a large width plus the
                    // origin from overflowing.
                    teilrahmen = ursprungX > 0 || ursprungY > 0
                        || breite + ursprungX < info.Width
                        || hoehe + ursprungY < info.Height;
                }
            }
        }

        bool letzter = false;
        uint mischart = 0;
        uint dauer = 0;
        uint angehaengt = 0;
        if (art == RegularFrame || art == SkipProgressive)
        {
            // Die Mischangaben der Farbkanaele und je eine der Zusatzkanaele, dann Dauer und
            // Zeitstempel einer Bewegtfolge.
            mischart = LiesMischangaben(leser, kanaele, teilrahmen);
            bool alle = mischart == 0;
            for (int k = 0; k < kanaele; k++)
            {
                // One blending record is read per extra channel, following the colour channels'
                // record.
                alle &= LiesMischangaben(leser, kanaele, teilrahmen) == 0;
            }

            if (info.HasAnimation)
            {
                dauer = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
                    JpegXlU32Distribution.Bits(8), JpegXlU32Distribution.Bits(32));
                if (info.HasTimecodes)
                {
                    // The 32-bit timecode is consumed but not kept.
                    leser.Read(32);
                }
            }

            letzter = leser.ReadBool();
        }

        // The count is read only for non-LF frames that are not the last, and stays 0 otherwise.
        if (art != LfFrame && !letzter)
        {
            angehaengt = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
                JpegXlU32Distribution.Value(2), JpegXlU32Distribution.Value(3));
        }

        if (art != LfFrame)
        {
            // Whether the next single bit exists depends on this condition, so it must follow the
            // bitstream layout exactly. If this test and the one below disagree with the writer,
            // every later field is read out of place.
            bool sichtbar = !letzter && art != LfFrame
                && (dauer == 0 || angehaengt != 0) && mischart == 0 && !teilrahmen;
            if (sichtbar && (art == RegularFrame || art == SkipProgressive))
            {
                leser.ReadBool();
            }
            else if (art == ReferenceOnly)
            {
                leser.ReadBool();
            }
        }

        // Name, loop filters and extensions follow in this order. Reordering these calls shifts
        // every bit that follows them.
        UeberspringeNamen(leser);
        UeberspringeSchleifenfilter(leser, modular);
        JpegXlImageHeader.UeberspringeErweiterungen(leser);

        return new JpegXlFrameHeader
        {
            FrameType = art,
            Encoding = modular ? JpegXlFrameEncoding.Modular : JpegXlFrameEncoding.VarDct,
            Flags = merkmale,
            ColorTransform = farben,
            Upsampling = hochrechnung,
            ExtraChannelUpsampling = zusatzHochrechnung,
            GroupSizeShift = gruppenversatz,
            NumPasses = durchgaenge,
            CustomSizeOrOrigin = abweichend,
            FrameWidth = breite,
            FrameHeight = hoehe,
            IsLast = letzter,
            ChromaHShift = hShift,
            ChromaVShift = vShift
        };
    }

    /// <summary>
    /// Liest das Inhaltsverzeichnis: die Groessen der Stuecke, aus denen ein Rahmen besteht.
    /// </summary>
    /// <remarks>
    /// Aus diesen Groessen folgt der Versatz, an dem jedes Stueck beginnt.
    /// </remarks>
    /// <param name="leser">Der Leseort hinter dem Rahmenkopf.</param>
    /// <param name="eintraege">Die Anzahl der Groessen, siehe <see cref="NumTocEntries"/>.</param>
    /// <returns>Der Versatz in Bytes und die Groesse je Eintrag.</returns>
    public static (long[] Versaetze, uint[] Groessen) ReadToc(JpegXlBitReader leser, int eintraege)
    {
        // The bound is checked before the array allocations, so a corrupt count cannot request a
        // huge buffer.
        if (eintraege <= 0 || eintraege > 65536)
        {
            throw new InvalidDataException($"JPEG XL: {eintraege} Verzeichniseintraege sind unbrauchbar.");
        }

        // A set permutation bit would be followed by a reordering that this reader does not parse,
        // so it refuses rather than misreading.
        if (leser.Read(1) == 1)
        {
            throw new NotSupportedException("JPEG XL: ein umgeordnetes Inhaltsverzeichnis wird nicht gelesen.");
        }

        // The sizes begin on a byte boundary, and the first section starts at the byte boundary
        // after them.
        leser.AlignToByte();
        uint[] groessen = new uint[eintraege];
        for (int i = 0; i < eintraege; i++)
        {
            // The four ranges join without gaps: 0–1023, 1024–17407, 17408–4211711, and from
            // 4211712 upward.
            groessen[i] = leser.ReadU32(JpegXlU32Distribution.Bits(10),
                JpegXlU32Distribution.BitsWithOffset(14, 1024), JpegXlU32Distribution.BitsWithOffset(22, 17408),
                JpegXlU32Distribution.BitsWithOffset(30, 4211712));
        }

        leser.AlignToByte();
        var versaetze = new long[eintraege];
        // The running sum is a long because up to 65536 uint sizes can exceed the uint range.
        long summe = 0;
        for (int i = 0; i < eintraege; i++)
        {
            // Offsets are relative to the first section and count from zero. Sizes 10, 20, 5 give
            // offsets 0, 10, 30.
            versaetze[i] = summe;
            summe += groessen[i];
        }

        return (versaetze, groessen);
    }

    /// <summary>
    /// Die Anzahl der Eintraege eines Inhaltsverzeichnisses; beim Einzelbild ist es ein einziger.
    /// </summary>
    public static int NumTocEntries(int gruppen, int dcGruppen, int durchgaenge)
    {
        if (gruppen == 1 && durchgaenge == 1)
        {
            return 1;
        }

        // Example: 4 groups, 1 DC group and 2 passes give 2 + 1 + 4·2 = 11 entries. Only the
        // single-group, single-pass case collapses to one entry.
        return 2 + dcGruppen + (gruppen * durchgaenge);
    }

    /// <summary>
    /// Liest die Unterabtastung des Farbpaars: je Kanal ein Zweibitwert; der Versatz zaehlt
    /// gegen den groebsten Kanal.
    /// </summary>
    private static void LiesUnterabtastung(JpegXlBitReader leser, int[] hShift, int[] vShift)
    {
        // Der Wert 1 halbiert beide Richtungen, 2 nur die waagrechte, 3 nur die senkrechte.
        ReadOnlySpan<int> h = [0, 1, 1, 0];
        ReadOnlySpan<int> v = [0, 1, 0, 1];
        int[] wert = new int[3];
        for (int k = 0; k < 3; k++)
        {
            // Read(2) yields 0–3, so it always indexes the four-entry tables.
            wert[k] = (int)leser.Read(2);
        }

        int hMax = 0;
        int vMax = 0;
        for (int k = 0; k < 3; k++)
        {
            hMax = Math.Max(hMax, h[wert[k]]);
            vMax = Math.Max(vMax, v[wert[k]]);
        }

        // Each shift counts down from the coarsest channel. The values [1, 0, 0] give hMax = 1, so
        // the horizontal shifts are [0, 1, 1].
        for (int k = 0; k < 3; k++)
        {
            hShift[k] = hMax - h[wert[k]];
            vShift[k] = vMax - v[wert[k]];
        }
    }

    /// <summary>
    /// Liest einen Hochrechnungssatz: 1, 2, 4 oder 8.
    /// </summary>
    private static uint LiesHochrechnung(JpegXlBitReader leser)
    {
        return leser.ReadU32(JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(2),
            JpegXlU32Distribution.Value(4), JpegXlU32Distribution.Value(8));
    }

    /// <summary>
    /// Liest die stufenweise geordnete Bildverfeinerung (<c>num_passes</c>).
    /// </summary>
    /// <returns> Die Anzahl der Durchgaenge. </returns>
    private static uint LiesDurchgaenge(JpegXlBitReader leser)
    {
        uint durchgaenge = leser.ReadU32(JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(2),
            JpegXlU32Distribution.Value(3), JpegXlU32Distribution.BitsWithOffset(3, 4));
        if (durchgaenge > 11 || durchgaenge == 0)
        {
            throw new InvalidDataException($"JPEG XL: {durchgaenge} Durchgaenge sind unzulaessig.");
        }

        if (durchgaenge == 1)
        {
            return durchgaenge;
        }

        uint sprung = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.Value(2), JpegXlU32Distribution.BitsWithOffset(1, 3));
        // The distribution allows up to 4 downsamplings, which must not exceed the pass count.
        if (sprung > durchgaenge)
        {
            throw new InvalidDataException("JPEG XL: mehr Herunterrechnungen als Durchgaenge.");
        }

        // Je Durchgang ausser dem letzten ein Versatz ..
        for (uint i = 0; i < durchgaenge - 1; i++)
        {
            leser.Read(2);
        }

        // .. dann je Herunterrechnung ihr Faktor und ihr Durchgang.
        for (uint i = 0; i < sprung; i++)
        {
            LiesHochrechnung(leser);
        }

        for (uint i = 0; i < sprung; i++)
        {
            leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
                JpegXlU32Distribution.Value(2), JpegXlU32Distribution.Bits(3));
        }

        return durchgaenge;
    }

    /// <summary>
    /// Liest einen vorzeichenlosen Wert, der sowohl die Rahmengroesse als auch ihren Versatz
    /// tragen darf.
    /// </summary>
    private static uint LiesRahmenwert(JpegXlBitReader leser)
    {
        return leser.ReadU32(JpegXlU32Distribution.Bits(8), JpegXlU32Distribution.BitsWithOffset(11, 256),
            JpegXlU32Distribution.BitsWithOffset(14, 2304), JpegXlU32Distribution.BitsWithOffset(30, 18688));
    }

    /// <summary>
    /// Liest die Mischangaben eines Kanals: die Mischart und, wo sie gefragt sind, den
    /// Alphakanal, das Beschneiden und die Quelle.
    /// </summary>
    /// <returns> Die Mischart. </returns>
    private static uint LiesMischangaben(JpegXlBitReader leser, int zusatzkanaele, bool teilrahmen)
    {
        // The distribution yields 0–6, and only 0–4 are accepted.
        uint mischung = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.Value(2), JpegXlU32Distribution.BitsWithOffset(2, 3));
        if (mischung > 4)
        {
            throw new InvalidDataException($"JPEG XL: {mischung} ist keine gueltige Mischart.");
        }

        // The extra field exists only when there are extra channels and the mode is 2 or 3.
        bool stufenweise = zusatzkanaele > 0 && (mischung is 2 or 3);
        if (stufenweise)
        {
            leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
                JpegXlU32Distribution.Value(2), JpegXlU32Distribution.BitsWithOffset(3, 3));
        }

        if (stufenweise || mischung == 4)
        {
            // Das Beschneiden.
            leser.ReadBool();
        }

        // The source is present for any blending mode other than 0, and also for every partial
        // frame.
        if ((mischung != 0) || teilrahmen)
        {
            leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
                JpegXlU32Distribution.Value(2), JpegXlU32Distribution.Value(3));
        }

        return mischung;
    }

    /// <summary>
    /// Ueberspringt den Rahmennamen: ohne seinen Inhalt zaehlt nur die Laenge.
    /// </summary>
    private static void UeberspringeNamen(JpegXlBitReader leser)
    {
        uint laenge = leser.ReadU32(JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Bits(4),
            JpegXlU32Distribution.BitsWithOffset(5, 16), JpegXlU32Distribution.BitsWithOffset(10, 48));
        if (laenge > 1071)
        {
            throw new InvalidDataException($"JPEG XL: ein Rahmenname der Laenge {laenge} ist unzulaessig.");
        }

        // The name's bytes are consumed one by one and not kept.
        for (uint i = 0; i < laenge; i++)
        {
            leser.Read(8);
        }
    }

    /// <summary>
    /// Ueberspringt die Angaben der Schleifenfilter.
    /// </summary>
    private static void UeberspringeSchleifenfilter(JpegXlBitReader leser, bool modular)
    {
        if (leser.ReadBool())
        {
            // Alle Vorgaben: nichts folgt.
            return;
        }

        if (leser.ReadBool() && leser.ReadBool())
        {
            for (int k = 0; k < 6; k++)
            {
                leser.ReadF16();
            }
        }

        // A nonzero two-bit value means further filter fields follow. Which of them are present
        // depends on modular.
        if (leser.Read(2) > 0)
        {
            if (!modular && leser.ReadBool())
            {
                for (int k = 0; k < 8; k++)
                {
                    leser.ReadF16();
                }
            }

            if (leser.ReadBool())
            {
                for (int k = 0; k < 5; k++)
                {
                    leser.ReadF16();
                }
            }

            if (leser.ReadBool())
            {
                if (!modular)
                {
                    leser.ReadF16();
                }

                for (int k = 0; k < 3; k++)
                {
                    leser.ReadF16();
                }
            }

            if (modular)
            {
                leser.ReadF16();
            }
        }

        JpegXlImageHeader.UeberspringeErweiterungen(leser);
    }

    /// <summary>
    /// Macht aus einem vorzeichenlos gepackten Wert einen vorzeichenbehafteten: gerade Werte sind
    /// nichtnegativ.
    /// </summary>
    private static int UnpackSigned(uint wert)
    {
        // Zigzag unpacking: the low bit gives the sign and the rest the magnitude. 0→0, 1→-1, 2→1,
        // 3→-2, 5→-3. Negating the low bit gives an all-ones mask for odd values, and the XOR with
        // that mask flips the halved value.
        return (int)((wert >> 1) ^ (uint)-(int)(wert & 1));
    }
}
