/*
 * Decodes one modular group of a JPEG XL stream into the integer channels of a JpegXlModularImage.
 * It reads the group header (tree flag, weighted-predictor header, transform list) and passes each
 * transform to JpegXlModularTransforms.MetaApply before the channel list is examined. It then
 * takes either a tree and histograms read right here or the global ones from the caller. Finally
 * it decodes every counted channel in order with one shared ANS reader. Each pixel builds a
 * property vector, walks the tree to a leaf, reads a residual in that leaf's context and adds the
 * leaf's prediction. Channels must be decoded in order, because reference properties read pixels
 * of channels earlier in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>Der modulare Dekodierer: liest einen Teilstrom mit seinem Baum in die Kanäle eines Bildes.</summary>
internal static class JpegXlModularDecoder
{
    /// <summary>Die Zahl der wortwörtlichen Nachbareigenschaften.</summary>
    public const int NumNonrefProperties = 16;

    /// <summary>Die vier Eigenschaften je Vorkanal.</summary>
    public const int ExtraPropsPerChannel = 4;

    /// <summary>
    /// The two leading properties: p[0] holds the channel number and p[1] the group number in
    /// DecodeChannel.
    /// </summary>
    private const int NumStaticProperties = 2;
    /// <summary>
    /// Index 15, the last of the 16 non-reference properties; DecodeChannel's property counter
    /// stands exactly there when it calls the weighted predictor.
    /// </summary>
    private const int WeightedProperty = NumNonrefProperties - 1;

    /// <summary>Eine Modulargruppe: der Kopf mit den Überführungen, dann gegebenenfalls der eigene Baum, dann die Kanäle.</summary>
    public static JpegXlModularGroupHeader Decode(
        JpegXlBitReader leser,
        JpegXlModularImage bild,
        int gruppe,
        JpegXlModularOptions optionen,
        List<JpegXlTreeNode> globalerBaum,
        JpegXlAnsCode globalerCode)
    {
        var kopf = LiesGruppenkopf(leser);
        // The header's transform list is stored on the image, so whoever finishes the image can
        // find them later.
        bild.Transforms = kopf.Transforms;
        foreach (JpegXlTransform tf in kopf.Transforms)
            JpegXlModularTransforms.MetaApply(bild, tf);

        // With no channels left after the transforms, nothing more is read from the stream: no
        // tree, no histograms, no pixels.
        if (bild.Channels.Count == 0) return kopf;

        // Die Kanäle, die diese Gruppe aufbaut; die anderen ziehen an ihr vorüber.
        int kanalanzahl = 0;
        int breiteste = 0;
        for (int i = 0; i < bild.Channels.Count; i++)
        {
            JpegXlModularChannel kanal = bild.Channels[i];
            // This is a break rather than a continue: the first non-meta channel above
            // MaxChannelSize ends the group, together with every channel after it. The tree-size
            // loop and the decode loop below use the same test, so all three walk the same channel
            // set.
            if (i >= bild.MetaChannels
                && (kanal.W > optionen.MaxChannelSize || kanal.H > optionen.MaxChannelSize))
                break;
            // Empty channels are skipped but do not end the count.
            if (kanal.W == 0 || kanal.H == 0) continue;
            breiteste = Math.Max(breiteste, kanal.W);
            kanalanzahl++;
        }
        // When every channel is empty or cut off, the header is returned without reading a tree or
        // any entropy data.
        if (kanalanzahl == 0) return kopf;

        List<JpegXlTreeNode> baum;
        JpegXlAnsCode code;
        if (!kopf.UseGlobalTree)
        {
            // Die Grenze der Baumgröße: 1024 und einer je Bildpunkt, höchstens 1048576.
            long verweise = 1024;
            for (int i = 0; i < bild.Channels.Count; i++)
            {
                JpegXlModularChannel kanal = bild.Channels[i];
                if (i >= bild.MetaChannels
                    && (kanal.W > optionen.MaxChannelSize || kanal.H > optionen.MaxChannelSize))
                    break;
                verweise += (long)kanal.W * kanal.H;
            }
            verweise = Math.Min(1 << 20, verweise);
            baum = JpegXlModularTree.Decode(leser, verweise);
            // One context per leaf: a binary tree whose inner nodes all have two children has k
            // leaves in 2k−1 nodes, so 7 nodes give (7+1)/2 = 4 histograms.
            code = JpegXlEntropy.ReadHistograms(leser, (baum.Count + 1) / 2, false);
        }
        else
        {
            // A group that asks for the global tree is rejected when the caller has none, or an
            // empty one.
            if (globalerBaum == null || globalerCode == null || globalerBaum.Count == 0)
                throw new InvalidDataException(
                    "JPEG XL: ein Teilstrom verlangt den Gesamtbaum, es gibt aber keinen.");
            baum = globalerBaum;
            code = globalerCode;
        }

        // One ANS reader serves all channels of the group, so its state runs on from channel to
        // channel and is checked only once, after the last one.
        var ans = new JpegXlAnsReader(code, leser, breiteste);
        for (int kanal = 0; kanal < bild.Channels.Count; kanal++)
        {
            JpegXlModularChannel kanalDaten = bild.Channels[kanal];
            if (kanal >= bild.MetaChannels
                && (kanalDaten.W > optionen.MaxChannelSize || kanalDaten.H > optionen.MaxChannelSize))
                break;
            if (kanalDaten.W == 0 || kanalDaten.H == 0) continue;      // leerer Bildstreifen

            DecodeChannel(leser, ans, code, baum, kopf.WpHeader, bild, kanal, gruppe);

            // Checked after each channel, so a truncated stream fails before further channels are
            // decoded from data past the end.
            if (!leser.AllReadsWithinBounds)
                throw new InvalidDataException("JPEG XL: der modulare Teilstrom ist zu kurz.");
        }
        if (!ans.CheckFinalState())
            throw new InvalidDataException("JPEG XL: der Endzustand des modularen Stroms stimmt nicht.");

        return kopf;
    }

    /// <summary>Der Kopf des Modulargruppen-Teilstroms: der Gesamtbaum und die Überführungen (J.1).</summary>
    private static JpegXlModularGroupHeader LiesGruppenkopf(JpegXlBitReader leser)
    {
        // The order is fixed by the stream: the tree flag bit, then the weighted-predictor header,
        // then the transform count.
        var kopf = new JpegXlModularGroupHeader { UseGlobalTree = leser.ReadBool() };
        kopf.WpHeader = JpegXlWeightedHeader.Read(leser);

        uint anzahl = leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.BitsWithOffset(4, 2), JpegXlU32Distribution.BitsWithOffset(8, 18));
        // 273 is the largest value the last distribution can give: 255 + 18.
        if (anzahl > 273)
            throw new InvalidDataException($"JPEG XL: {anzahl} Transformationen sind unbrauchbar viele.");
        for (uint i = 0; i < anzahl; i++)
            kopf.Transforms.Add(LiesTransformation(leser));
        return kopf;
    }

    /// <summary>Eine Überführung (J.3): die Spielart und ihre je eigenen Zahlen.</summary>
    private static JpegXlTransform LiesTransformation(JpegXlBitReader leser)
    {
        uint id = leser.ReadU32(
            JpegXlU32Distribution.Value(0), JpegXlU32Distribution.Value(1),
            JpegXlU32Distribution.Value(2), JpegXlU32Distribution.Value(3));
        // The selector yields only 0 to 3, and 3 is rejected here.
        if (id == 3)
            throw new InvalidDataException("JPEG XL: unzulaessige Transformationsnummer.");

        var tf = new JpegXlTransform { Id = (JpegXlTransformId)(int)id };
        // Only these two transforms carry a single begin channel; squeeze steps read their own
        // begin channel for each step.
        if (tf.Id is JpegXlTransformId.Rct or JpegXlTransformId.Palette)
            tf.BeginC = (int)LiesKanalnummer(leser);

        if (tf.Id == JpegXlTransformId.Rct)
        {
            tf.RctType = (int)leser.ReadU32(
                JpegXlU32Distribution.Value(6), JpegXlU32Distribution.Bits(2),
                JpegXlU32Distribution.BitsWithOffset(4, 2), JpegXlU32Distribution.BitsWithOffset(6, 10));
            // Accepted values run from 0 to 41.
            if (tf.RctType >= 6 * 7)
                throw new InvalidDataException("JPEG XL: unzulaessige Farbtransformations-Spielart.");
        }
        if (tf.Id == JpegXlTransformId.Palette)
        {
            tf.NumC = (int)leser.ReadU32(
                JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(3),
                JpegXlU32Distribution.Value(4), JpegXlU32Distribution.BitsWithOffset(13, 1));
            tf.NbColors = (int)leser.ReadU32(
                JpegXlU32Distribution.BitsWithOffset(8, 0), JpegXlU32Distribution.BitsWithOffset(10, 256),
                JpegXlU32Distribution.BitsWithOffset(12, 1280), JpegXlU32Distribution.BitsWithOffset(16, 5376));
            tf.NbDeltas = (int)leser.ReadU32(
                JpegXlU32Distribution.Value(0), JpegXlU32Distribution.BitsWithOffset(8, 1),
                JpegXlU32Distribution.BitsWithOffset(10, 257), JpegXlU32Distribution.BitsWithOffset(16, 1281));
            uint vorhersage = leser.Read(4);
            // Four bits allow 0 to 15; 14 and 15 are rejected.
            if (vorhersage > 13)
                throw new InvalidDataException("JPEG XL: unzulaessige Vorhersage der Farbtabelle.");
            tf.Predictor = (JpegXlPredictor)(int)vorhersage;
        }
        if (tf.Id == JpegXlTransformId.Squeeze)
        {
            uint stufen = leser.ReadU32(
                JpegXlU32Distribution.Value(0), JpegXlU32Distribution.BitsWithOffset(4, 1),
                JpegXlU32Distribution.BitsWithOffset(6, 9), JpegXlU32Distribution.BitsWithOffset(8, 41));
            // 296 is the largest value the last distribution gives: 255 + 41.
            if (stufen > 256 + 40)
                throw new InvalidDataException("JPEG XL: unbrauchbar viele Squeeze-Schritte.");
            for (uint i = 0; i < stufen; i++)
            {
                tf.Squeezes.Add(new JpegXlSqueezeParams
                {
                    Horizontal = leser.ReadBool(),
                    InPlace = leser.ReadBool(),
                    BeginC = (int)LiesKanalnummer(leser),
                    NumC = (int)leser.ReadU32(
                        JpegXlU32Distribution.Value(1), JpegXlU32Distribution.Value(2),
                        JpegXlU32Distribution.Value(3), JpegXlU32Distribution.BitsWithOffset(4, 4)),
                });
            }
        }
        return tf;
    }

    /// <summary>Eine Kanalnummer (J.3).</summary>
    private static uint LiesKanalnummer(JpegXlBitReader leser)
    {
        // The four ranges are 0–7, 8–71, 72–1095 and 1096–9287.
        return leser.ReadU32(
            JpegXlU32Distribution.Bits(3), JpegXlU32Distribution.BitsWithOffset(6, 8),
            JpegXlU32Distribution.BitsWithOffset(10, 72), JpegXlU32Distribution.BitsWithOffset(13, 1096));
    }

    /// <summary>
    /// Dekodiert einen Kanal Reihe für Reihe: die Eigenschaften bilden, den Baum durchlaufen,
    /// den Rest lesen und zur Vorhersage addieren.
    /// </summary>
    private static void DecodeChannel(
        JpegXlBitReader leser,
        JpegXlAnsReader ans,
        JpegXlAnsCode code,
        List<JpegXlTreeNode> baum,
        JpegXlWeightedHeader wpKopf,
        JpegXlModularImage bild,
        int kanalNummer,
        int gruppe)
    {
        JpegXlModularChannel kanal = bild.Channels[kanalNummer];
        if (baum.Count == 0)
            throw new InvalidDataException("JPEG XL: ein modularer Teilstrom ohne Entscheidungsbaum.");

        // At least 16 properties, more only when the tree asks for reference properties.
        int eigenschaften = ZahlEigenschaften(baum);
        var p = new int[eigenschaften];
        int zVerweise = eigenschaften - NumNonrefProperties;
        // Holds zVerweise reference values per column of the current row, and is refilled for
        // every row.
        var verweise = new int[Math.Max(1, kanal.W) * Math.Max(0, zVerweise)];
        // A new weighted predictor for each channel, so its error state never carries over from
        // one channel to the next.
        var wp = new JpegXlWeightedPredictor(wpKopf, kanal.W);

        for (int y = 0; y < kanal.H; y++)
        {
            BerechneVerweise(bild, kanalNummer, y, zVerweise, verweise);
            p[0] = kanalNummer;
            p[1] = gruppe;
            p[2] = y;
            // p[9] still holds the previous pixel's w + n − nw when p[8] is computed, so p[8] is w
            // minus that value; at the start of a row it is reset so that x = 0 gives p[8] = w.
            p[9] = 0;                                     // Vorwert für die erste Spalte
            int reihe = y * kanal.W;

            for (int x = 0; x < kanal.W; x++)
            {
                (long w, long n, long o, long nw, long nn, long ww, long nee) =
                    JpegXlPredictors.Nachbarn(kanal, x, y);
                int i = 3;
                p[i++] = x;
                p[i++] = (int)(n > 0 ? n : -n);
                p[i++] = (int)(w > 0 ? w : -w);
                p[i++] = (int)n;
                p[i++] = (int)w;
                p[i] = (int)w - p[i + 1]; i++;            // w - W
                p[i++] = (int)(w + n - nw);
                p[i++] = (int)(w - nw);
                p[i++] = (int)(nw - n);
                p[i++] = (int)(n - nn);
                p[i++] = (int)(n - o);
                p[i++] = (int)(w - ww);
                // At this point i is 15, the weighted property slot; the returned prediction is
                // kept for the predictor chosen at the leaf.
                long sternErgebnis = wp.Predict(x, y, kanal.W, n, w, nn, nw, o, p, i); i++;
                // Reference properties follow from index 16 on, copied from this column's block in
                // verweise.
                for (int q = 0; q < zVerweise; q++) p[i++] = verweise[x * zVerweise + q];

                JpegXlTreeNode knoten = Traversiere(baum, p);

                // In a leaf, LChild serves as the context number; the context map turns it into
                // the histogram cluster to read with.
                byte profil = code.ContextMap[knoten.LChild];
                var rueckabgebildet = ans.ReadHybridUintClustered(profil, leser);
                long wert = JpegXlModularTree.UnpackSigned(rueckabgebildet);
                long prophezeit = knoten.Offset
                    + JpegXlPredictors.PredictOne(knoten.Predictor, w, n, o, nw, nn, ww, nee,
                        sternErgebnis);
                // The pixel is residual × multiplier + offset + prediction; for example residual
                // 3, multiplier 2, offset 0 and prediction 100 give 106.
                int roh = (int)(wert * knoten.Multiplier + prophezeit);
                kanal.Pixel[reihe + x] = roh;
                // The errors are updated after the pixel is stored, so the weighted prediction for
                // the next pixel already takes this pixel's error into account.
                wp.UpdateErrors(roh, x, y);
            }
        }
    }

    /// <summary>
    /// Läuft den Baum mit den Eigenschaften entlang, bis zum Blatt (J.2.1).
    /// Verlangt der Baum eine Eigenschaft, die es nicht gibt, ist der Strom verdorben.
    /// </summary>
    private static JpegXlTreeNode Traversiere(List<JpegXlTreeNode> baum, int[] eigenschaften)
    {
        int knoten = 0;
        // A well-formed tree reaches a leaf within Count steps; a cycle exhausts the Count + 1
        // iterations and ends in the throw after the loop.
        for (int s = 0; s <= baum.Count; s++)
        {
            JpegXlTreeNode t = baum[knoten];
            if (t.Property < 0)
                return t;
            if (t.Property >= eigenschaften.Length)
                throw new InvalidDataException("JPEG XL: der Baum fragt eine unbekannte Eigenschaft ab.");
            // Values greater than the split value go to LChild, all others go to RChild.
            knoten = eigenschaften[t.Property] > t.SplitVal ? t.LChild : t.RChild;
            if (knoten < 0 || knoten >= baum.Count)
                throw new InvalidDataException("JPEG XL: der Baum verweist ins Leere.");
        }
        throw new InvalidDataException("JPEG XL: der Baum hat keinen Abschluss.");
    }

    /// <summary>Die Zahl der Baumeigenschaften (J.2.1.1): n = max+1, dann aufgerundet auf N+Vielfaches von 4.</summary>
    private static int ZahlEigenschaften(List<JpegXlTreeNode> baum)
    {
        int n = 0;
        foreach (JpegXlTreeNode k in baum)
            n = Math.Max(n, k.Property + 1);
        if (n <= NumNonrefProperties) return NumNonrefProperties;
        // Example: a highest property of 17 gives n = 18 and (18 − 16 + 3) / 4 × 4 + 16 = 20,
        // which is room for one earlier channel's four values.
        return (n - NumNonrefProperties + ExtraPropsPerChannel - 1) / ExtraPropsPerChannel
            * ExtraPropsPerChannel + NumNonrefProperties;
    }

    /// <summary>
    /// Berechnet die Verweiseigenschaften einer Reihe (J.2.1.1): je früherem Kanal mit gleichen Maßen und
    /// Verschiebungen der Betrag des Werts, der Wert, der Betrag der Abweichung von der Gradientenvorhersage
    /// und diese Abweichung selbst.
    /// </summary>
    private static void BerechneVerweise(JpegXlModularImage bild, int kanalNummer, int y, int zahlVerweise, int[] verweise)
    {
        if (zahlVerweise <= 0) return;
        // Cleared so that slots with no matching earlier channel read as zero.
        Array.Clear(verweise);
        JpegXlModularChannel kanal = bild.Channels[kanalNummer];
        int treffer = 0;
        // The search walks back from the nearest earlier channel and stops once every slot is
        // filled, four per matching channel.
        for (int vor = kanalNummer - 1; vor >= 0 && treffer < zahlVerweise; vor--)
        {
            JpegXlModularChannel vorkanal = bild.Channels[vor];
            if (vorkanal.W != kanal.W || vorkanal.H != kanal.H
                || vorkanal.HShift != kanal.HShift || vorkanal.VShift != kanal.VShift)
                continue;
            int reihe = y * vorkanal.W;
            // At y = 0 this points at row 0, but n and nw then fall back to w, so that row is
            // never read.
            int oben = (y > 0 ? y - 1 : 0) * vorkanal.W;
            for (int x = 0; x < kanal.W; x++)
            {
                long wert = vorkanal.Pixel[reihe + x];
                long w = x > 0 ? vorkanal.Pixel[reihe + x - 1] : 0;
                long n = y > 0 ? vorkanal.Pixel[oben + x] : w;
                long nw = x > 0 && y > 0 ? vorkanal.Pixel[oben + x - 1] : w;
                int prophezeit = JpegXlPredictors.ClampedGradient((int)w, (int)n, (int)nw);
                // Layout: each column owns zahlVerweise consecutive slots; with 8 slots, column 2
                // and the second match (treffer 4) start at index 20.
                int i = x * zahlVerweise + treffer;
                verweise[i] = (int)Math.Abs(wert);
                verweise[i + 1] = (int)wert;
                verweise[i + 2] = (int)Math.Abs(wert - prophezeit);
                verweise[i + 3] = (int)(wert - prophezeit);
            }
            treffer += ExtraPropsPerChannel;
        }
    }

    /// <summary>Die Zahl der festen Eigenschaften.</summary>
    public static int StaticProperties => NumStaticProperties;

    /// <summary>Die Stelle der Eigenschaft der gewichteten Vorhersage.</summary>
    public static int WeightedPropertyIndex => WeightedProperty;
}
