/*
 * Renders one page scene as a self-contained SVG fragment and appends it to a builder owned by the
 * caller. WritePage writes the opening markup with the page size and runs the scene through
 * SzenenAbspieler to get display elements. It adds that run's warning counts to the exporter's
 * shared tally, then creates one SvgWriter for the page. The instance first collects clip ids,
 * image data, SVG data and font-encoded text, keyed by each element's Folge. It then writes the
 * body into _ausgabe, defining masks, patterns and gradients inline where they are first used.
 * After the body, WritePage adds destination markers and link areas, flipping every page y value
 * with height − y because page coordinates run upward from the bottom edge.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using Strings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Export
{
    /// <summary>Erzeugt aus einer Seitenszene eine in sich abgeschlossene SVG-Seite für die Web-Ansicht.</summary>
    internal sealed class SvgWriter
    {
        /// <summary>
        /// Page height in points. Every y value written is mirrored against it, because scene
        /// coordinates measure from the bottom edge and SVG coordinates measure from the top.
        /// </summary>
        private readonly double _hoehe;
        private readonly int _seitenzahl;
        /// <summary>
        /// WritePage fills this from exporter.GetObjectIds(). It turns raster bytes and SVG bytes
        /// into the data strings written into image references.
        /// </summary>
        private readonly ImageAssetCache _bilder;
        private readonly FontEmbedder _schriften;
        /// <summary>
        /// Warning tally shared with the exporter. Vermerke increments it, so import failures on
        /// this page add to the same counts WritePage merged earlier.
        /// </summary>
        private readonly IDictionary<string, int> _offen;
        /// <summary>
        /// Per-page id counters, each pre-incremented so the first id ends in 1. Clip elements and
        /// overflowing images both draw on _clipZahl. Masks and patterns both draw on _maskenZahl,
        /// and both gradient kinds draw on _verlaufZahl.
        /// </summary>
        private int _clipZahl;
        private int _verlaufZahl;
        private int _maskenZahl;
        /// <summary>
        /// Set through the object initializer from the player's reported width, not from
        /// szene.Groesse. Mask areas and full-page gradient rectangles use this width.
        /// </summary>
        private double _breite;
        private readonly StringBuilder _ausgabe = new StringBuilder();
        /// <summary>
        /// Folge to clip id, filled only in SammleMedien. Hinterlegung reads it with the indexer,
        /// so a clip element that skipped the pre-pass would throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, string> _beschneidungen = new Dictionary<int, string>();
        /// <summary>
        /// Folge to data string, placement and optional clip id. SVG entries hold zeros and a null
        /// clip, because their position comes from the element when it is written.
        /// </summary>
        private readonly Dictionary<int, (string Daten, double X, double Y, double Breite, double Hoehe, string ClipId)> _medien = new Dictionary<int, (string Daten, double X, double Y, double Breite, double Hoehe, string ClipId)>();
        /// <summary>
        /// Folge to text encoded with an embedded font. Text elements without an entry fall back to
        /// a standard font substitute in SchreibeText.
        /// </summary>
        private readonly Dictionary<int, string> _texte = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by reference, so one mask object shared by several elements is defined once. Two
        /// distinct but equal mask objects each get their own definition.
        /// </summary>
        private readonly Dictionary<AnzeigeMaske, string> _masken = new Dictionary<AnzeigeMaske, string>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Private. Only WritePage creates an instance, and only after the first markup and the
        /// warning merge are done.
        /// </summary>
        private SvgWriter(double hoehe, int seitenzahl, ImageAssetCache bilder, FontEmbedder schriften, IDictionary<string, int> offen)
        {
            _hoehe = hoehe;
            _seitenzahl = seitenzahl;
            _bilder = bilder;
            _schriften = schriften;
            _offen = offen;
        }

        /// <summary>Schreibt eine Seite als SVG.</summary>
        /// <param name="ziel">Die Ausgabe.</param>
        /// <param name="szene">Die darzustellende Szene.</param>
        /// <param name="seitenzahl">Die Nummer der Seite.</param>
        /// <param name="exporter">Der Export, der Register, Schriften und Bilder hält.</param>
        /// <param name="standardExtern">Legt fest, ob Adressverweise als extern markiert werden.</param>
        internal static void WritePage(StringBuilder ziel, Seitenszene szene, int seitenzahl, SceneBookmarkExporter exporter, bool standardExtern)
        {
            var breite = szene.Groesse.WidthPoints;
            var hoehe = szene.Groesse.HeightPoints;
            var ziffer = seitenzahl.ToString(CultureInfo.InvariantCulture);
            var register = exporter.GetRegistry();
            // Writes the opening markup. The width and height appear twice and the page number
            // twice, all formatted with MarkupFormat so the number output does not depend on the
            // current culture.
            ziel.Append(StringTable.GetString209()).Append(MarkupFormat.FormatNumber(breite)).Append(' ').Append(MarkupFormat.FormatNumber(hoehe)).Append(StringTable.GetString210()).Append(ziffer).Append(StringTable.GetString43())
                .Append(StringTable.GetString211()).Append(ziffer).Append(StringTable.GetString43())
                .Append(StringTable.GetString212()).Append(MarkupFormat.FormatNumber(breite)).Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(hoehe)).Append(StringTable.GetString132());
            // Spiele returns the display element list, the width later copied into _breite, and
            // Funde, a list of (warning name, count) pairs.
            var anzeige = SzenenAbspieler.Spiele(szene);
            foreach (var (name, anzahl) in anzeige.Funde)
            {
                // Adds each count to the exporter's tally. For example, an existing count of 2
                // plus anzahl 3 stores 5, and a new name is stored as anzahl.
                exporter.GetWarningCounts()[name] = exporter.GetWarningCounts().TryGetValue(name, out var bisher) ? bisher + anzahl : anzahl;
            }

            // The instance shares the exporter's image store, font embedder and warning
            // dictionary, so whatever it records stays visible to the exporter after this page is
            // done.
            var umsetzer = new SvgWriter(hoehe, seitenzahl, exporter.GetObjectIds(), exporter.GetFontEmbedder(), exporter.GetWarningCounts()) { _breite = anzeige.Breite };
            // Must run before Schreibe. Hinterlegung looks up clip ids and SVG data with the
            // indexer and expects them to be present already.
            umsetzer.SammleMedien(anzeige.Elemente);
            // The closing text appended after the body is the same text written for group ends and
            // after masked elements.
            ziel.Append(umsetzer.Schreibe(anzeige.Elemente))
                .Append(StringTable.GetString214());
            // Scans the raw scene commands for one specific command name. Null commands and
            // commands with any other name are skipped.
            foreach (var befehl in szene.Befehle)
            {
                if (befehl is null || befehl.Befehl != StringTable.GetString195())
                {
                    continue;
                }
                // Only commands with exactly three arguments of type string, double and double are
                // used. Any other shape is skipped without a warning.
                if (!(befehl.Argumente is { Count: 3 } argumente)
                    || argumente[0] is not string nutzung
                    || argumente[1] is not double groesse
                    || argumente[2] is not double grundlinie)
                {
                    continue;
                }
                // A marker is written only when the registry's TryAddName reports success. The
                // second argument goes where the link loop below writes x, and the third is
                // mirrored like a y coordinate.
                if (register.TryAddName(nutzung))
                {
                    ziel.Append(StringTable.GetString215()).Append(MarkupFormat.EscapeAttribute(DestinationRegistry.ReplaceWhitespace(nutzung))).Append(StringTable.GetString216()).Append(MarkupFormat.FormatNumber(groesse)).Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(hoehe - grundlinie)).Append(StringTable.GetString218());
                }
            }

            // GetLinks takes a zero-based page index, so seitenzahl counts from 1. Each link's y
            // is mirrored against the page height.
            foreach (var (name, x, y) in exporter.GetLinks(seitenzahl - 1))
            {
                ziel.Append(StringTable.GetString215()).Append(name).Append(StringTable.GetString216()).Append(MarkupFormat.FormatNumber(x)).Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(hoehe - y)).Append(StringTable.GetString218());
            }

            foreach (var verweis in szene.Verweise)
            {
                var adresse = verweis.Adresse;
                // Sorts the address into one of three kinds. A leading '#' gives the first kind, a
                // fixed prefix matched without regard to case gives the second, and everything
                // else gives the third.
                string art = adresse is { Length: >= 1 } && adresse[0] == '#' ? StringTable.GetString219()
                    : verweis.Adresse.StartsWith(StringTable.GetString220(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString221()
                    : StringTable.GetString222();
                // The attribute value is the address after the registry resolves it, escaped for
                // use in an attribute, not the raw address.
                ziel.Append(StringTable.GetString223()).Append(MarkupFormat.EscapeAttribute(register.ResolveDestination(verweis.Adresse)))
                    .Append('"');
                // The extra marking is added only for the third kind of address, and only when the
                // caller passes standardExtern.
                if (art == StringTable.GetString222() && standardExtern)
                {
                    ziel.Append(StringTable.GetString224());
                }

                ziel.Append(StringTable.GetString225()).Append(art)
                    .Append(StringTable.GetString216()).Append(MarkupFormat.FormatNumber(verweis.X))
                    .Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(hoehe - verweis.Y - verweis.Hoehe))
                    .Append(StringTable.GetString226()).Append(MarkupFormat.FormatNumber(verweis.Breite))
                    .Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(verweis.Hoehe))
                    .Append(StringTable.GetString227());
            }

            ziel.Append(StringTable.GetString228());
        }

        /// <summary>Legt Beschneidungen, Bilder, SVG-Daten und eingebettete Schriften aller Elemente vorab an.</summary>
        /// <param name="elemente">Die fertigen Anzeigeelemente.</param>
        private void SammleMedien(IReadOnlyList<AnzeigeElement> elemente)
        {
            // Walks the flattened list sorted by Folge. OrderBy is stable, so clip ids are
            // numbered in Folge order rather than in the order the tree is walked.
            foreach (var element in SchreibeObjekt(elemente).OrderBy(element => element.Folge))
            {
                switch (element)
                {
                    case AnzeigeBeschneidung beschneidung:
                        // Each clip element gets its id here. Overflowing images also take ids
                        // from the same counter in SammleBild.
                        _beschneidungen[beschneidung.Folge] = AktualisierteId();
                        continue;

                    case AnzeigeBild bild:
                        SammleBild(bild);
                        continue;

                    case AnzeigeSvg svg:
                        // The SVG bytes are stored now; only the data string is used later, and
                        // the geometry fields stay zero.
                        _medien[svg.Folge] = (_bilder.StoreBytes(svg.Bytes), 0d, 0d, 0d, 0d, null);
                        continue;

                    // Only text with a non-null Schrift gets an entry. Text set in a standard font
                    // is left to the fallback in SchreibeText.
                    case AnzeigeText { Schrift: { } schrift } text:
                        _texte[text.Folge] = _schriften.EncodeText(schrift, text.Text);
                        continue;
                }
            }
        }

        /// <summary>Stellt die Elemente einer Szene samt den Inhalten ihrer Muster und Masken in einer flachen Liste zusammen.</summary>
        /// <param name="f">Die Elemente einer Szene.</param>
        private static List<AnzeigeElement> SchreibeObjekt(IReadOnlyList<AnzeigeElement> f)
        {
            // Flattens depth-first. Each element is added before the contents of its fill pattern
            // and mask. The reference set g makes sure each pattern or mask object is descended
            // into at most once, even if several elements share it or it refers back to itself.
            var z = new List<AnzeigeElement>();
            var g = new HashSet<object>(ReferenceEqualityComparer.Instance);
            sammele(f);
            return z;

            void sammele(IReadOnlyList<AnzeigeElement> teil)
            {
                foreach (var element in teil)
                {
                    z.Add(element);
                    // Pattern cells are collected whenever a pattern is set, even if the element
                    // is not filled. This keeps any clip ids they contain available to HoheMuster.
                    if (element.Stil.FuellMuster is { } uy && g.Add(uy))
                    {
                        sammele(uy.Zelle);
                    }

                    if (element.Stil.Maske is { } nn && g.Add(nn))
                    {
                        sammele(nn.Inhalt);
                    }
                }
            }
        }

        /// <summary>
        /// Legt die Datenquelle und die Lage einer eingebetteten Rasterabbildung an.
        /// </summary>
        /// <param name="f">Das Bild.</param>
        private void SammleBild(AnzeigeBild f)
        {
            // ImportRaster returns an error text or null, along with the data string and the pixel
            // width and height. On error the warning is counted and no _medien entry is made, so
            // Hinterlegung skips the image.
            var fehler = _bilder.ImportRaster(f.Bytes, out var z, out var b, out var h);
            if (fehler is not null)
            {
                Vermerke(fehler);
                return;
            }

            var fp = f.Platzierung;
            // A zero-size image or frame also leaves no entry. Negative values are rejected here
            // as well, so the aspect ratio below never divides by zero.
            if (b <= 0 || h <= 0 || fp.FrameWidth <= 0 || fp.FrameHeight <= 0)
            {
                return;
            }

            // Passes the pixel aspect ratio to ImageGeometry. For example, 200 × 100 pixels gives
            // 2.0.
            var (x, y, br, hm) = ImageGeometry.Compute(fp, (double)b / h);
            // An image gets a clip id only if it sticks out of its frame by more than 0.001 on any
            // side. For example, frame X = 10 and image x = 5 gives 5 < 9.999, so the image is
            // clipped.
            var au = x < fp.FrameX - 0.001 || y < fp.FrameY - 0.001
                || x + br > fp.FrameX + fp.FrameWidth + 0.001 || y + hm > fp.FrameY + fp.FrameHeight + 0.001;
            _medien[f.Folge] = (z, x, y, br, hm, au ? AktualisierteId() : null);
        }

        /// <summary>Erzeugt die nächste Kennung für einen Beschneidungsbereich.</summary>
        /// <returns>Die Kennung.</returns>
        private string AktualisierteId()
        {
            // Joins a prefix, the page number, a separator and the incremented clip counter. The
            // first call on a page ends in 1.
            return StringTable.GetString229() + _seitenzahl.ToString(CultureInfo.InvariantCulture) + StringTable.GetString230() + (++_clipZahl).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Schreibt die Elemente und liefert die gesamte Ausgabe.</summary>
        /// <param name="f">Die Elemente der darzustellenden Szene.</param>
        private string Schreibe(IReadOnlyList<AnzeigeElement> f)
        {
            // Masks, patterns and gradients are written into the same buffer while the body is
            // written. The returned text therefore holds their definitions inline, ahead of the
            // elements that use them.
            schreibeKontrolleListe(f);
            return _ausgabe.ToString();
        }

        /// <summary>
        /// Übersetzt die Liste der Elemente einer Szene in SVG.
        /// </summary>
        /// <param name="f">Die Elemente der darzustellenden Szene.</param>
        private void schreibeKontrolleListe(IReadOnlyList<AnzeigeElement> f)
        {
            foreach (var element in f)
            {
                // Clip and group-end elements are never wrapped in a mask, even if their style
                // carries one.
                var abgeglichen = element is AnzeigeBeschneidung or AnzeigeGruppenEnde
                    ? null
                    : element.Stil.Maske;

                if (abgeglichen is not null)
                {
                    // On first use the mask definition is written here, before the wrapper that
                    // refers to it. Any later use only gets the id back.
                    var vg = HoleMaskeReferenziert(abgeglichen);
                    _ausgabe.Append(StringTable.GetString231()).Append(vg).Append(StringTable.GetString232());
                }

                Hinterlegung(element);
                if (abgeglichen is not null)
                {
                    // Closes the mask wrapper right after the element, so each masked element gets
                    // its own wrapper, even when neighbouring elements share the mask.
                    _ausgabe.Append(StringTable.GetString214());
                }
            }
        }

        /// <summary>Liefert die Kennung zu der gegebenen Maske und schreibt sie beim ersten Gebrauch.</summary>
        /// <param name="f">Die Maske.</param>
        private string HoleMaskeReferenziert(AnzeigeMaske f)
        {
            if (_masken.TryGetValue(f, out var eintrag))
            {
                return eintrag;
            }

            // Mask ids use _maskenZahl, the same counter HoheMuster uses, so masks and patterns on
            // one page are numbered in a single sequence.
            eintrag = StringTable.GetString229() + _seitenzahl.ToString(CultureInfo.InvariantCulture) + StringTable.GetString233() + (++_maskenZahl).ToString(CultureInfo.InvariantCulture);
            _masken[f] = eintrag;
            // The mask area covers _breite × _hoehe. The extra attribute is written only when the
            // mask is not a luminance mask.
            _ausgabe.Append(StringTable.GetString234()).Append(eintrag).Append(StringTable.GetString235()).Append(MarkupFormat.FormatNumber(_breite)).Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(_hoehe)).Append('"').Append(f.Luminanz ? string.Empty : StringTable.GetString236()).Append(StringTable.GetString237());
            // Writes the mask contents by recursion, inside the definition. A mask nested in those
            // contents is defined inline within it, and _masken prevents writing the same one
            // twice.
            schreibeKontrolleListe(f.Inhalt);
            _ausgabe.Append(StringTable.GetString238());
            return eintrag;
        }

        /// <summary>Schreibt ein Element einer Szene.</summary>
        /// <param name="f">Das Element.</param>
        private void Hinterlegung(AnzeigeElement f)
        {
            switch (f)
            {
                case AnzeigeForm form:
                    SchreibeForm(form);
                    break;
                case AnzeigeBeschneidung beschneidung:
                    // Rectangle clips use Werte[0..3] through Rechteck; every other clip shape
                    // uses its path.
                    var md = beschneidung.Art == AnzeigeFormArt.Rechteck
                        ? StringTable.GetString239() + Rechteck(beschneidung.Werte[0], beschneidung.Werte[1], beschneidung.Werte[2], beschneidung.Werte[3])
                        : PfadDaten(beschneidung.Pfad);
                    // The clip id is written twice, once to define the clip area and once to refer
                    // to it. GeradeUngerade adds the even-odd fill rule, and trans adds the style
                    // matrix to the clip shape.
                    _ausgabe.Append(StringTable.GetString240()).Append(_beschneidungen[beschneidung.Folge]).Append(StringTable.GetString88()).Append(md).Append(beschneidung.GeradeUngerade ? StringTable.GetString241() : string.Empty).Append(trans(beschneidung.Stil)).Append(StringTable.GetString242()).Append(_beschneidungen[beschneidung.Folge]).Append(StringTable.GetString232());
                    break;
                case AnzeigeGruppenEnde:
                    _ausgabe.Append(StringTable.GetString214());
                    break;
                case AnzeigeVerlaufsFlaeche verlaufsFlaeche:
                    // (1, 0, 0, −1, 0, h) maps y to h − y. It is the same page-to-SVG flip that
                    // trans and SchreibeForm build.
                    var ua = new AnzeigeMatrix(1d, 0d, 0d, -1d, 0d, _hoehe);
                    var launen = verlaufsFlaeche.Verlauf;
                    var vc = verlaufsFlaeche.Stil;
                    // The gradient transform is the style matrix followed by the flip. HoheVerlauf
                    // returns null for an empty mesh or a radial gradient with both radii ≤ 0, and
                    // then nothing is written.
                    var cy = HoheVerlauf(launen, vc.Matrix.Dann(ua));
                    if (cy is not null)
                    {
                        // Fills a full-page rectangle of _breite × _hoehe. The style is written
                        // with an identity matrix because the matrix is already part of the
                        // gradient's transform.
                        _ausgabe.Append(StringTable.GetString243()).Append(MarkupFormat.FormatNumber(_breite)).Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(_hoehe)).Append(StringTable.GetString244()).Append(cy).Append(StringTable.GetString245()).Append(StilAngaben(verlaufsFlaeche.Stil with { Matrix = AnzeigeMatrix.Einheit })).Append(StringTable.GetString94());
                    }

                    break;
                case AnzeigeText punkt:
                    SchreibeText(punkt);
                    break;
                case AnzeigeBild bild:
                    // Images whose import failed or whose size was zero have no entry and are
                    // skipped without output.
                    if (_medien.TryGetValue(bild.Folge, out var lage))
                    {
                        SchreibeBild(bild, lage);
                    }

                    break;
                case AnzeigeSvg svg:
                    // Reads the data string with the indexer, which relies on SammleMedien having
                    // stored an entry for every SVG element. Einpassen picks one of two aspect
                    // settings.
                    _ausgabe.Append(StringTable.GetString246()).Append(MarkupFormat.EscapeAttribute(_medien[svg.Folge].Daten)).Append('"').Append(Rechteck(svg.X, svg.Y, svg.Breite, svg.Hoehe)).Append(StringTable.GetString247()).Append(svg.Einpassen ? StringTable.GetString248() : StringTable.GetString125()).Append('"').Append(StilAngaben(svg.Stil)).Append(StringTable.GetString94());
                    break;
            }
        }

        /// <summary>Schreibt ein Muster und liefert seine Kennung.</summary>
        /// <param name="f">Das hinterlegte Muster.</param>
        /// <param name="g">Die Verformung der Musterzelle.</param>
        private string HoheMuster(AnzeigeMuster f, AnzeigeMatrix g)
        {
            // Written as !(x > 0) so that NaN steps are rejected too. The null result makes
            // SchreibeForm use the same fill value as an unfilled shape.
            if (!(f.SchrittX > 0) || !(f.SchrittY > 0))
            {
                return null;
            }

            var md = StringTable.GetString229() + _seitenzahl.ToString(CultureInfo.InvariantCulture) + StringTable.GetString233() + (++_maskenZahl).ToString(CultureInfo.InvariantCulture);
            // Each tile is SchrittX × SchrittY. Its top is placed at _hoehe − SchrittY, so in SVG
            // terms the tile's bottom edge lies on the page's bottom edge.
            _ausgabe.Append(StringTable.GetString249()).Append(md).Append(StringTable.GetString250()).Append(MarkupFormat.FormatNumber(_hoehe - f.SchrittY)).Append(StringTable.GetString226()).Append(MarkupFormat.FormatNumber(f.SchrittX)).Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(f.SchrittY)).Append('"');
            // The pattern transform is written only when g is not the identity.
            if (!g.IstEinheit)
            {
                _ausgabe.Append(StringTable.GetString251()).Append(MarkupFormat.FormatNumber(g.A)).Append(' ').Append(MarkupFormat.FormatNumber(g.B)).Append(' ').Append(MarkupFormat.FormatNumber(g.C)).Append(' ').Append(MarkupFormat.FormatNumber(g.D)).Append(' ').Append(MarkupFormat.FormatNumber(g.E)).Append(' ').Append(MarkupFormat.FormatNumber(g.F)).Append(StringTable.GetString245());
            }

            _ausgabe.Append(StringTable.GetString237());
            // Writes the cell contents inside the definition by recursion. Any pattern, mask or
            // gradient they use is defined inline there.
            schreibeKontrolleListe(f.Zelle);
            _ausgabe.Append(StringTable.GetString252());
            return md;
        }

        /// <summary>Stellt die Verformungsangabe eines Stils zusammen.</summary>
        /// <param name="stil">Der Stil.</param>
        private string trans(AnzeigeStil stil)
        {
            if (stil.Matrix.IstEinheit)
            {
                return string.Empty;
            }

            // Wraps the style matrix between two flips. Because the flip undoes itself, this turns
            // a page-space transform into SVG space. For example, a page shift of +10 in y becomes
            // a shift of −10 in SVG.
            var ta = new AnzeigeMatrix(1d, 0d, 0d, -1d, 0d, _hoehe);
            var ym = ta.Dann(stil.Matrix).Dann(ta);
            return StringTable.GetString253() + MarkupFormat.FormatNumber(ym.A) + StringTable.GetString254() + MarkupFormat.FormatNumber(ym.B) + StringTable.GetString254() + MarkupFormat.FormatNumber(ym.C) + StringTable.GetString254() + MarkupFormat.FormatNumber(ym.D) + StringTable.GetString254() + MarkupFormat.FormatNumber(ym.E) + StringTable.GetString254() + MarkupFormat.FormatNumber(ym.F) + StringTable.GetString245();
        }

        /// <summary>Stellt die Stilangaben eines SVG-Elements zusammen.</summary>
        /// <param name="stil">Der Stil mit Deckkraft, Mischmodus und Verformung.</param>
        private string StilAngaben(AnzeigeStil stil)
        {
            var f = trans(stil);
            // Opacity is written only below 1. Values of 1 or more add nothing.
            if (stil.Deckkraft < 1d)
            {
                f = f + StringTable.GetString255() + MarkupFormat.FormatNumber(stil.Deckkraft) + StringTable.GetString206();
            }

            // Unknown blend mode names map to null, and then no blend attribute is written.
            var v = Mischmodus(stil.Mischmodus);
            if (v is not null)
            {
                f = f + StringTable.GetString256() + v + StringTable.GetString206();
            }

            return f;
        }

        /// <summary>Stellt einen Punkt im SVG-Koordinatensystem dar.</summary>
        /// <param name="x">Der waagerechte Abstand vom linken Seitenrand.</param>
        /// <param name="y">Der senkrechte Abstand vom unteren Seitenrand.</param>
        private string Punkt(double x, double y)
        {
            // Mirrors y against the page height. For example, y = 100 on an 842-point page gives
            // 742.
            return MarkupFormat.FormatNumber(x) + StringTable.GetString254() + MarkupFormat.FormatNumber(_hoehe - y);
        }

        /// <summary>Stellt die Lage und Größe eines Rechtecks dar.</summary>
        /// <param name="f">Der waagerechte Abstand vom linken Seitenrand.</param>
        /// <param name="g">Der senkrechte Abstand vom unteren Seitenrand.</param>
        /// <param name="h">Die Breite.</param>
        /// <param name="i">Die Höhe.</param>
        private string Rechteck(double f, double g, double h, double i)
        {
            // A negative width or height is normalized by moving the origin. For example, x = 50
            // with width −20 becomes x = 30 with width 20.
            if (h < 0)
            {
                f += h;
                h = -h;
            }

            if (i < 0)
            {
                g += i;
                i = -i;
            }

            // The SVG top is _hoehe − y − height. For example, 842 − 100 − 50 gives 692.
            return StringTable.GetString257() + MarkupFormat.FormatNumber(f) + StringTable.GetString217() + MarkupFormat.FormatNumber(_hoehe - g - i) + StringTable.GetString226() + MarkupFormat.FormatNumber(h) + StringTable.GetString213() + MarkupFormat.FormatNumber(i) + StringTable.GetString206();
        }

        /// <summary>Stellt einen Pfad als SVG-Pfadangabe dar.</summary>
        /// <param name="f">Die Liste der Pfadschritte.</param>
        private string PfadDaten(IReadOnlyList<PfadSchritt> f)
        {
            // The builder starts with the attribute's opening text, and the final '"' closes it,
            // so callers append the result straight after an element name.
            var z = new StringBuilder(StringTable.GetString258());
            foreach (var schritt in f)
            {
                switch (schritt.Art)
                {
                    case PfadSchrittArt.MoveTo:
                        // Move and line steps use only the end point X3/Y3; curves use X1/Y1 and
                        // X2/Y2 as control points.
                        z.Append('M').Append(Punkt(schritt.X3, schritt.Y3));
                        break;
                    case PfadSchrittArt.LineTo:
                        z.Append('L').Append(Punkt(schritt.X3, schritt.Y3));
                        break;
                    case PfadSchrittArt.CurveTo:
                        z.Append('C').Append(Punkt(schritt.X1, schritt.Y1)).Append(' ').Append(Punkt(schritt.X2, schritt.Y2)).Append(' ').Append(Punkt(schritt.X3, schritt.Y3));
                        break;
                    default:
                        // Any step kind other than move, line or curve closes the subpath.
                        z.Append('Z');
                        break;
                }
            }

            return z.Append('"').ToString();
        }

        /// <summary>Schreibt eine Form wie Rechteck, Ellipse, Linie oder Pfad.</summary>
        /// <param name="f">Die Form mit Art, Stil und fertigen Koordinaten.</param>
        private void SchreibeForm(AnzeigeForm f)
        {
            var mg = f.Werte;
            var el = f.Art switch
            {
                AnzeigeFormArt.Rechteck => StringTable.GetString239() + Rechteck(mg[0], mg[1], mg[2], mg[3]),
                AnzeigeFormArt.Ellipse => StringTable.GetString259() + MarkupFormat.FormatNumber(mg[0] + mg[2] / 2) + StringTable.GetString260() + MarkupFormat.FormatNumber(_hoehe - mg[1] - mg[3] / 2) + StringTable.GetString261() + MarkupFormat.FormatNumber(Math.Abs(mg[2]) / 2) + StringTable.GetString262() + MarkupFormat.FormatNumber(Math.Abs(mg[3]) / 2) + StringTable.GetString206(),
                AnzeigeFormArt.Linie => StringTable.GetString263() + MarkupFormat.FormatNumber(mg[0]) + StringTable.GetString264() + MarkupFormat.FormatNumber(_hoehe - mg[1]) + StringTable.GetString265() + MarkupFormat.FormatNumber(mg[2]) + StringTable.GetString266() + MarkupFormat.FormatNumber(_hoehe - mg[3]) + StringTable.GetString206(),
                _ => PfadDaten(f.Pfad) + (f.GeradeUngerade ? StringTable.GetString267() : string.Empty)
            };
            var stil = f.Stil;
            // Unfilled shapes get the fixed no-fill value; filled shapes start with their plain
            // fill color.
            var cd = f.Fuellen ? MarkupFormat.FormatColor(stil.Fuellung) : StringTable.GetString125();
            // A pattern takes priority over a gradient when both are set. If the flipped style
            // matrix cannot be inverted, or the pattern step is invalid, the fill falls back to
            // the no-fill value.
            if (f.Fuellen && stil.FuellMuster is { } muster)
            {
                var ta = new AnzeigeMatrix(1d, 0d, 0d, -1d, 0d, _hoehe);
                // The element itself carries the flipped style matrix through StilAngaben. Giving
                // the pattern the inverse cancels it, so the tiles are laid out in unscaled page
                // space.
                var fa = Invertiere(ta.Dann(stil.Matrix).Dann(ta));
                var vn = fa.HasValue ? HoheMuster(muster, fa.Value) : null;
                cd = vn is null ? StringTable.GetString125() : StringTable.GetString268() + vn + StringTable.GetString269();
            }
            else if (f.Fuellen && stil.FuellVerlauf is { } launen)
            {
                var ta = new AnzeigeMatrix(1d, 0d, 0d, -1d, 0d, _hoehe);
                var fm = Invertiere(ta.Dann(stil.Matrix).Dann(ta));
                // The gradient gets the inverse of the element's flipped matrix paired with the
                // flip. Its coordinates are therefore read in page units measured from the bottom
                // edge.
                var tt = fm.HasValue ? HoheVerlauf(launen, ta.Dann(fm.Value)) : null;
                cd = tt is null ? StringTable.GetString125() : StringTable.GetString268() + tt + StringTable.GetString269();
            }

            _ausgabe.Append(el).Append(StringTable.GetString270()).Append(cd).Append('"');
            // Stroke attributes are written only for stroked shapes. The dash offset is written
            // only when a dash array exists and the offset is not zero.
            if (f.Konturieren)
            {
                _ausgabe.Append(StringTable.GetString271()).Append(MarkupFormat.FormatColor(stil.Kontur)).Append(StringTable.GetString272()).Append(MarkupFormat.FormatNumber(stil.Linienbreite)).Append(StringTable.GetString273());
                var jk = stil.Strichelung;
                if (jk is not null)
                {
                    _ausgabe.Append(StringTable.GetString274()).Append(string.Join(StringTable.GetString254(), jk.Select(MarkupFormat.FormatNumber))).Append('"');
                    if (stil.StrichPhase != 0)
                    {
                        _ausgabe.Append(StringTable.GetString275()).Append(MarkupFormat.FormatNumber(stil.StrichPhase)).Append('"');
                    }
                }

                // Cap and join are written only when they differ from Butt and Miter, which are
                // the SVG defaults. Round cap and round join share the same text.
                if (stil.Linienende != LineCap.Butt)
                {
                    _ausgabe.Append(StringTable.GetString276()).Append(stil.Linienende == LineCap.Round ? StringTable.GetString278() : StringTable.GetString277()).Append('"');
                }

                if (stil.Linienstoss != LineJoin.Miter)
                {
                    _ausgabe.Append(StringTable.GetString279()).Append(stil.Linienstoss == LineJoin.Round ? StringTable.GetString278() : StringTable.GetString280()).Append('"');
                }
            }

            _ausgabe.Append(StilAngaben(stil)).Append(StringTable.GetString94());
        }

        /// <summary>Schreibt einen Verlauf und liefert seine Kennung.</summary>
        /// <param name="f">Der Verlauf.</param>
        /// <param name="g">Die Verformung des Verlaufsbereichs.</param>
        private string HoheVerlauf(AnzeigeVerlauf f, AnzeigeMatrix g)
        {
            // Mesh gradients go to the overload, which draws them as filled triangles.
            if (f is AnzeigeGitterVerlauf git)
            {
                return HoheVerlauf(git, g);
            }

            // A radial gradient with R1 ≤ 0 is written reversed. The circles swap roles, the stops
            // are mirrored, and the two extend flags are exchanged.
            var mh = f is AnzeigeKreisVerlauf { R1: <= 0d };
            // If both radii are ≤ 0, nothing is written and null tells the caller to skip the
            // fill.
            if (f is AnzeigeKreisVerlauf { R1: <= 0d, R0: <= 0d })
            {
                return null;
            }

            var am = StringTable.GetString229() + _seitenzahl.ToString(CultureInfo.InvariantCulture) + StringTable.GetString281() + (++_verlaufZahl).ToString(CultureInfo.InvariantCulture);
            bool ll;
            bool tb;
            if (!mh)
            {
                ll = f.ErweiterungAnfang;
                tb = f.ErweiterungEnde;
            }
            else
            {
                ll = f.ErweiterungEnde;
                tb = f.ErweiterungAnfang;
            }

            // A normal radial gradient uses circle 1 as the outer circle and circle 0 as the focus
            // with focal radius R0. The reversed form uses circle 0 with R0 as the outer circle
            // and circle 1 as a focus without a radius. Any other gradient kind throws
            // ArgumentOutOfRangeException.
            var kopf = f switch
            {
                AnzeigeAchsenVerlauf lin => string.Concat(StringTable.GetString282(), am, StringTable.GetString283(), MarkupFormat.FormatNumber(lin.X0), StringTable.GetString264(), MarkupFormat.FormatNumber(lin.Y0), StringTable.GetString265(), MarkupFormat.FormatNumber(lin.X1), StringTable.GetString266(), MarkupFormat.FormatNumber(lin.Y1), StringTable.GetString206()),
                AnzeigeKreisVerlauf fok when mh => string.Concat(StringTable.GetString284(), am, StringTable.GetString285(), MarkupFormat.FormatNumber(fok.X0), StringTable.GetString260(), MarkupFormat.FormatNumber(fok.Y0), StringTable.GetString286(), MarkupFormat.FormatNumber(fok.R0), StringTable.GetString287(), MarkupFormat.FormatNumber(fok.X1), StringTable.GetString288(), MarkupFormat.FormatNumber(fok.Y1), StringTable.GetString206()),
                AnzeigeKreisVerlauf fok => string.Concat(StringTable.GetString284(), am, StringTable.GetString285(), MarkupFormat.FormatNumber(fok.X1), StringTable.GetString260(), MarkupFormat.FormatNumber(fok.Y1), StringTable.GetString286(), MarkupFormat.FormatNumber(fok.R1), StringTable.GetString287(), MarkupFormat.FormatNumber(fok.X0), StringTable.GetString288(), MarkupFormat.FormatNumber(fok.Y0), StringTable.GetString289(), MarkupFormat.FormatNumber(fok.R0), StringTable.GetString206()),
                _ => throw new ArgumentOutOfRangeException(StringTable.GetString290())
            };
            // The gradient transform is always written, even when it is the identity.
            _ausgabe.Append(kopf).Append(StringTable.GetString291()).Append(MarkupFormat.FormatNumber(g.A)).Append(' ').Append(MarkupFormat.FormatNumber(g.B)).Append(' ').Append(MarkupFormat.FormatNumber(g.C)).Append(' ').Append(MarkupFormat.FormatNumber(g.D)).Append(' ').Append(MarkupFormat.FormatNumber(g.E)).Append(' ').Append(MarkupFormat.FormatNumber(g.F)).Append(StringTable.GetString292());
            // Reversed stops are read from the end and mirrored as 1 − position. For example, 0,
            // 0.3, 1 becomes 0, 0.7, 1, which keeps the positions in rising order.
            var ie = !mh ? f.Halte.ToList() : Enumerable.Reverse(f.Halte).Select(punkt =>
            {
                punkt = punkt with { Position = 1 - punkt.Position };
                return punkt;
            }).ToList();
            // Extra markup goes before the stops only when the start is not extended and the
            // gradient is not radial with R0 ≤ 0.
            if (!ll && f is not AnzeigeKreisVerlauf { R0: <= 0d })
            {
                _ausgabe.Append(StringTable.GetString293());
            }

            foreach (var punkt in ie)
            {
                _ausgabe.Append(StringTable.GetString294()).Append(MarkupFormat.FormatNumber(punkt.Position)).Append(StringTable.GetString295()).Append(MarkupFormat.FormatColor(punkt.Farbe)).Append(StringTable.GetString296());
            }

            // Extra markup goes after the stops when the end is not extended.
            if (!tb)
            {
                _ausgabe.Append(StringTable.GetString297());
            }

            _ausgabe.Append(f is AnzeigeAchsenVerlauf ? StringTable.GetString299() : StringTable.GetString298());
            return am;
        }

        /// <summary>Schreibt einen Gitterverlauf als Gruppe einfarbiger Teildreiecke.</summary>
        /// <param name="f">Der Gitterverlauf mit seinen Dreiecken.</param>
        /// <param name="g">Die Verformung des Verlaufsbereichs.</param>
        private string HoheVerlauf(AnzeigeGitterVerlauf f, AnzeigeMatrix g)
        {
            var nx = f.Dreiecke;
            if (nx.Count == 0)
            {
                return null;
            }

            // The smallest x and y over all triangle corners, minus 1, set the container's origin.
            var fo = nx.Min(igel => Math.Min(igel.A.X, Math.Min(igel.B.X, igel.C.X)));
            var ih = nx.Min(igel => Math.Min(igel.A.Y, Math.Min(igel.B.Y, igel.C.Y)));
            var md = StringTable.GetString229() + _seitenzahl.ToString(CultureInfo.InvariantCulture) + StringTable.GetString281() + (++_verlaufZahl).ToString(CultureInfo.InvariantCulture);
            _ausgabe.Append(StringTable.GetString249()).Append(md).Append(StringTable.GetString300()).Append(MarkupFormat.FormatNumber(fo - 1)).Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(ih - 1)).Append(StringTable.GetString301()).Append(MarkupFormat.FormatNumber(g.A)).Append(' ').Append(MarkupFormat.FormatNumber(g.B)).Append(' ').Append(MarkupFormat.FormatNumber(g.C)).Append(' ').Append(MarkupFormat.FormatNumber(g.D)).Append(' ').Append(MarkupFormat.FormatNumber(g.E)).Append(' ').Append(MarkupFormat.FormatNumber(g.F)).Append(StringTable.GetString292());
            // Each side is cut into 4 parts, or into 1 part when there are more than 5000
            // triangles. One part writes each triangle as a single piece.
            var vr = nx.Count > 5000 ? 1 : 4;
            foreach (var dreieck in nx)
            {
                // Covers every (ix, m) with ix + m < vr. Each one writes an upward sub-triangle
                // and, where there is room, a downward one. For vr = 4 that is 10 + 6 = 16 pieces,
                // which is vr².
                for (var ix = 0; ix < vr; ix++)
                {
                    for (var m = 0; ix + m < vr; m++)
                    {
                        GridTriangle(dreieck, vr, (ix, m), (ix + 1, m), (ix, m + 1));
                        if (ix + m + 1 < vr)
                        {
                            GridTriangle(dreieck, vr, (ix + 1, m), (ix + 1, m + 1), (ix, m + 1));
                        }
                    }
                }
            }

            _ausgabe.Append(StringTable.GetString252());
            return md;
        }

        /// <summary>Schreibt ein kleines Teildreieck eines Gitterdreiecks in seiner gemittelten Farbe.</summary>
        /// <param name="d">Das äußere Gitterdreieck.</param>
        /// <param name="s">Die Zahl der Teilungen je Seite.</param>
        private void GridTriangle(GitterDreieck d, int s, (int, int) f, (int, int) g, (int, int) h)
        {
            // The weights are the barycentric coordinates of the sub-triangle's centroid. For
            // example, with vr = 4 and corners (0,0), (1,0), (0,1), B and C each get 1/12 and A
            // gets 10/12.
            var gewichtB = (f.Item1 + g.Item1 + h.Item1) / (3d * s);
            var gewichtC = (f.Item2 + g.Item2 + h.Item2) / (3d * s);
            var gewichtA = 1d - gewichtB - gewichtC;
            var farbe = MarkupFormat.FormatColor(new AnzeigeFarbe(ByteMitte(d.A.R, d.B.R, d.C.R), ByteMitte(d.A.G, d.B.G, d.C.G), ByteMitte(d.A.B, d.B.B, d.C.B)));
            var rp = AnzeigeMittelpunkt(f);
            var rr = AnzeigeMittelpunkt(g);
            var rt = AnzeigeMittelpunkt(h);
            // The points are written as computed, without the _hoehe flip used elsewhere. The
            // transform on the mesh container applies to them. Fill and stroke use the same color.
            _ausgabe.Append(StringTable.GetString302()).Append(MarkupFormat.FormatNumber(rp.X)).Append(' ').Append(MarkupFormat.FormatNumber(rp.Y)).Append('L').Append(MarkupFormat.FormatNumber(rr.X)).Append(' ').Append(MarkupFormat.FormatNumber(rr.Y)).Append('L').Append(MarkupFormat.FormatNumber(rt.X)).Append(' ').Append(MarkupFormat.FormatNumber(rt.Y)).Append(StringTable.GetString303()).Append(farbe).Append(StringTable.GetString304()).Append(farbe).Append(StringTable.GetString305());

            byte ByteMitte(byte a, byte b, byte c)
            {
                // Each channel is rounded and clamped to 0–255 before the cast to byte, so
                // rounding can never wrap around.
                return (byte)Math.Clamp(Math.Round(gewichtA * a + gewichtB * b + gewichtC * c), 0d, 255d);
            }

            (double X, double Y) AnzeigeMittelpunkt((int, int) ecke)
            {
                // Grid corner (i, j) maps to u = i/s and v = j/s, and the point is w·A + u·B +
                // v·C. For example, corner (s, 0) is exactly B.
                var u = (double)ecke.Item1 / s;
                var v = (double)ecke.Item2 / s;
                var w = 1d - u - v;
                return (w * d.A.X + u * d.B.X + v * d.C.X, w * d.A.Y + u * d.B.Y + v * d.C.Y);
            }
        }

        /// <summary>Bildet die Umkehrung einer Matrix, falls es eine gibt.</summary>
        /// <param name="f">Die umzukehrende Matrix.</param>
        private static AnzeigeMatrix? Invertiere(AnzeigeMatrix f)
        {
            // A zero or non-finite determinant gives null. Otherwise this is the standard affine
            // inverse. For example, A = D = 2 and E = 10 gives determinant 4, A' = 0.5 and E' =
            // −5.
            var z = f.A * f.D - f.B * f.C;
            return z == 0 || !double.IsFinite(z) ? null : new AnzeigeMatrix(f.D / z, -f.B / z, -f.C / z, f.A / z, (f.C * f.F - f.D * f.E) / z, (f.B * f.E - f.A * f.F) / z);
        }

        /// <summary>Schreibt ein Textelement.</summary>
        /// <param name="f">Das Textelement der Szene.</param>
        private void SchreibeText(AnzeigeText f)
        {
            string läng;
            bool zu;
            bool fe;
            // Text with an entry from the pre-pass is written with that value in the font slot and
            // with bold and italic off. Other text uses the standard font substitute and its
            // flags.
            if (_texte.TryGetValue(f.Folge, out var nac))
            {
                läng = nac;
                fe = false;
                zu = false;
            }
            else
            {
                (läng, zu, fe) = StandardSchriftart(f.Standard);
            }

            var ma = MarkupFormat.FormatColor(f.Farbe);
            // x is written as is, and the baseline is mirrored against the page height.
            _ausgabe.Append(StringTable.GetString306()).Append(MarkupFormat.FormatNumber(f.X)).Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(_hoehe - f.Grundlinie)).Append(StringTable.GetString307()).Append(läng).Append(StringTable.GetString308()).Append(MarkupFormat.FormatNumber(f.Groesse)).Append('"');
            if (zu)
            {
                _ausgabe.Append(StringTable.GetString309());
            }

            if (fe)
            {
                _ausgabe.Append(StringTable.GetString310());
            }

            // Stroke, fill-and-stroke and invisible modes each write their own paint attributes.
            // The default fill mode leaves the fill out when the color equals a fixed value.
            switch (f.Darstellung)
            {
                case TextRenderMode.Stroke:
                    _ausgabe.Append(StringTable.GetString311()).Append(ma).Append('"');
                    break;
                case TextRenderMode.FillStroke:
                    _ausgabe.Append(StringTable.GetString270()).Append(ma).Append(StringTable.GetString304()).Append(ma).Append('"');
                    break;
                case TextRenderMode.Invisible:
                    _ausgabe.Append(StringTable.GetString270()).Append(ma).Append(StringTable.GetString312());
                    break;
                default:
                    {
                        if (ma != StringTable.GetString313())
                        {
                            _ausgabe.Append(StringTable.GetString270()).Append(ma).Append('"');
                        }

                        break;
                    }
            }

            // A length attribute is written only for a positive, finite Breite. Zero, negative,
            // NaN and infinite values leave the text at its natural width.
            if (f.Breite > 0 && double.IsFinite(f.Breite))
            {
                _ausgabe.Append(StringTable.GetString314()).Append(MarkupFormat.FormatNumber(f.Breite)).Append(StringTable.GetString315());
            }

            _ausgabe.Append(StilAngaben(f.Stil)).Append('>').Append(MarkupFormat.EscapeXml(f.Text)).Append(StringTable.GetString316());
        }

        /// <summary>Schreibt ein Rasterbild, bei Überstand mit Beschneidung auf seinen Rahmen.</summary>
        /// <param name="bild">Das Bild.</param>
        /// <param name="f">Die Bilddaten, die Lage, die Größe und die Kennung der Beschneidung.</param>
        private void SchreibeBild(AnzeigeBild bild, (string Daten, double X, double Y, double Breite, double Hoehe, string ClipId) f)
        {
            var ln = bild.Platzierung;
            // The clip for an overflowing image is its frame rectangle. It is defined just before
            // the image, and only when SammleBild assigned an id.
            if (f.ClipId is { } tg)
            {
                _ausgabe.Append(StringTable.GetString240()).Append(tg).Append(StringTable.GetString317()).Append(Rechteck(ln.FrameX, ln.FrameY, ln.FrameWidth, ln.FrameHeight)).Append(StringTable.GetString318());
            }

            // Uses the fitted placement from SammleBild, not the frame. The top is mirrored as
            // height − Y − Hoehe.
            _ausgabe.Append(StringTable.GetString246()).Append(MarkupFormat.EscapeAttribute(f.Daten)).Append(StringTable.GetString216()).Append(MarkupFormat.FormatNumber(f.X)).Append(StringTable.GetString217()).Append(MarkupFormat.FormatNumber(_hoehe - f.Y - f.Hoehe)).Append(StringTable.GetString226()).Append(MarkupFormat.FormatNumber(f.Breite)).Append(StringTable.GetString213()).Append(MarkupFormat.FormatNumber(f.Hoehe)).Append(StringTable.GetString319());
            if (f.ClipId is not null)
            {
                _ausgabe.Append(StringTable.GetString320()).Append(f.ClipId).Append(StringTable.GetString245());
            }

            _ausgabe.Append(StilAngaben(bild.Stil)).Append(StringTable.GetString94());
        }

        /// <summary>Übersetzt einen Mischmodus in seine SVG-Bezeichnung.</summary>
        /// <param name="f">Der Mischmodus.</param>
        private static string Mischmodus(string f)
        {
            // Each recognized blend name maps to its SVG name; the first match wins, and an
            // unknown name gives null.
            if (f == StringTable.GetString321()) return StringTable.GetString336();
            if (f == StringTable.GetString322()) return StringTable.GetString337();
            if (f == StringTable.GetString324()) return StringTable.GetString338();
            if (f == StringTable.GetString323()) return StringTable.GetString339();
            if (f == StringTable.GetString325()) return StringTable.GetString340();
            if (f == StringTable.GetString326()) return StringTable.GetString341();
            if (f == StringTable.GetString330()) return StringTable.GetString342();
            if (f == StringTable.GetString331()) return StringTable.GetString343();
            if (f == StringTable.GetString332()) return StringTable.GetString344();
            if (f == StringTable.GetString327()) return StringTable.GetString345();
            if (f == StringTable.GetString333()) return StringTable.GetString346();
            if (f == StringTable.GetString334()) return StringTable.GetString347();
            if (f == StringTable.GetString328()) return StringTable.GetString348();
            if (f == StringTable.GetString335()) return StringTable.GetString349();
            if (f == StringTable.GetString329()) return StringTable.GetString350();
            return null;
        }

        /// <summary>Bestimmt Ersatzschrift, Fettung und Neigung für eine Standardschrift.</summary>
        /// <param name="f">Die Standardschrift.</param>
        private static (string, bool, bool) StandardSchriftart(StandardFont f)
        {
            // Works on the enum member's name text. The bold flag is set if the name contains one
            // fixed substring, and the italic flag if it contains either of two others.
            var g = f.ToString();
            var h = g.Contains(StringTable.GetString351(), StringComparison.Ordinal);
            var i = g.Contains(StringTable.GetString352(), StringComparison.Ordinal) || g.Contains(StringTable.GetString353(), StringComparison.Ordinal);
            // The family substitute is picked by the first prefix that matches, in the order
            // shown, and any other name gets the final default.
            return (g.StartsWith(StringTable.GetString354(), StringComparison.Ordinal) ? StringTable.GetString362() : g.StartsWith(StringTable.GetString355(), StringComparison.Ordinal) ? StringTable.GetString361() : g.StartsWith(StringTable.GetString356(), StringComparison.Ordinal) ? StringTable.GetString360() : g.StartsWith(StringTable.GetString357(), StringComparison.Ordinal) ? StringTable.GetString359() : StringTable.GetString358(), h, i);
        }

        /// <summary>Zählt eine Warnung.</summary>
        /// <param name="f">Die Warnung.</param>
        private void Vermerke(string f)
        {
            // The first occurrence stores 1; each repeat adds 1 to the existing count.
            _offen[f] = _offen.TryGetValue(f, out var kn) ? kn + 1 : 1;
        }
    }
}
