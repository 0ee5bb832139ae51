/*
 * Sets up and undoes the three modular transforms of JPEG XL on a JpegXlModularImage. MetaApply
 * runs while transforms are read. It only reshapes the channel list and the MetaChannels count, so
 * that pixel decoding sees the transformed layout: a palette replaces its channels with one index
 * channel plus a table inserted at index 0, and a squeeze halves channels and adds residual
 * channels. After decoding, UndoAll walks bild.Transforms backwards, and each inverse rebuilds the
 * pixels while reversing the list and MetaChannels edits of its meta step. Both sides treat
 * channels below MetaChannels as meta channels, so the bookkeeping in each meta step and its
 * inverse must stay in step.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Die drei modularen Bildtransformationen von JPEG XL: RCT, Farbtabelle und
/// Squeeze — Aufstellung einer Transformation mit den gemerkten Maßen, Umkehrung an
/// einem dekodierten Bild.
/// </summary>
internal static class JpegXlModularTransforms
{
    // ----- Öffentliches -----

    /// <summary>Stellt die Bildmaße einer Transformation auf.</summary>
    public static void MetaApply(JpegXlModularImage bild, JpegXlTransform t)
    {
        // RCT keeps all sizes, so setting it up only checks that channels BeginC to BeginC + 2
        // exist, match and do not straddle the meta boundary.
        switch (t.Id)
        {
            case JpegXlTransformId.Rct:
                PruefeGleicheKanaele(bild, t.BeginC, t.BeginC + 2);
                return;
            case JpegXlTransformId.Palette:
                MetaPalette(bild, t);
                return;
            case JpegXlTransformId.Squeeze:
                MetaSqueeze(bild, t);
                return;
            default:
                throw new System.IO.InvalidDataException("JPEG XL: unbekannte modulare Transformation.");
        }
    }

    /// <summary>Macht alle gemerkten Transformationen in umgekehrter Reihenfolge wieder rückgängig.</summary>
    public static void UndoAll(JpegXlModularImage bild, JpegXlWeightedHeader wpKopf)
    {
        // Newest first: each transform was set up on the layout left by the ones before it, so its
        // inverse has to run while that layout is still in place.
        for (int a = bild.Transforms.Count - 1; a >= 0; a--)
        {
            Inverse(bild, bild.Transforms[a], wpKopf);
        }

        // An empty list afterwards makes a repeated call do nothing.
        bild.Transforms = new System.Collections.Generic.List<JpegXlTransform>();
    }

    private static void Inverse(JpegXlModularImage bild, JpegXlTransform t, JpegXlWeightedHeader wpKopf)
    {
        switch (t.Id)
        {
            case JpegXlTransformId.Rct:
                InvRct(bild, t);
                return;
            case JpegXlTransformId.Palette:
                InvPalette(bild, t, wpKopf);
                return;
            case JpegXlTransformId.Squeeze:
                InvSqueeze(bild, t);
                return;
            default:
                throw new System.IO.InvalidDataException("JPEG XL: unbekannte modulare Transformation.");
        }
    }

    // ----- Gemeinsames -----

    /// <summary>Prüft, dass die genannten Kanäle vorhanden sind, gleich groß und derselben Art sind.</summary>
    private static void PruefeGleicheKanaele(JpegXlModularImage bild, int c1, int c2)
    {
        // Rejects a negative start, an end past the list and a reversed range.
        if (c1 < 0 || c2 >= bild.Channels.Count || c2 < c1)
        {
            throw new System.IO.InvalidDataException("JPEG XL: eine Transformation nennt Kanaele ausserhalb des Bildes.");
        }

        // Indices below MetaChannels are meta channels; a range holding both kinds is refused.
        if (c1 < bild.MetaChannels && c2 >= bild.MetaChannels)
        {
            throw new System.IO.InvalidDataException("JPEG XL: eine Transformation mischt Hilfs- und Bildkanaele.");
        }

        JpegXlModularChannel erster = bild.Channels[c1];
        for (int b = c1 + 1; b <= c2; b++)
        {
            JpegXlModularChannel k = bild.Channels[b];
            // Shifts count as well as sizes, so two channels of equal size but different
            // subsampling do not match.
            if (k.W != erster.W || k.H != erster.H || k.HShift != erster.HShift || k.VShift != erster.VShift)
            {
                throw new System.IO.InvalidDataException("JPEG XL: eine Transformation verlangt gleich grosse Kanaele.");
            }
        }
    }

    // ----- YCoCg / RCT -----

    /// <summary>Kantenlänge des großen Farbwürfels.</summary>
    private const int GrosserWuerfel = 5;

    /// <summary>Kantenlänge des kleinen Farbwürfels.</summary>
    private const int KleinerWuerfel = 4;

    /// <summary>Binärstellen je Kanal im kleinen Farbwürfel.</summary>
    private const int KleinerWuerfelBits = 2;

    /// <summary>Abstand des großen Farbwürfels vom Ende der Farbtabelle.</summary>
    private const int GrosserWuerfelVersatz = 64;

    private static void InvRct(JpegXlModularImage bild, JpegXlTransform t)
    {
        // Checked again here because inverses undone before this one have rebuilt the channel
        // list.
        PruefeGleicheKanaele(bild, t.BeginC, t.BeginC + 2);
        int b1 = t.BeginC;
        if (t.RctType == 0)
        {
            return; // keine Umwandlung
        }

        // RctType packs a channel order and a kind as order * 7 + kind; for example 13 gives order
        // 1 and kind 6 (YCoCg), and 0 leaves the channels as they are.
        int permNr = t.RctType / 7;
        int beArt = t.RctType % 7;
        if (beArt == 0)
        {
            // nur Kanalvertauschung
            JpegXlModularChannel v0 = bild.Channels[b1];
            JpegXlModularChannel v1 = bild.Channels[b1 + 1];
            JpegXlModularChannel v2 = bild.Channels[b1 + 2];
            // The three channel objects are only moved: order 0 keeps positions 0, 1, 2, order 1
            // sends them to 1, 2, 0, order 3 to 0, 2, 1 and order 4 to 1, 0, 2, so orders 0 to 5
            // give six different arrangements.
            bild.Channels[b1 + (permNr % 3)] = v0;
            bild.Channels[b1 + ((permNr + 1 + (permNr / 3)) % 3)] = v1;
            bild.Channels[b1 + ((permNr + 2 - (permNr / 3)) % 3)] = v2;
            return;
        }

        // o0 to o2 are the same three arrays as a0 to a2 in permuted order. Each pixel reads all
        // three inputs at index i before writing anything there, so working in place gives the
        // same result as using copies.
        int w = bild.Channels[b1].W;
        int h = bild.Channels[b1].H;
        int[] a0 = bild.Channels[b1].Pixel;
        int[] a1 = bild.Channels[b1 + 1].Pixel;
        int[] a2 = bild.Channels[b1 + 2].Pixel;
        int[] o0 = bild.Channels[b1 + (permNr % 3)].Pixel;
        int[] o1 = bild.Channels[b1 + ((permNr + 1 + (permNr / 3)) % 3)].Pixel;
        int[] o2 = bild.Channels[b1 + ((permNr + 2 - (permNr / 3)) % 3)].Pixel;
        // The kind is split in two: its low bit adds the first channel to the third, and the upper
        // part picks what is added to the second (1: the first channel, 2: the mean of the first
        // and third). Kind 5, for example, does both additions with the mean.
        int nr = beArt >> 1;
        int beit = beArt & 1;
        for (int y = 0; y < h; y++)
        {
            int zeile = y * w;
            for (int x = 0; x < w; x++)
            {
                int i = zeile + x;
                if (beArt == 6)
                {
                    // YCoCg
                    long beinY = a0[i] - ((long)a2[i] >> 1);
                    long beinZ = a2[i] + beinY;
                    long beinX = beinY - ((long)a1[i] >> 1);
                    long beinW = beinX + a1[i];
                    o0[i] = (int)beinW;
                    o1[i] = (int)beinZ;
                    o2[i] = (int)beinX;
                }
                else
                {
                    int in0 = a0[i];
                    int in1 = a1[i];
                    int in2 = a2[i];
                    if (beit == 1)
                    {
                        in2 += in0;
                    }

                    if (nr == 1)
                    {
                        in1 += in0;
                    }
                    else if (nr == 2)
                    {
                        // Runs after the third channel has been updated, so the mean uses the
                        // restored third value.
                        in1 += (in0 + in2) >> 1;
                    }

                    o0[i] = in0;
                    o1[i] = in1;
                    o2[i] = in2;
                }
            }
        }
    }

    // ----- Farbtabelle -----

    private static void MetaPalette(JpegXlModularImage bild, JpegXlTransform t)
    {
        // Index of the last channel the palette covers; rem is then the number of those channels.
        int c2 = t.BeginC + t.NumC - 1;
        PruefeGleicheKanaele(bild, t.BeginC, c2);
        int rem = c2 - t.BeginC + 1;
        // On image channels, one index channel stays there and the table becomes a new meta
        // channel. On meta channels, rem meta channels shrink to one index channel beside the new
        // table, so the count changes by 2 - rem; three meta channels, for example, give one
        // fewer.
        if (t.BeginC >= bild.MetaChannels)
        {
            bild.MetaChannels++;
        }
        else
        {
            if (c2 >= bild.MetaChannels)
            {
                throw new System.IO.InvalidDataException("JPEG XL: eine Farbtabelle mischt Hilfs- und Bildkanaele.");
            }

            bild.MetaChannels += 2 - rem;
        }

        // Only the first covered channel stays, with its size, as the index channel; the others
        // are dropped.
        bild.Channels.RemoveRange(t.BeginC + 1, c2 - t.BeginC);
        // The sum is taken in 64 bits, so two large counts cannot overflow before they are
        // compared with the limit of 2^24 entries.
        if (t.NbColors < 0 || t.NbDeltas < 0 || (long)t.NbColors + t.NbDeltas > 1 << 24)
        {
            throw new System.IO.InvalidDataException("JPEG XL: unbrauchbare Farbtabellen-Groesse.");
        }

        // The table is NbColors + NbDeltas wide, with one row per covered channel. Its shifts of
        // -1 are left alone by MetaSqueeze, which only raises nonnegative shifts.
        var tafel = new JpegXlModularChannel(t.NbColors + t.NbDeltas, rem, 0, 0)
        {
            HShift = -1,
            VShift = -1
        };
        // Inserting at index 0 moves every other channel up by one; InvPalette reads the table
        // from there and looks for the index channel at BeginC + 1.
        bild.Channels.Insert(0, tafel);
    }

    private static void InvPalette(JpegXlModularImage bild, JpegXlTransform t, JpegXlWeightedHeader wpKopf)
    {
        if (bild.MetaChannels < 1 || bild.Channels.Count == 0)
        {
            throw new System.IO.InvalidDataException("JPEG XL: eine Farbtabellen-Umkehrung ohne Tabelle.");
        }

        JpegXlModularChannel tafel = bild.Channels[0];
        // The table height is the number of channels to rebuild from the index channel.
        int anzahlChannelsTaf = tafel.H;
        int b1 = t.BeginC + 1;
        if (anzahlChannelsTaf < 1 || b1 >= bild.Channels.Count)
        {
            throw new System.IO.InvalidDataException("JPEG XL: unbrauchbare Farbtabellen-Angaben.");
        }

        int w = bild.Channels[b1].W;
        int h = bild.Channels[b1].H;
        // The index channel becomes the first output channel; the others are new channels of its
        // size and shifts, inserted right after it.
        for (int c = 1; c < anzahlChannelsTaf; c++)
        {
            bild.Channels.Insert(b1 + c, new JpegXlModularChannel(w, h, bild.Channels[b1].HShift, bild.Channels[b1].VShift));
        }

        // The bit depth, capped at 24, scales delta entries and colour cube values in
        // Palettenwert.
        int maxDiff = System.Math.Min(bild.BitDepth, 24);
        if (w > 0)
        {
            // The indices are copied first because the pass with i = 0 overwrites the index
            // channel, while later passes still need them.
            int[] index = (int[])bild.Channels[b1].Pixel.Clone();
            for (int i = 0; i < anzahlChannelsTaf; i++)
            {
                JpegXlModularChannel ziel = bild.Channels[b1 + i];
                JpegXlWeightedPredictor wp = null;
                // Scratch buffer handed to the weighted predictor, fresh for each output channel.
                int[] fehler = new int[16];
                // A weighted predictor is built for each output channel, and only when deltas are
                // used together with that predictor.
                if (t.NbDeltas > 0 && t.Predictor == JpegXlPredictor.Weighted)
                {
                    wp = new JpegXlWeightedPredictor(wpKopf, ziel.W);
                }

                for (int y = 0; y < ziel.H; y++)
                {
                    for (int x = 0; x < ziel.W; x++)
                    {
                        int n = y * ziel.W + x;
                        int ind = index[n];
                        long vorschlag = Palettenwert(tafel, ind, i, tafel.W, maxDiff);
                        long wert;
                        // With no deltas and the zero predictor, a one-row table clamps the index
                        // into 0 to W - 1: an index of W + 3 yields the last entry instead of a
                        // colour cube value, and a negative index yields entry 0. With more rows,
                        // the looked-up value is used as it is.
                        if (t.NbDeltas == 0 && t.Predictor == JpegXlPredictor.Zero)
                        {
                            wert = anzahlChannelsTaf == 1
                                ? Palettenwert(tafel, System.Math.Clamp(ind, 0, tafel.W - 1), i, tafel.W, maxDiff)
                                : vorschlag;
                        }
                        else if (ind < t.NbDeltas)
                        {
                            long vHerunter = 0;
                            if (wp != null)
                            {
                                (long links, long oben, _, long oLinks, long oRechts, _, _) = JpegXlPredictors.Nachbarn(ziel, x, y);
                                // Two rows up, falling back to the top value in the first two
                                // rows.
                                long oObenOben = y > 1 ? ziel.Pixel[n - (2 * ziel.W)] : oben;
                                // PredictAt uses this estimate only when asked for the weighted
                                // predictor.
                                vHerunter = wp.Predict(x, y, ziel.W, oben, links, oRechts, oLinks, oObenOben, fehler, 15);
                            }

                            wert = JpegXlPredictors.PredictAt(ziel, x, y, t.Predictor, vHerunter) + vorschlag;
                        }
                        else
                        {
                            wert = vorschlag;
                        }

                        ziel.Pixel[n] = (int)wert;
                        // The predictor learns from the final value before the next pixel is
                        // predicted.
                        wp?.UpdateErrors(ziel.Pixel[n], x, y);
                    }
                }
            }
        }

        // Reverses the MetaChannels change of MetaPalette: an index channel among the image
        // channels only loses the table; otherwise the index channel and the table become
        // anzahlChannelsTaf meta channels again.
        if (b1 >= bild.MetaChannels)
        {
            bild.MetaChannels--;
        }
        else
        {
            bild.MetaChannels -= 2 - anzahlChannelsTaf;
        }

        // Removing the table moves the rebuilt channels back down, so they start at BeginC.
        bild.Channels.RemoveAt(0);
    }

    /// <summary>Der Wert eines Farbtabellen-Eintrags — aus der Tabelle, den Differenzen oder den Farbwürfeln.</summary>
    private static int Palettenwert(JpegXlModularChannel tabelle, int index, int kanal, int groesse, int bitTiefe)
    {
        // Negative indices pick a row of DifferenzTabelle and a sign: -1 becomes 0 (row 0,
        // negated), -2 becomes 1 (row 1, positive) and -3 becomes 2 (row 1, negated). The modulo
        // wraps larger indices, so every row after the first is used with both signs.
        if (index < 0)
        {
            if (kanal >= 3)
            {
                return 0;
            }

            index = -(index + 1);
            index %= 1 + (2 * ((DifferenzTabelle.Length / 3) - 1));
            int vorzeichen = (index & 1) == 0 ? -1 : 1;
            int wert = DifferenzTabelle[((index + 1) >> 1) * 3 + kanal] * vorzeichen;
            if (bitTiefe > 8)
            {
                // Entries are scaled for depths above 8 bits; at 10 bits, for example, by 4.
                wert *= 1 << (bitTiefe - 8);
            }

            return wert;
        }

        // The 64 indices after the table form the small cube, where channel k takes bits 2k and 2k
        // + 1 of the offset. At 8 bits, offset 6 gives channel 0 the digit 2, scaled to 127 plus
        // 32 = 159, and channel 1 the digit 1, giving 63 + 32 = 95.
        if (index >= groesse && index < groesse + GrosserWuerfelVersatz)
        {
            if (kanal >= 3)
            {
                return 0;
            }

            index -= groesse;
            index >>= kanal * 2;
            return Skaliere(index % 4, bitTiefe) + (1 << System.Math.Max(0, bitTiefe - 3));
        }

        if (index >= groesse + GrosserWuerfelVersatz)
        {
            if (kanal >= 3)
            {
                return 0;
            }

            // Past the small cube, the offset is read as base-5 digits with channel 0 lowest:
            // offset 37 gives the digits 2, 2 and 1, and digit 4 scales to the full value, 255 at
            // 8 bits.
            index -= groesse + GrosserWuerfelVersatz;
            index = kanal switch
            {
                1 => index / 5,
                2 => index / 25,
                _ => index
            };

            return Skaliere(index % 5, bitTiefe);
        }

        // An ordinary entry: the table is stored row by row, one row of width W per channel.
        return tabelle.Pixel[(kanal * tabelle.W) + index];
    }

    /// <summary>
    /// Maps a digit onto the depth range as digit * (2^depth - 1) / 4, rounded down; at 8 bits the
    /// digits 0 to 4 give 0, 63, 127, 191 and 255.
    /// </summary>
    private static int Skaliere(int wert, int bitTiefe) => (int)((wert * ((1L << bitTiefe) - 1L)) >>> 2);

    /// <summary>
    /// Read by Palettenwert in rows of three, one value per colour channel.
    /// </summary>
    private static System.ReadOnlySpan<int> DifferenzTabelle =>
    [
        0, 0, 0, 4, 4, 4, 11, 0, 0, 0, 0, -13, 0, -12, 0, -10, -10, -10, -18, -18, -18, -27, -27, -27, -18, -18, 0, 0, 0, -32, -32, 0,
        0, -37, -37, -37, 0, -32, -32, 24, 24, 45, 50, 50, 50, -45, -24, -24, -24, -45, -45, 0, -24, -24, -34, -34, 0, -24, 0, -24, -45,
        -45, -24, GrosserWuerfelVersatz, GrosserWuerfelVersatz, GrosserWuerfelVersatz, -32, 0, -32, 0, -32, 0, -32, 0, 32, -24, -45, -24,
        45, 24, 45, 24, -24, -45, -45, -24, 24, 80, 80, 80, GrosserWuerfelVersatz, 0, 0, 0, 0, -64, 0, -64, -64, -24, -24, 45, 96, 96, 96,
        GrosserWuerfelVersatz, GrosserWuerfelVersatz, 0, 45, -24, -24, 34, -34, 0, 112, 112, 112, 24, -45, -45, 45, 45, -24, 0, -32, 32,
        24, -24, 45, 0, 96, 96, 45, -24, 24, 24, -45, -24, -24, -45, 24, 0, -64, 0, 96, 0, 0, 128, 128, 128, GrosserWuerfelVersatz, 0,
        GrosserWuerfelVersatz, 144, 144, 144, 96, 96, 0, -36, -36, 36, 45, -24, -45, 45, -45, -24, 0, 0, -96, 0, 128, 128, 0, 96, 0, 45,
        24, -45, -128, 0, 0, 24, -45, 24, -45, 24, -45, GrosserWuerfelVersatz, 0, -64, GrosserWuerfelVersatz, -64, -64, 96, 0, 96, 45,
        -45, 24, 24, 45, -45, GrosserWuerfelVersatz, GrosserWuerfelVersatz, -64, 128, 128, 0, 0, 0, -128, -24, 45, -45
    ];

    // ----- Squeeze -----

    private static void MetaSqueeze(JpegXlModularImage bild, JpegXlTransform t)
    {
        // An empty step list is filled with the default steps and kept in the transform, so
        // InvSqueeze later undoes the same steps.
        if (t.Squeezes.Count == 0)
        {
            t.Squeezes.AddRange(StandardSqueeze(bild));
        }

        foreach (JpegXlSqueezeParams sp in t.Squeezes)
        {
            // Checked against the current count, which earlier steps in this loop have raised.
            PruefeSqueeze(sp, bild.Channels.Count);
            int b1 = sp.BeginC;
            int c2 = sp.BeginC + sp.NumC - 1;
            // Steps on meta channels must be in place, so their residuals land right behind them
            // and count as meta channels too.
            if (b1 < bild.MetaChannels)
            {
                if (c2 >= bild.MetaChannels)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: ein Squeeze mischt Hilfs- und Bildkanaele.");
                }

                if (!sp.InPlace)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: ein Squeeze auf Hilfskanaelen muss an Ort und Stelle sein.");
                }

                bild.MetaChannels += sp.NumC;
            }

            // die Restkanäle kommen direkt hinter die Kanäle oder ans Ende
            int einfuegen = sp.InPlace ? c2 + 1 : bild.Channels.Count;
            for (int c = b1; c <= c2; c++)
            {
                JpegXlModularChannel key = bild.Channels[c];
                // Refuses a channel whose shift is already above 30.
                if (key.HShift > 30 || key.VShift > 30)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: zu viele Squeeze-Schritte.");
                }

                int w = key.W;
                int h = key.H;
                if (w == 0 || h == 0)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: ein Squeeze auf einem leeren Kanal.");
                }

                int restBreite, restHoehe;
                if (sp.Horizontal)
                {
                    // The kept channel takes the larger half: width 7 keeps 4 columns and leaves 3
                    // for the residual.
                    restBreite = w - ((w + 1) >> 1);
                    restHoehe = h;
                    key.Resize((w + 1) >> 1, h);
                    // Negative shifts, as on the palette table, stay as they are.
                    if (key.HShift >= 0)
                    {
                        key.HShift++;
                    }
                }
                else
                {
                    restBreite = w;
                    restHoehe = h - ((h + 1) >> 1);
                    key.Resize(w, (h + 1) >> 1);
                    if (key.VShift >= 0)
                    {
                        key.VShift++;
                    }
                }

                var rest = new JpegXlModularChannel(restBreite, restHoehe, key.HShift, key.VShift);
                // Residuals follow the order of their source channels. Inserting behind c2 or at
                // the end leaves indices b1 to c2 unchanged for the rest of this loop.
                bild.Channels.Insert(einfuegen + (c - b1), rest);
            }
        }
    }

    private static System.Collections.Generic.List<JpegXlSqueezeParams> StandardSqueeze(JpegXlModularImage bild)
    {
        var liste = new System.Collections.Generic.List<JpegXlSqueezeParams>();
        // The default steps cover the image channels, from MetaChannels on.
        int anz = bild.Channels.Count - bild.MetaChannels;
        if (anz <= 0)
        {
            return liste;
        }

        int breite = bild.Channels[bild.MetaChannels].W;
        int hoehe = bild.Channels[bild.MetaChannels].H;
        bool erstHorizontal = breite > hoehe;
        // With more than two image channels and a second one of the first one's size, channels
        // MetaChannels + 1 and + 2 are first halved once in each direction, with their residuals
        // at the end.
        if (anz > 2 && bild.Channels[bild.MetaChannels + 1].W == breite && bild.Channels[bild.MetaChannels + 1].H == hoehe)
        {
            liste.Add(new JpegXlSqueezeParams { Horizontal = true, InPlace = false, BeginC = bild.MetaChannels + 1, NumC = 2 });
            liste.Add(new JpegXlSqueezeParams { Horizontal = false, InPlace = false, BeginC = bild.MetaChannels + 1, NumC = 2 });
        }

        // Halving then alternates until both sizes are at most 8, starting vertically unless the
        // channel is wider than high. For width 20 and height 30 this gives vertical (height 15),
        // horizontal (width 10), vertical (height 8) and horizontal (width 5).
        if (!erstHorizontal && hoehe > 8)
        {
            liste.Add(new JpegXlSqueezeParams { Horizontal = false, InPlace = true, BeginC = bild.MetaChannels, NumC = anz });
            hoehe = (hoehe + 1) >> 1;
        }

        while (breite > 8 || hoehe > 8)
        {
            if (breite > 8)
            {
                liste.Add(new JpegXlSqueezeParams { Horizontal = true, InPlace = true, BeginC = bild.MetaChannels, NumC = anz });
                breite = (breite + 1) >> 1;
            }

            if (hoehe > 8)
            {
                liste.Add(new JpegXlSqueezeParams { Horizontal = false, InPlace = true, BeginC = bild.MetaChannels, NumC = anz });
                hoehe = (hoehe + 1) >> 1;
            }
        }

        return liste;
    }

    /// <summary>Prüft die Kanalangaben eines Squeeze-Schritts.</summary>
    private static void PruefeSqueeze(JpegXlSqueezeParams p, int zahlKanaele)
    {
        int b1 = p.BeginC;
        int c2 = p.BeginC + p.NumC - 1;
        // Rejects a range that starts or ends outside the channel list or runs backwards.
        if (b1 < 0 || b1 >= zahlKanaele || c2 < 0 || c2 >= zahlKanaele || c2 < b1)
        {
            throw new System.IO.InvalidDataException("JPEG XL: ein Squeeze nennt Kanaele ausserhalb des Bildes.");
        }
    }

    private static void InvSqueeze(JpegXlModularImage bild, JpegXlTransform t)
    {
        // Steps are undone newest first, the reverse of the order in which MetaSqueeze added their
        // residuals.
        for (int si = t.Squeezes.Count - 1; si >= 0; si--)
        {
            JpegXlSqueezeParams sp = t.Squeezes[si];
            PruefeSqueeze(sp, bild.Channels.Count);
            int b1 = sp.BeginC;
            int c2 = sp.BeginC + sp.NumC - 1;
            // Out-of-place residuals were appended at the end, and later steps' residuals are
            // already removed, so they are the last NumC channels: Count - NumC equals Count + b1
            // - c2 - 1.
            int restaufnehmen = sp.InPlace ? c2 + 1 : bild.Channels.Count + b1 - c2 - 1;
            if (b1 < bild.MetaChannels)
            {
                // Mirrors the MetaChannels increase of MetaSqueeze.
                bild.MetaChannels -= sp.NumC;
            }

            for (int c = b1; c <= c2; c++)
            {
                int rc = restaufnehmen + (c - b1);
                if (rc >= bild.Channels.Count)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: ein Squeeze verweist auf einen fehlenden Restkanal.");
                }

                // The averages channel must be at least as large as its residual, since the merge
                // loops take their bounds from both.
                if (bild.Channels[c].W < bild.Channels[rc].W || bild.Channels[c].H < bild.Channels[rc].H)
                {
                    throw new System.IO.InvalidDataException("JPEG XL: unbrauchbare Squeeze-Masse.");
                }

                if (sp.Horizontal)
                {
                    InvSqueezeH(bild, c, rc);
                }
                else
                {
                    InvSqueezeV(bild, c, rc);
                }
            }

            // Drops the residuals once they are merged.
            bild.Channels.RemoveRange(restaufnehmen, c2 - b1 + 1);
        }
    }

    private static void InvSqueezeH(JpegXlModularImage bild, int c, int rc)
    {
        JpegXlModularChannel a = bild.Channels[c];
        JpegXlModularChannel b = bild.Channels[rc];
        // No residual columns: the channel was one column wide, so only the shift is restored.
        if (b.W == 0)
        {
            a.HShift--;
            return;
        }

        var dst = new JpegXlModularChannel(a.W + b.W, a.H, a.HShift - 1, a.VShift);
        // A residual without rows leaves nothing to merge, so the widened zero-height channel is
        // taken as it is.
        if (b.H == 0)
        {
            bild.Channels[c] = dst;
            return;
        }

        for (int y = 0; y < a.H; y++)
        {
            int arow = y * b.W;
            int tavg = y * a.W;
            int dstp = y * dst.W;
            for (int x = 0; x < b.W; x++)
            {
                // Each residual turns average x into output pixels 2x and 2x + 1. With average 10,
                // residual 3 and tendency 0, diff is 3, the first pixel 10 + 1 = 11 and the second
                // 8; the division truncates toward zero.
                long resi = b.Pixel[arow + x];
                long avg = a.Pixel[tavg + x];
                long nextAvg = x + 1 < a.W ? a.Pixel[tavg + x + 1] : avg;
                // The tendency uses the pixel just rebuilt on the left and the next average, each
                // falling back to the current average at the row ends.
                long left = x > 0 ? dst.Pixel[dstp + (x << 1) - 1] : avg;
                long tendenz = SanfteTendenz(left, avg, nextAvg);
                long diff = resi + tendenz;
                long ersterNr = avg + (diff / 2);
                dst.Pixel[dstp + (x << 1)] = (int)ersterNr;
                dst.Pixel[dstp + (x << 1) + 1] = (int)(ersterNr - diff);
            }

            // An odd width leaves one average without a residual; it is copied unchanged into the
            // last column.
            if ((dst.W & 1) != 0)
            {
                dst.Pixel[dstp + dst.W - 1] = a.Pixel[tavg + a.W - 1];
            }
        }

        bild.Channels[c] = dst;
    }

    private static void InvSqueezeV(JpegXlModularImage bild, int c, int rc)
    {
        JpegXlModularChannel a = bild.Channels[c];
        JpegXlModularChannel b = bild.Channels[rc];
        // Same as InvSqueezeH, with rows in place of columns.
        if (b.H == 0)
        {
            a.VShift--;
            return;
        }

        var dst = new JpegXlModularChannel(a.W, a.H + b.H, a.HShift, a.VShift - 1);
        if (b.W == 0)
        {
            bild.Channels[c] = dst;
            return;
        }

        for (int y = 0; y < b.H; y++)
        {
            int brow = y * b.W;
            int tavg = y * a.W;
            // Next average row, repeating the current one at the bottom.
            int unterAvg = (y + 1 < a.H ? y + 1 : y) * a.W;
            int topp = y * 2 * dst.W;
            int botp = ((y * 2) + 1) * dst.W;
            // The last rebuilt output row, or -1 for the first pair, so that the current average
            // is used instead.
            int oberpacht = y > 0 ? ((y * 2) - 1) * dst.W : -1;
            for (int x = 0; x < a.W; x++)
            {
                long avg = a.Pixel[tavg + x];
                long nextAvg = a.Pixel[unterAvg + x];
                long top = SanfteTendenz(oberpacht >= 0 ? dst.Pixel[oberpacht + x] : avg, avg, nextAvg);
                long diff = b.Pixel[brow + x] + top;
                long ersterNr = avg + (diff / 2);
                dst.Pixel[topp + x] = (int)ersterNr;
                dst.Pixel[botp + x] = (int)(ersterNr - diff);
            }
        }

        // With an odd height, the last average row has no residual and becomes the last output
        // row, row 2 * (a.H - 1).
        if ((dst.H & 1) != 0)
        {
            int letzte = a.H - 1;
            System.Array.Copy(a.Pixel, letzte * a.W, dst.Pixel, letzte * 2 * dst.W, a.W);
        }

        bild.Channels[c] = dst;
    }

    /// <summary>Die gleichmäßige Tendenz aus dem vorigen Wert, dem Mittel und dem nächsten Mittel (Squeeze).</summary>
    private static long SanfteTendenz(long b, long a, long n)
    {
        // The tendency is nonzero only when the three values run monotonically; otherwise it stays
        // 0.
        long tendenz = 0;
        if (b >= a && a >= n)
        {
            // For falling values, an estimate rounded with +6 is limited by twice the step from b
            // to a and from a to n. For b = 20, a = 10, n = 0 it is 76 / 12 = 6, below both limits
            // of 20.
            tendenz = ((4L * b) - (3L * n) - a + 6L) / 12L;
            if (tendenz - (tendenz & 1L) > 2L * (b - a))
            {
                tendenz = (2L * (b - a)) + 1L;
            }

            if (tendenz + (tendenz & 1L) > 2L * (a - n))
            {
                tendenz = 2L * (a - n);
            }
        }
        else if (b <= a && a <= n)
        {
            // The rising case mirrors it, rounding with -6 and limiting from below.
            tendenz = ((4L * b) - (3L * n) - a - 6L) / 12L;
            if (tendenz + (tendenz & 1L) < 2L * (b - a))
            {
                tendenz = (2L * (b - a)) - 1L;
            }

            if (tendenz - (tendenz & 1L) < 2L * (a - n))
            {
                tendenz = 2L * (a - n);
            }
        }

        return tendenz;
    }
}
