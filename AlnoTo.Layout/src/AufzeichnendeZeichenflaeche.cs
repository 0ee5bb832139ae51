/*
 * Records drawing calls instead of producing output: each call becomes a SzenenBefehl holding an
 * operator name and its argument array, appended to a list in call order. The constructor gives
 * that list, plus the link and word lists, to a Seitenszene, so the scene exposed by Szene sees
 * every later recording. Text calls also add SzenenWort entries, and link calls add SzenenVerweis
 * entries. Text and run blocks are laid out through TextSatz first, then recorded word by word or
 * run by run, with shadows, highlights and link areas. Images registered for projective use get
 * numbered names and a registration command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Zeichenfläche ohne PDF: sie speichert formatfreie Befehle mit Argumenten,
    /// damit sie in Vorder-/Hintergrundschichten umsortiert werden kann, ohne sich die
    /// produzierten Operatoren merken zu müssen.
    /// </summary>
    public sealed class AufzeichnendeZeichenflaeche : IZeichenflaeche
    {
        /// <summary>
        /// Used for run and block layout and for run width measurement, and handed out unchanged
        /// for projection. It may be null, in which case that null is what layout and projection
        /// receive.
        /// </summary>
        private readonly FontLibrary? schriften;
        /// <summary>
        /// Image name counter. It is pre-incremented, so the first registered image gets the suffix
        /// 1.
        /// </summary>
        private int bildNummer;
        /// <summary>
        /// Value returned by both BeginMarkedContent overloads. It is post-incremented, so the
        /// first call returns 0 and the next returns 1. EndMarkedContent never decrements it, so
        /// numbers are never reused.
        /// </summary>
        private int markierterInhaltNummer;
        /// <summary>
        /// Only read and written through the SourceKey property. RecordSourceObject takes its key
        /// as an argument and does not use this field.
        /// </summary>
        private (int, int)? quellSchluessel;
        /// <summary>
        /// Built once over the three lists below, so it reflects whatever is recorded after
        /// construction.
        /// </summary>
        private readonly Seitenszene szene;
        private readonly PageSize groesse;
        /// <summary>
        /// Recording order is replay order. Callers that need something drawn underneath must
        /// record it first.
        /// </summary>
        private readonly List<SzenenBefehl> befehle = new List<SzenenBefehl>();
        private readonly List<SzenenVerweis> verweise = new List<SzenenVerweis>();
        private readonly List<SzenenWort> woerter = new List<SzenenWort>();

        /// <summary>
        /// Both arguments are optional. When groesse is omitted the page is A4, and when schriften
        /// is omitted layout runs with a null library.
        /// </summary>
        public AufzeichnendeZeichenflaeche(PageSize? groesse = null, FontLibrary? schriften = null)
        {
            this.groesse = groesse ?? PageSize.A4;
            this.schriften = schriften;
            // Size reads groesse, so groesse must be assigned before this line. Otherwise the
            // scene would be built with an unset page size.
            szene = new Seitenszene(Size, befehle, verweise, woerter, schriften);
        }

        /// <summary>
        /// Die Szene mit allen aufgezeichneten Befehlen, Verweisen und Wörtern.
        /// </summary>
        public Seitenszene Szene => szene;

        public PageSize Size => groesse;

        /// <summary>
        /// A recording surface reports no placed objects. Each read returns an empty array.
        /// </summary>
        IReadOnlyList<PlacedObject> IZeichenflaeche.Placements => Array.Empty<PlacedObject>();

        IReadOnlyList<SourceGlyph> IZeichenflaeche.SourceGlyphs => Array.Empty<SourceGlyph>();

        /// <summary>
        /// Notiert ein Sprungziel ohne Geometrie an der angegebenen Stelle.
        /// </summary>
        public void NotiereSprungziel(string name, double x, double oben) => Auf(OperatorBefehl.Benannt, name, x, oben);

        /// <summary>
        /// Returns the same library given to the constructor, which may be null.
        /// </summary>
        FontLibrary? IZeichenflaeche.FontLibraryForProjection => schriften;

        (int, int)? IZeichenflaeche.SourceKey
        {
            // Plain storage. Setting the key records no command.
            get => quellSchluessel;
            set => quellSchluessel = value;
        }

        IZeichenflaeche IZeichenflaeche.AddLink(double x, double y, double breite, double hoehe, LinkAction aktion)
        {
            // Only two kinds of action produce a link entry. A URI action stores its URL as given.
            // A GoTo action stores its destination behind the internal anchor prefix. Any other
            // action, or a GoTo with a null or empty destination, adds no link entry.
            switch (aktion)
            {
                case UriLinkAction uri:
                    verweise.Add(new SzenenVerweis(x, y, breite, hoehe, uri.Url));
                    break;
                case GoToLinkAction goTo when !string.IsNullOrEmpty(goTo.DestinationName):
                    verweise.Add(new SzenenVerweis(x, y, breite, hoehe, Anker.PraefixInnen + goTo.DestinationName));
                    break;
            }
            // The command is recorded for every action, including those that added no link entry.
            Auf(OperatorBefehl.VerweisHinzufuegen, x, y, breite, hoehe, aktion);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.BeginArtifact()
        {
            Auf(OperatorBefehl.BeginneArtefakt);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.BeginLayer(PdfLayer schicht)
        {
            Auf(OperatorBefehl.BeginneSchicht, schicht);
            return this;
        }

        int IZeichenflaeche.BeginMarkedContent(StructureTag tag)
        {
            Auf(OperatorBefehl.BeginneMarkiertenInhalt, tag);
            // Returns the number before incrementing, e.g. 0, 1, 2 for three calls. This counter
            // is shared with the overload that takes actualText.
            return markierterInhaltNummer++;
        }

        int IZeichenflaeche.BeginMarkedContent(StructureTag tag, string? actualText)
        {
            Auf(OperatorBefehl.BeginneMarkiertenInhalt, tag, actualText);
            return markierterInhaltNummer++;
        }

        IZeichenflaeche IZeichenflaeche.BeginNamedObject(string name)
        {
            Auf(OperatorBefehl.BeginneBenanntesObjekt, name);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ClearSoftMask()
        {
            Auf(OperatorBefehl.ClearSoftMask);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ClipPath()
        {
            Auf(OperatorBefehl.ClipPath);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ClipPathEvenOdd()
        {
            Auf(OperatorBefehl.ClipPathEvenOdd);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ClipRectangle(double x, double y, double breite, double hoehe)
        {
            Auf(OperatorBefehl.RectClip, x, y, breite, hoehe);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ClosePath()
        {
            Auf(OperatorBefehl.ClosePath);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.ConcatMatrix(double a, double b, double c, double d, double e, double f)
        {
            Auf(OperatorBefehl.ConcatMatrix, a, b, c, d, e, f);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            Auf(OperatorBefehl.CurveTo, x1, y1, x2, y2, x3, y3);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawEllipse(double x, double y, double breite, double hoehe, bool fuellen, bool zuschlagen)
        {
            Auf(OperatorBefehl.DrawEllipse, x, y, breite, hoehe, fuellen, zuschlagen);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement platzierung)
        {
            Auf(OperatorBefehl.DrawImage, imageBytes, platzierung);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double breite, double hoehe)
        {
            Auf(OperatorBefehl.DrawImage, imageBytes, x, y, breite, hoehe);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double breite, double hoehe, ImageFit passform, ImageAnchor anker)
        {
            Auf(OperatorBefehl.DrawImageInFrame, imageBytes, x, y, breite, hoehe, passform, anker);
            return this;
        }

        void IZeichenflaeche.DrawLayered(bool vordergrund, long reihenfolge, Action<IZeichenflaeche> zeichnen)
        {
            // A null callback throws before any marker is recorded.
            ArgumentNullException.ThrowIfNull(zeichnen);
            // Everything the callback draws lands between the start and end markers, which is what
            // lets the layered section be sorted into foreground or background later.
            Auf(OperatorBefehl.ZeichneGeschichtet, vordergrund, reihenfolge);
            // If the callback throws, the exception propagates and no end marker is recorded.
            zeichnen(this);
            Auf(OperatorBefehl.EndeGeschichtet);
        }

        IZeichenflaeche IZeichenflaeche.DrawLine(double x1, double y1, double x2, double y2)
        {
            Auf(OperatorBefehl.ZeichneLinie, x1, y1, x2, y2);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawRectangle(double x, double y, double breite, double hoehe, bool fuellen, bool zuschlagen)
        {
            Auf(OperatorBefehl.Rechteck, x, y, breite, hoehe, fuellen, zuschlagen);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawRegisteredImage(string registerName, double x, double y, double breite, double hoehe, double quellBreite, double quellHoehe)
        {
            Auf(OperatorBefehl.DrawRegisteredImage, registerName, x, y, breite, hoehe, quellBreite, quellHoehe);
            return this;
        }

        RunLayoutResult IZeichenflaeche.DrawRunBlock(IReadOnlyList<StyledRun> laeufe, double x, double y, double breite, double hoehe, TextStyle? style, TextLineBandProvider? bands)
        {
            // When no style is given, the default is Helvetica 12, left aligned. The pieces are
            // then walked three times: highlights, then text, then link areas and anchors. This
            // order puts every highlight rectangle ahead of all run text in the recording.
            RunLayoutResult block = TextSatz.SetzeLaeufe(laeufe, x, y, breite, hoehe, style ?? new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null), schriften, bands);

            // Einige Läufe tragen eine Hervorhebungsfarbe, andere ein Sprungziel oder einen
            // Verweis. Eine Hervorhebung wird als Rechteck unter dem Text gezeichnet; ein Ziel
            // oder Verweis wird als Fläche im Seitenkoordinatensystem gemeldet.
            foreach (PositionedRun lauf in block.Pieces)
            {
                // Maps a positioned piece back to the run it came from. The result may be null,
                // and a null run counts as having no highlight.
                IReadOnlyList<double>? highlight = TextSatz.LaufVon(laeufe, lauf)?.HighlightColor;
                // Requires at least one color component. A null or empty color list draws no
                // highlight.
                if (highlight is { Count: > 0 })
                {
                    // The right edge is X plus the measured run width. The rectangle itself comes
                    // from LaufHervorhebung, using the baseline and font size.
                    var (rx, ry, rb, rh) = TextSatz.LaufHervorhebung(lauf.X, lauf.X + LaufBreite(lauf), lauf.Baseline, lauf.Style.FontSize);
                    Auf(OperatorBefehl.DrawHighlight, rx, ry, rb, rh, highlight);
                }
            }

            foreach (PositionedRun lauf in block.Pieces)
            {
                // Inline objects draw themselves onto this same surface at the run's position.
                // Plain text goes through the shadow-aware path, which records the shadow before
                // the text.
                if (lauf.Inline is { } inline) inline.Draw(this, lauf.X, lauf.Baseline);
                else ZeichneMitSchatten(lauf.Text, lauf.X, lauf.Baseline, lauf.Style);
            }

            foreach (PositionedRun lauf in block.Pieces)
            {
                StyledRun? original = TextSatz.LaufVon(laeufe, lauf);
                // Pieces with no original run, or with a font size of zero or less, get no link
                // area and no anchor.
                if (original is not null && lauf.Style.FontSize > 0)
                {
                    double ende = lauf.X + LaufBreite(lauf);
                    // Skips runs of zero measured width, such as empty text. Such runs would yield
                    // a degenerate area.
                    if (ende > lauf.X)
                    {
                        var (vx, vy, vb, vh) = TextSatz.LaufVerweisflaeche(lauf.X, ende, lauf.Baseline, lauf.Style.FontSize);
                        string? url = original.LinkUrl;
                        // A run may carry both a URL and a jump target. In that case two link
                        // entries with the same rectangle are added.
                        if (url is { Length: > 0 }) verweise.Add(new SzenenVerweis(vx, vy, vb, vh, url));
                        string? sprungziel = original.LinkTarget;
                        if (sprungziel is { Length: > 0 }) verweise.Add(new SzenenVerweis(vx, vy, vb, vh, Anker.PraefixInnen + sprungziel));
                        string? anker = original.Anchor;
                        // The anchor is placed 0.8 of the font size above the baseline. For
                        // example, baseline 700 at size 10 puts it at 708.
                        if (anker is { Length: > 0 }) Auf(OperatorBefehl.Benannt, anker, lauf.X, lauf.Baseline + lauf.Style.FontSize * 0.8);
                    }
                }
            }
            // The layout result is returned as TextSatz produced it. Recording does not alter it.
            return block;
        }

        IZeichenflaeche IZeichenflaeche.DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double breite, double hoehe)
        {
            // Records null as a trailing argument, so the argument list matches DrawSvgInFrame's
            // shape.
            Auf(OperatorBefehl.DrawSvg, svgBytes, x, y, breite, hoehe, null!);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double breite, double hoehe)
        {
            Auf(OperatorBefehl.DrawSvgInFrame, svgBytes, x, y, breite, hoehe, null!);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, StandardFont schrift, double schriftgroesse, IReadOnlyList<double>? color)
        {
            // Each DrawText overload records a word whose style starts from the Helvetica 12
            // default and overrides only some fields. This overload sets Font to the given
            // standard font, plus size and color.
            woerter.Add(new SzenenWort(text, x, y,
                new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null) { Font = schrift, FontSize = schriftgroesse, Color = color }));
            // The command keeps the caller's font object and the possibly null color. The word
            // keeps only a style built from them.
            Auf(OperatorBefehl.ZeichneText, text, x, y, schrift, schriftgroesse, color!);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, ResolvedFont schrift, double schriftgroesse, IReadOnlyList<double>? color)
        {
            // This overload sets only size and color on the word's style, so the word's Font stays
            // Helvetica. The resolved font appears only in the command.
            woerter.Add(new SzenenWort(text, x, y,
                new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null) { FontSize = schriftgroesse, Color = color }));
            Auf(OperatorBefehl.ZeichneText, text, x, y, schrift, schriftgroesse, color!);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, PhysicalFont schrift, double schriftgroesse, IReadOnlyList<double>? color)
        {
            // The physical font is stored as EmbeddedFont in the word's style.
            woerter.Add(new SzenenWort(text, x, y,
                new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null) { EmbeddedFont = schrift, FontSize = schriftgroesse, Color = color }));
            Auf(OperatorBefehl.ZeichneText, text, x, y, schrift, schriftgroesse, color!);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, string schriftart, double schriftgroesse, IReadOnlyList<double>? color)
        {
            // The font is stored by name in FontName, with no lookup here.
            woerter.Add(new SzenenWort(text, x, y,
                new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null) { FontName = schriftart, FontSize = schriftgroesse, Color = color }));
            Auf(OperatorBefehl.ZeichneText, text, x, y, schriftart, schriftgroesse, color!);
            return this;
        }

        TextLayoutResult IZeichenflaeche.DrawTextBlock(string text, double x, double y, double breite, double hoehe, TextStyle? style, TextLineBandProvider? bands)
        {
            // Uses the same Helvetica 12 default as DrawRunBlock. The style recorded below is
            // block.Stil from the layout result, not the argument.
            GesetzterBlock block = TextSatz.SetzeBlock(text, x, y, breite, hoehe, style ?? new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null), schriften, bands);
            // Every shadow is recorded before any word of the block, unlike DrawRunBlock, where
            // each shadow directly precedes its own piece.
            if (block.Stil.HasTextShadow)
            {
                foreach (PositionedWord wort in block.Ergebnis.Words)
                    ZeichneSchatten(wort.Text, wort.X, wort.Baseline, block.Stil);
            }
            foreach (PositionedWord wort in block.Ergebnis.Words)
                ZeichneStilText(wort.Text, wort.X, wort.Baseline, block.Stil);
            return block.Ergebnis;
        }

        IZeichenflaeche IZeichenflaeche.EndArtifact()
        {
            Auf(OperatorBefehl.EndeArtefakt);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.EndLayer()
        {
            Auf(OperatorBefehl.EndeSchicht);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.EndMarkedContent()
        {
            Auf(OperatorBefehl.EndeMarkiertenInhalt);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.EndNamedObject()
        {
            Auf(OperatorBefehl.EndeBenanntesObjekt);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.FillPath()
        {
            Auf(OperatorBefehl.FillPath);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.FillPathEvenOdd()
        {
            Auf(OperatorBefehl.FillPathEvenOdd);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.FillThenStrokePath()
        {
            Auf(OperatorBefehl.FillThenStrokePath);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.FillThenStrokePathEvenOdd()
        {
            Auf(OperatorBefehl.FillThenStrokePathEvenOdd);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.FillWithShading(Verlauf verlauf)
        {
            Auf(OperatorBefehl.FillWithShading, verlauf);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetFillShading(Verlauf verlauf)
        {
            Auf(OperatorBefehl.SetFillShading, verlauf);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.LineTo(double x, double y)
        {
            Auf(OperatorBefehl.LineTo, x, y);
            return this;
        }

        /// <summary>
        /// Records a marker only. Its meaning depends on how the scene is replayed.
        /// </summary>
        void IZeichenflaeche.MarkUnderlayStart()
        {
            Auf(OperatorBefehl.MarkUnderlayStart);
        }

        double IZeichenflaeche.MeasureText(string text, StandardFont schrift, double schriftgroesse)
        {
            // Measuring records nothing and adds no word.
            return Standard14Fonts.Measure(schrift, text, schriftgroesse);
        }

        double IZeichenflaeche.MeasureText(string text, ResolvedFont schrift, double schriftgroesse)
        {
            // A null font throws here instead of measuring.
            ArgumentNullException.ThrowIfNull(schrift);
            return schrift.Measure(text, schriftgroesse);
        }

        IZeichenflaeche IZeichenflaeche.MirrorAround(bool achseX, bool achseY, double kx, double ky)
        {
            Auf(OperatorBefehl.MirrorAround, achseX, achseY, kx, ky);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.MoveTo(double x, double y)
        {
            Auf(OperatorBefehl.MoveTo, x, y);
            return this;
        }

        void IZeichenflaeche.NoteNamed(string name, PlacedObjectKind typ, double x, double y, double breite, double hoehe)
        {
            // Records only a command. Named objects produce no link or word entry.
            Auf(OperatorBefehl.NoteNamed, name, typ, x, y, breite, hoehe);
        }

        void IZeichenflaeche.RecordSourceObject((int, int) quellSchluessel, double x, double y, double breite, double hoehe)
        {
            // The key comes from the argument, not from the stored SourceKey.
            Auf(OperatorBefehl.QuellobjektPlatzieren, quellSchluessel, x, y, breite, hoehe);
        }

        (string, double, double, double, double) IZeichenflaeche.RegisterImageForProjectivePlacement(ReadOnlyMemory<byte> bild, ImageFit passform, ImageAnchor anker, double flaechenBreite, double flaechenHoehe)
        {
            // The image is registered, and its registration command recorded, before any size
            // check. So even the zero-rectangle return below leaves a registration behind.
            var (name, pixelBreite, pixelHoehe) = RegistriereBild(bild);
            // Non-positive pixel sizes, or a target area that is non-finite or non-positive, yield
            // the image name with a zero rectangle.
            if (pixelBreite <= 0 || pixelHoehe <= 0 ||
                !double.IsFinite(flaechenBreite) || !double.IsFinite(flaechenHoehe) ||
                flaechenBreite <= 0 || flaechenHoehe <= 0)
            {
                return (name, 0, 0, 0, 0);
            }
            // Fits the image into a frame at the origin of the target area, passing the pixel
            // aspect ratio. For example, 400×200 pixels gives 2.0. The resulting rectangle is
            // relative to that origin.
            var (x, y, breite, hoehe) = ImageGeometry.Compute(
                ImagePlacement.Frame(0, 0, flaechenBreite, flaechenHoehe)
                    .WithFit(passform)
                    .WithAnchor(anker),
                (double)pixelBreite / pixelHoehe);
            return (name, x, y, breite, hoehe);
        }

        (string, int, int) IZeichenflaeche.RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> bild)
        {
            // Returns the registered name and pixel size directly, with no fitting.
            return RegistriereBild(bild);
        }

        IZeichenflaeche IZeichenflaeche.Restore()
        {
            Auf(OperatorBefehl.Restore);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.Rotate(double grad)
        {
            Auf(OperatorBefehl.Rotate, grad);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.RotateAround(double grad, double x, double y)
        {
            Auf(OperatorBefehl.RotateAround, grad, x, y);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.Save()
        {
            Auf(OperatorBefehl.Save);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.Scale(double x, double y)
        {
            Auf(OperatorBefehl.Scale, x, y);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetBlendMode(string pdfBlendModeName)
        {
            Auf(OperatorBefehl.SetBlendMode, pdfBlendModeName);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetDashPattern(IReadOnlyList<double> muster, double phase)
        {
            Auf(OperatorBefehl.SetDashPattern, muster, phase);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetFillColor(IReadOnlyList<double> farbe)
        {
            Auf(OperatorBefehl.SetFillColor, farbe);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetFillColor(Farbraum farbraum, double[] komponenten)
        {
            Auf(OperatorBefehl.SetFillColor, farbraum, komponenten);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetStrokeColor(Farbraum farbraum, double[] komponenten)
        {
            Auf(OperatorBefehl.SetStrokeColor, farbraum, komponenten);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetFillPattern(TilingPattern muster)
        {
            Auf(OperatorBefehl.SetFillPattern, muster);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetLineCap(LineCap kappe)
        {
            Auf(OperatorBefehl.SetLineCap, kappe);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetLineJoin(LineJoin verbindung)
        {
            Auf(OperatorBefehl.SetLineJoin, verbindung);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetLineWidth(double breite)
        {
            Auf(OperatorBefehl.SetLineWidth, breite);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetOpacity(double deckkraft)
        {
            Auf(OperatorBefehl.SetOpacity, deckkraft);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetOverprint(bool fuellung, bool strich, int modus)
        {
            Auf(OperatorBefehl.SetOverprint, fuellung, strich, modus);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetSoftMask(SoftMask maske)
        {
            Auf(OperatorBefehl.SetSoftMask, maske);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetStrokeColor(IReadOnlyList<double> farbe)
        {
            Auf(OperatorBefehl.SetStrokeColor, farbe);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.SetTextRenderMode(TextRenderMode modus)
        {
            Auf(OperatorBefehl.SetTextRenderMode, modus);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.StrokePath()
        {
            Auf(OperatorBefehl.StrokePath);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.Translate(double dx, double dy)
        {
            Auf(OperatorBefehl.Translate, dx, dy);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.UseSpreadSide(SpreadSide seite)
        {
            Auf(OperatorBefehl.UseSpreadSide, seite);
            return this;
        }

        IZeichenflaeche IZeichenflaeche.DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f)
        {
            Auf(OperatorBefehl.DrawImageDeviceMatrix, imageBytes, a, b, c, d, e, f);
            return this;
        }

        #region Hilfsmittel

        /// <summary>
        /// Zeichnet einen formatfreien Befehl mit seinen Argumenten auf.
        /// </summary>
        public void Auf(string befehl, params object[] argumente)
        {
            // Commands with no arguments are stored with an empty argument array. Nothing here
            // checks the operator name.
            befehle.Add(new SzenenBefehl(befehl, argumente));
        }

        /// <summary>
        /// Nimmt ein Wort auf, ohne einen Befehl aufzuzeichnen.
        /// </summary>
        public void NotiereWort(SzenenWort wort)
        {
            // Adds a word with no matching command, so the word list can hold entries that the
            // command list lacks.
            woerter.Add(wort);
        }

        private (string Name, int Breite, int Hoehe) RegistriereBild(ReadOnlyMemory<byte> bild)
        {
            // An empty buffer is rejected before any decoding.
            if (bild.IsEmpty)
                throw new ArgumentException("Das Bild ist leer.", nameof(bild));
            int pixelBreite;
            int pixelHoehe;
            try
            {
                (pixelBreite, pixelHoehe) = Rasterbild.Masse(bild);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException)
            {
                throw new ArgumentException("Das Bild ist weder PNG noch JPEG.", nameof(bild), ex);
            }

            // Gives names such as Bildregistrierung1, then Bildregistrierung2. The invariant
            // culture keeps the digits the same in every locale. The counter only advances once
            // the dimensions were read successfully.
            string name = "Bildregistrierung" + (++bildNummer).ToString(CultureInfo.InvariantCulture);
            // The recorded command carries the image bytes, so replay can use them under this
            // name.
            Auf(OperatorBefehl.RegistriereBild, name, bild);
            return (name, pixelBreite, pixelHoehe);
        }

        private double LaufBreite(PositionedRun lauf)
        {
            // Measures with the run's own style and the surface's font library. That width feeds
            // both highlight and link geometry.
            return TextSatz.Breite(lauf.Style, lauf.Text, schriften);
        }

        private void ZeichneMitSchatten(string text, double x, double y, TextStyle stil)
        {
            // The shadow is recorded first, so it ends up beneath the text in the recording.
            if (stil.HasTextShadow)
                ZeichneSchatten(text, x, y, stil);
            ZeichneStilText(text, x, y, stil);
        }

        private void ZeichneSchatten(string text, double x, double y, TextStyle stil)
        {
            // A copy of the style with only the color replaced by the shadow color. Size, font and
            // offsets stay the same.
            TextStyle schatten = stil with { Color = stil.TextShadowColor };
            // The shadow moves right by the X offset and down by the Y offset, since Y is
            // subtracted. For example, offsets (1, 1) at (100, 700) draw at (101, 699).
            ZeichneStilText(text, x + stil.TextShadowOffsetX, y - stil.TextShadowOffsetY, schatten);
        }

        private void ZeichneStilText(string text, double x, double y, TextStyle stil)
        {
            // Each styled text adds both a word and a command, so for these calls the word list
            // and the command list grow together.
            woerter.Add(new SzenenWort(text, x, y, stil));
            Auf(OperatorBefehl.ZeichneStilText, text, x, y, stil);
        }

        #endregion
    }
}
