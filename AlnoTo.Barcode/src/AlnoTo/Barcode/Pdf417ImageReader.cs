/*
 * Locates and decodes a PDF417 symbol in an 8-bit grayscale buffer. Every entry point goes through
 * TryDecodeRotated, which binarizes the image at the midpoint of its darkest and brightest values
 * and tries it unrotated, then turned by 90°, 180° and 270°. For each orientation,
 * VersucheDekodieren splits every pixel row into dark and light runs and finds a start pattern.
 * DeckungBis then reads that row's codewords and row indicators into one shared CodewordTallies.
 * Majority votes across all image rows set the grid size and each codeword value, and the grid
 * goes to Pdf417Reader.TryDecodeSymbol. The bounding box found is mapped back to the unrotated
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Findet einen PDF417-Strichcode in einem 8-Bit-Graustufenbild und dekodiert ihn, ohne Fremdbibliothek.
    /// </summary>
    public static partial class Pdf417ImageReader
    {
        /// <summary>
        /// Sucht einen PDF417-Strichcode und versucht ihn zu dekodieren. Probiert die vier 90°-Drehungen, da der Code je nach Blattausrichtung quer liegen kann.
        /// </summary>
        public static bool TryRead(byte[] gray, int width, int height, out string text)
        {
            // Only the text is handed out; the location computed by the shared routine is
            // discarded.
            bool result = TryDecodeRotated(gray, width, height, out Pdf417Ergebnis? ergebnis, out _);
            text = ergebnis?.Text;
            return result;
        }

        /// <summary>
        /// Sucht einen PDF417-Strichcode und liefert das vollständige Ergebnis mit Fehlerkorrekturstufe, Größe und Makro-Angaben.
        /// </summary>
        public static bool TryReadDetails(byte[] gray, int width, int height, out Pdf417Ergebnis ergebnis)
            => TryDecodeRotated(gray, width, height, out ergebnis, out _);

        /// <summary>
        /// Like TryRead, but also returns the symbol's bounding box in the coordinates of the image
        /// as passed in, whichever rotation it was found in.
        /// </summary>
        internal static bool TryReadText(byte[] gray, int width, int height, out string text, out (int Links, int Oben, int Breite, int Hoehe) lage)
        {
            bool result = TryDecodeRotated(gray, width, height, out Pdf417Ergebnis? ergebnis, out lage);
            text = ergebnis?.Text;
            return result;
        }

        /// <summary>
        /// On invalid input, too little contrast, or no rotation decoding, it returns false with a
        /// null result and a default box.
        /// </summary>
        internal static bool TryDecodeRotated(byte[] gray, int width, int height, out Pdf417Ergebnis? ergebnis, out (int Links, int Oben, int Breite, int Hoehe) lage)
        {
            ergebnis = null;
            lage = default;

            // The buffer may be longer than width*height; only that prefix is read. The long cast
            // keeps the size product itself from overflowing.
            if (gray == null || width <= 0 || height <= 0 || gray.Length < (long)width * height)
            {
                return false;
            }

            byte min = 255, max = 0;

            for (int i = 0; i < width * height; i++)
            {
                min = Math.Min(min, gray[i]);
                max = Math.Max(max, gray[i]);
            }

            // A spread of less than 32 gray levels gives no usable bar/space contrast, so the
            // image is rejected before any rotated copy is built.
            if (max - min < 32)
            {
                return false;
            }

            // One threshold serves all rotations: min 20 and max 220 give 120, and pixels below it
            // count as bars.
            byte schwellwert = (byte)((min + max) / 2);

            // Orientation 0 uses the caller's buffer unchanged, while 1 to 3 each build a new
            // copy. The first orientation that decodes wins, and later ones are never tried.
            for (int drehung = 0; drehung < 4; drehung++)
            {
                (byte[] bild, int b, int h) = drehung == 0 ? (gray, width, height) : DrehungAnwenden(gray, width, height, drehung);

                if (VersucheDekodieren(bild, b, h, schwellwert, out Pdf417Ergebnis? erg, out (int Links, int Oben, int Breite, int Hoehe) original))
                {
                    // The box is in the rotated image's coordinates. For rotation 1 in a 100×50
                    // image, the rotated box (10, 20, 30, 40) becomes (20, 50-10-30 = 10, 40, 30):
                    // the rotated top becomes the left edge, and width and height swap.
                    lage = RuecktransformiereLage(original, width, height, drehung);
                    ergebnis = erg;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Beschreibt ein Ergebnis als Text: Fehlerkorrekturstufe, Spalten und Zeilen, Kompaktkennzeichen, ECI, Makro-Angaben und Zahl der korrigierten Fehler.
        /// </summary>
        internal static string DescribeResult(Pdf417Ergebnis ergebnis)
        {
            var teile = new List<string>();

            // Labels come from StringTable, and the finished parts are joined with a separator
            // from the same table.
            teile.Add($"{StringTable.CachedString856()}{ergebnis.Fehlerkorrekturstufe}");
            teile.Add($"{ergebnis.Spalten}{StringTable.CachedString857()}{ergebnis.Zeilen}{StringTable.CachedString858()}");

            if (ergebnis.Kompakt)
            {
                teile.Add(StringTable.CachedString859());
            }

            if (ergebnis.Eci.HasValue)
            {
                int eci = ergebnis.Eci.Value;
                teile.Add($"{StringTable.CachedString860()}{eci}");
            }

            if (ergebnis.Makro is Pdf417Makro macro)
            {
                // The segment count is inserted only when known; the file identifier always
                // follows.
                string text = $"{StringTable.CachedString861()}{macro.Segment}" + (macro.SegmentAnzahl == null ? "" : $"{StringTable.CachedString862()}{macro.SegmentAnzahl}")
                    + StringTable.CachedString863() + macro.DateiKennung;

                if (macro.Dateiname != null)
                {
                    // The file name sits between two table strings and is left out when null.
                    text += StringTable.CachedString864() + macro.Dateiname + StringTable.GetString315();
                }

                teile.Add(macro.LetztesSegment ? text + StringTable.CachedString865() : text);
            }

            // Zero corrected errors adds no part.
            if (ergebnis.Korrigiert > 0)
            {
                teile.Add($"{ergebnis.Korrigiert}{StringTable.CachedString866()}");
            }

            return string.Join(StringTable.GetString15(), teile);
        }

        /// <summary>Rechnet eine Lage im gedrehten Bild auf das Originalbild zurück. Drehung in Schritten von 90°: 1 = Uhrzeigersinn, 2 = 180°, 3 = gegen den Uhrzeigersinn.</summary>
        private static (int Links, int Oben, int Breite, int Hoehe) RuecktransformiereLage((int Links, int Oben, int Breite, int Hoehe) b, int breite, int hoehe, int drehung)
            => drehung switch
            {
                1 => (b.Oben, hoehe - b.Links - b.Breite, b.Hoehe, b.Breite),
                2 => (breite - b.Links - b.Breite, hoehe - b.Oben - b.Hoehe, b.Breite, b.Hoehe),
                3 => (breite - b.Oben - b.Hoehe, b.Links, b.Hoehe, b.Breite),
                _ => b,
            };

        /// <summary>
        /// Builds a rotated copy of exactly width*height bytes. Rotation 2 keeps the dimensions,
        /// while 1 and 3 swap them, so the returned width is the original height.
        /// </summary>
        private static (byte[] Bild, int Breite, int Hoehe) DrehungAnwenden(byte[] gray, int breite, int hoehe, int drehung)
        {
            if (drehung == 2)
            {
                var ziel = new byte[breite * hoehe];

                for (int i = 0; i < ziel.Length; i++)
                {
                    // Reversing the pixel order turns the image by 180°: the last pixel of the
                    // last row becomes the first of the first row.
                    ziel[i] = gray[ziel.Length - 1 - i];
                }

                return (ziel, breite, hoehe);
            }

            var gedreht = new byte[breite * hoehe];

            for (int y = 0; y < hoehe; y++)
            {
                for (int x = 0; x < breite; x++)
                {
                    int quelle = y * breite + x;

                    if (drehung == 1)
                    {
                        // Clockwise: source (x, y) lands in new row x, column hoehe-1-y of an
                        // image hoehe pixels wide. For example, in a 4×3 image, (0, 0) goes to
                        // index 2.
                        gedreht[x * hoehe + (hoehe - 1 - y)] = gray[quelle];
                    }
                    else
                    {
                        // Counterclockwise: (x, y) goes to new row breite-1-x, column y.
                        gedreht[(breite - 1 - x) * hoehe + y] = gray[quelle];
                    }
                }
            }

            return (gedreht, hoehe, breite);
        }

        /// <summary>
        /// Start- und Stoppmuster nach PDF417 als Modulbreiten, beginnend mit einem Strich. Start: 8, 1, 1, 1, 1, 1, 1, 3 (17 Module). Stopp: 7, 1, 1, 3, 1, 1, 1, 2, 1 (18 Module).
        /// </summary>
        private static readonly double[] pflegeMuster = [8, 1, 1, 1, 1, 1, 1, 3];
        /// <summary>
        /// Both patterns begin with a bar, so they are only tested at even run indices, which
        /// Laueufe makes the dark ones.
        /// </summary>
        private static readonly double[] stoppMuster = [7, 1, 1, 3, 1, 1, 1, 2, 1];

        /// <summary>
        /// Wandelt jede Bildzeile in Läufe, sucht darin das Startmuster und sammelt die Codewörter. Aus den Zeilenkennungen ergeben sich Zeilen- und Spaltenzahl, danach wird die Codewortfolge dekodiert.
        /// </summary>
        private static bool VersucheDekodieren(byte[] g, int b, int h, byte schwellwert, out Pdf417Ergebnis? ergebnis, out (int Links, int Oben, int Breite, int Hoehe) box)
        {
            ergebnis = null;
            box = default;

            // The box starts inverted (left at the width, top at the height) so that the first hit
            // sets it.
            int links = b;
            int oben = h;
            int rechts = 0;
            int unten = 0;
            // This is shared by all image rows of this orientation; every row that reads a
            // complete line adds its votes here.
            CodewordTallies eigenschaften = new CodewordTallies();
            List<(int Wert, int Breite)> laeufe = [];
            int treffer = 0;

            for (int zeile = 0; zeile < h; zeile++)
            {
                Laueufe(g, b, zeile, schwellwert, laeufe);

                // Stepping by two keeps i on bars, and eight runs are needed for the start
                // pattern. Only the first start pattern in a row that yields a readable line
                // counts, because of the break below.
                for (int i = 0; i + 7 < laeufe.Count; i += 2)
                {
                    if (!Passt(laeufe, i, pflegeMuster, out double modul))
                    {
                        continue;
                    }

                    // Null means no stop or compact end was found, the data count was out of
                    // range, or no row indicator was readable; the next bar is tried.
                    int? deckungBis = DeckungBis(laeufe, i, modul, eigenschaften);

                    if (deckungBis == null)
                    {
                        continue;
                    }

                    treffer++;
                    // The box grows by the start pattern's left edge, the pixel just past the
                    // line's right end, and this image row.
                    links = Math.Min(links, laeufe[i].Wert);
                    rechts = Math.Max(rechts, deckungBis.Value);
                    oben = Math.Min(oben, zeile);
                    unten = Math.Max(unten, zeile + 1);
                    break;
                }
            }

            // At least three image rows must have read a line, and a row indicator must have voted
            // a column count.
            if (treffer < 3 || eigenschaften.ColumnTally.MostFrequentValue < 0)
            {
                return false;
            }

            // zeilenAnzahl is the voted ColumnTally value plus one.
            int zeilenAnzahl = eigenschaften.ColumnTally.MostFrequentValue + 1;
            // spaltenAnzahl is 3 × RowTally + ClusterTally + 1, so votes of 3 and 2 give 12.
            // Without both votes, it falls back to the highest row number that stored any
            // codeword, plus one.
            int spaltenAnzahl = eigenschaften.RowTally.MostFrequentValue >= 0 && eigenschaften.ClusterTally.MostFrequentValue >= 0 ? 3 * eigenschaften.RowTally.MostFrequentValue + eigenschaften.ClusterTally.MostFrequentValue + 1 : eigenschaften.Codewords.Keys.Count == 0 ? 0 : eigenschaften.Codewords.Keys.Max(k => k.Zeile) + 1;

            // zeilenAnzahl must be 1 to 30, the same range DeckungBis checks for data codewords
            // per line.
            if (spaltenAnzahl < 3 || spaltenAnzahl > 90 || zeilenAnzahl < 1 || zeilenAnzahl > 30)
            {
                return false;
            }

            // The grid is row-major, indexed as row × zeilenAnzahl + column, with rows running
            // over spaltenAnzahl. For 12 rows of 5, that gives 60 cells, and row 2, column 3 lands
            // at 13.
            var rohdaten = new int[spaltenAnzahl * zeilenAnzahl];

            for (int zeile = 0; zeile < spaltenAnzahl; zeile++)
            {
                for (int spalte = 0; spalte < zeilenAnzahl; spalte++)
                {
                    // Each cell takes its majority vote; a position never read in the matching
                    // cluster is filled with 0.
                    rohdaten[zeile * zeilenAnzahl + spalte] = eigenschaften.Codewords.TryGetValue((zeile, spalte), out FrequencyCounter? zk) && zk.MostFrequentValue >= 0 ? zk.MostFrequentValue : 0;
                }
            }

            // A decode without text counts as a failure, so the next rotation is tried.
            if (!Pdf417Reader.TryDecodeSymbol(rohdaten, out Pdf417Reader.DecodeResult bericht) || bericht.Text == null)
            {
                return false;
            }

            // The compact flag is set when 1 is the most frequent line vote.
            ergebnis = new Pdf417Ergebnis(bericht.Text, bericht.Group, spaltenAnzahl, zeilenAnzahl, eigenschaften.FlagTally.MostFrequentValue == 1, bericht.SegmentId, bericht.Macro, bericht.CorrectedErrors);
            // Width and height come from exclusive right and bottom edges.
            box = (links, oben, rechts - links, unten - oben);
            return true;
        }

        /// <summary>
        /// Liest ab dem Startmuster an Position <paramref name="start"/> die Codewörter einer Bildzeile bis zum Stoppmuster oder zum Ende eines Kompaktcodes, überspringt unlesbare Codewörter, wertet die Zeilenkennungen aus und liefert das rechte Ende der Zeile.
        /// </summary>
        private static int? DeckungBis(List<(int Wert, int Breite)> laeufe, int start, double moduleSize, CodewordTallies eigenschaften)
        {
            // Each slot after the start pattern gets one entry, row indicators included; (-1, -1)
            // marks a slot skipped as unreadable.
            var codewoerter = new List<(int Cluster, int Wert)>();
            int anfang = laeufe[start].Wert;
            // This holds the cluster of the codewords accepted so far (-1 until the first one);
            // every later codeword must share it, as one PDF417 row uses a single cluster.
            int previousCodewordStart = -1;
            // The start pattern and each codeword span eight runs: four bars and four spaces.
            int i = start + 8;
            bool stoppGefunden = false;
            bool kompakt = false;

            // The loop stops after at most 33 slots, so a noisy row cannot run on indefinitely.
            while (i < laeufe.Count && codewoerter.Count <= 32)
            {
                // A stop pattern counts only when its module width is within 40 % of the start
                // pattern's.
                if (IstStopp(laeufe, i, moduleSize))
                {
                    stoppGefunden = true;
                    break;
                }

                if (IstCodewort(laeufe, i, previousCodewordStart, out (int Cluster, int Wert) cw))
                {
                    previousCodewordStart = cw.Cluster;
                    codewoerter.Add(cw);
                    i += 8;
                    continue;
                }

                double strich = laeufe[i].Breite / moduleSize;
                double luecke = i + 1 < laeufe.Count ? laeufe[i + 1].Breite / moduleSize : double.MaxValue;

                // A compact symbol ends in a single bar instead of a stop pattern. After at least
                // two codewords, a bar of 0.4 to 1.8 modules followed by a gap of at least 1.5
                // modules, or by the row's end, ends the line.
                if (codewoerter.Count >= 2 && strich > 0.4 && strich < 1.8 && luecke >= 1.5)
                {
                    kompakt = true;
                    break;
                }

                // The slot is unreadable, so the module width is re-estimated from the distance
                // covered, at 17 modules for the start pattern and for each slot. With the start
                // at 100, two slots read and the current run at 202: 102 / (17·3) = 2 pixels.
                double modul = codewoerter.Count == 0 ? moduleSize : (laeufe[i].Wert - anfang) / (17d * (codewoerter.Count + 1));
                int naechster = -1;
                int uebersprungen = 0;

                // This tries one, two, and more skipped codewords, never more than the room left
                // below 31 slots. It takes the first bar within 1.5 modules of the expected
                // boundary that starts a stop pattern or a same-cluster codeword. With the numbers
                // above, one skip expects 100 + 17·4·2 = 236.
                for (int schritt = 1; schritt <= 31 - codewoerter.Count && naechster < 0; schritt++)
                {
                    double erwartet = anfang + 17d * (codewoerter.Count + 1 + schritt) * modul;

                    // Only bars are examined, and only up to two modules past the expected
                    // position.
                    for (int j = i + 2; j < laeufe.Count && laeufe[j].Wert <= erwartet + 2d * modul; j += 2)
                    {
                        if (Math.Abs(laeufe[j].Wert - erwartet) <= 1.5 * modul
                            && (IstStopp(laeufe, j, moduleSize) || IstCodewort(laeufe, j, previousCodewordStart, out _)))
                        {
                            naechster = j;
                            uebersprungen = schritt;
                            break;
                        }
                    }
                }

                // Without a resync point the line ends here, and lacking a stop or compact end it
                // is discarded.
                if (naechster < 0)
                {
                    break;
                }

                // Placeholders keep the later codewords in their true column.
                for (int n = 0; n < uebersprungen; n++)
                {
                    codewoerter.Add((-1, -1));
                }

                i = naechster;
            }

            if (!stoppGefunden && !kompakt)
            {
                return null;
            }

            // With a stop pattern, the first and last slots are the left and right row indicators;
            // a compact line has only the left one.
            int datenAnzahl = stoppGefunden ? codewoerter.Count - 2 : codewoerter.Count - 1;

            if (datenAnzahl < 1 || datenAnzahl > 30)
            {
                return null;
            }

            (int linksCluster, int linksWert) = codewoerter[0];
            (int rechtsCluster, int rechtsWert) = stoppGefunden ? codewoerter[codewoerter.Count - 1] : (-1, -1);
            int zeile;

            // The row number is 3 × (indicator / 30) + cluster, so 65 in cluster 1 gives row 7.
            // The right indicator is used when the left slot was skipped.
            if (linksCluster >= 0)
            {
                zeile = 3 * (linksWert / 30) + linksCluster;
            }
            else if (rechtsCluster >= 0)
            {
                zeile = 3 * (rechtsWert / 30) + rechtsCluster;
            }
            else
            {
                return null;
            }

            if (linksCluster >= 0)
            {
                // The value modulo 30 is the dimension information the indicator carries; 65
                // contributes 5.
                ZeilenkennungErfassen(eigenschaften, linksCluster, linksWert % 30, false);
            }

            // The right indicator votes only when its cluster agrees with the row number derived
            // above.
            if (rechtsCluster >= 0 && rechtsCluster == zeile % 3)
            {
                ZeilenkennungErfassen(eigenschaften, rechtsCluster, rechtsWert % 30, true);
            }

            // Every accepted line votes compact (1) or full (0).
            eigenschaften.FlagTally.Increment(kompakt ? 1 : 0);

            for (int spalte = 0; spalte < datenAnzahl; spalte++)
            {
                (int cluster, int wert) = codewoerter[spalte + 1];

                // Slots of another cluster, including skipped (-1) ones, are ignored, so each
                // position only collects codewords that fit its row.
                if (cluster == zeile % 3)
                {
                    if (!eigenschaften.Codewords.TryGetValue((zeile, spalte), out FrequencyCounter? zaehler))
                    {
                        zaehler = new FrequencyCounter();
                        eigenschaften.Codewords[(zeile, spalte)] = zaehler;
                    }

                    zaehler.Increment(wert);
                }
            }

            // The right edge is the end of the stop pattern's ninth run (a bar) or of the compact
            // end bar.
            int ende = stoppGefunden ? i + 8 : i;
            return laeufe[ende].Wert + laeufe[ende].Breite;
        }

        /// <summary>
        /// Ordnet den Wert einer linken oder rechten Zeilenkennung nach ihrem Cluster der Zeilengruppe, dem Zeilenrest oder der Spaltenzahl zu.
        /// </summary>
        private static void ZeilenkennungErfassen(CodewordTallies eigenschaften, int cluster, int wert, bool rechts)
        {
            // The meaning depends on the side: on the left, clusters 0, 1 and 2 carry the row
            // group, the row remainder and the column count. On the right, the roles shift by one:
            // cluster 1 carries the row group, 2 the remainder, and 0 the column count.
            switch (rechts ? (cluster + 2) % 3 : cluster)
            {
                case 0:
                    eigenschaften.RowTally.Increment(wert);
                    return;
                case 1:
                    // Only the remainder modulo 3 is voted, so 7 counts as 1.
                    eigenschaften.ClusterTally.Increment(wert % 3);
                    return;
                default:
                    eigenschaften.ColumnTally.Increment(wert);
                    return;
            }
        }

        /// <summary>
        /// Läufe einer Zeile als Anfang und Breite: dunkel und hell im Wechsel, beginnend mit dem ersten Bildpunkt unter dem Schwellwert.
        /// </summary>
        private static void Laueufe(byte[] g, int b, int zeile, byte schwellwert, List<(int Wert, int Breite)> laeufe)
        {
            // The list is reused across image rows, so it is cleared first.
            laeufe.Clear();

            int zeilenStart = zeile * b;
            int spalte = 0;

            // Leading light pixels are skipped, so index 0 is a bar and even indices stay dark; a
            // row with no dark pixel yields no runs.
            while (spalte < b && g[zeilenStart + spalte] >= schwellwert)
            {
                spalte++;
            }

            while (spalte < b)
            {
                bool dunkel = g[zeilenStart + spalte] < schwellwert;
                int startZeile = spalte;

                while (spalte < b && (g[zeilenStart + spalte] < schwellwert) == dunkel)
                {
                    spalte++;
                }

                // Each entry is (start column, length); the last run may be light or dark and ends
                // at the row's edge.
                laeufe.Add((startZeile, spalte - startZeile));
            }
        }

        /// <summary>Stoppmuster an Position <paramref name="i"/>, dessen Modulbreite höchstens 40 % von <paramref name="basis"/> abweicht?</summary>
        private static bool IstStopp(List<(int Wert, int Breite)> laeufe, int i, double basis)
            => Passt(laeufe, i, stoppMuster, out double mod) && Math.Abs(mod - basis) <= basis * 0.4;

        /// <summary>Lesbares Codewort an Position <paramref name="i"/> im Cluster des vorigen Codeworts? Liefert bei Treffer Cluster und Wert.</summary>
        private static bool IstCodewort(List<(int Wert, int Breite)> laeufe, int i, int previousCodewordStart, out (int Cluster, int Wert) cw)
        {
            // Fewer than eight runs from i leaves the slot unreadable.
            cw = i + 7 < laeufe.Count ? Kennungszeile(laeufe, i) : (-1, -1);
            // Any cluster is accepted while none has been set yet (-1).
            return cw.Cluster >= 0 && (previousCodewordStart < 0 || cw.Cluster == previousCodewordStart);
        }

        /// <summary>Sammelt je Wert die Häufigkeit und liefert den häufigsten Wert, bei Gleichstand den zuerst erfassten, -1 wenn leer.</summary>
        private sealed class FrequencyCounter
        {
            private readonly Dictionary<int, int> werte = [];

            internal void Increment(int wert) => werte[wert] = werte.GetValueOrDefault(wert) + 1;

            /// <summary>
            /// -1 doubles as "no votes", which callers test for with &gt;= 0.
            /// </summary>
            internal int MostFrequentValue
                => werte.Count == 0 ? -1 : werte.MaxBy(p => p.Value).Key;
        }

        /// <summary>Sammelt die gelesenen Codewörter und die Angaben der Zeilenkennungen über alle Bildzeilen.</summary>
        private sealed class CodewordTallies
        {
            /// <summary>Codewörter je Zeile und Spalte der Kennung.</summary>
            internal Dictionary<(int Zeile, int Spalte), FrequencyCounter> Codewords { get; } = [];

            /// <summary>
            /// Votes of the row-group indicator value, 0 to 29 after the modulo 30.
            /// </summary>
            internal FrequencyCounter RowTally { get; } = new();

            internal FrequencyCounter ClusterTally { get; } = new();

            /// <summary>
            /// Votes of the column-count indicator; the grid size adds one to it.
            /// </summary>
            internal FrequencyCounter ColumnTally { get; } = new();

            internal FrequencyCounter FlagTally { get; } = new();
        }

        /// <summary>
        /// The module width is the runs' total width divided by the pattern's module total. Each
        /// run must then lie within max(0.6, 20 %) modules of its expected width. Runs 16, 2, 2, 2,
        /// 2, 2, 2, 6 give 34/17 = 2 for the start pattern and match exactly.
        /// </summary>
        private static bool Passt(List<(int Wert, int Breite)> laeufe, int i, double[] muster, out double modul)
        {
            modul = 0;

            if (i + muster.Length > laeufe.Count)
            {
                return false;
            }

            int summe = 0;

            for (int j = 0; j < muster.Length; j++)
            {
                summe += laeufe[i + j].Breite;
            }

            modul = (double)summe / muster.Sum();

            // Modules narrower than one pixel cannot be resolved.
            if (modul < 1)
            {
                return false;
            }

            for (int j = 0; j < muster.Length; j++)
            {
                // The 0.6 floor lets one-module runs vary more than 20 % would allow, while an
                // eight-module bar may be off by 1.6 modules.
                if (Math.Abs(laeufe[i + j].Breite / modul - muster[j]) > Math.Max(0.6, muster[j] * 0.2))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
