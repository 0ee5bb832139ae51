using System;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// A music frame: typesets one score into the frame.
    /// </summary>
    public sealed class MusicFrame : LayoutObject
    {
        /// <summary>
        /// Never null: both the constructor and the Score setter reject null.
        /// </summary>
        private Score _score;

        /// <summary>
        /// Cache of the last engraving. It is keyed by the width, height, rules and font settings
        /// it was made with, and the Score setter clears it.
        /// </summary>
        private EngravedScore? _gesetzt;

        private double _gesetztBreite;

        private double _gesetztHoehe;

        private EngravingRules? _gesetztRegeln;

        private ReadOnlyMemory<byte>? _gesetztSchrift;

        private bool _gesetztOhneSchrift;

        /// <summary>
        /// Creates a music frame for one score.
        /// </summary>
        public MusicFrame(Score score)
        {
            ArgumentNullException.ThrowIfNull(score);
            _score = score;
        }

        /// <summary>
        /// The score this frame typesets.
        ///
        /// <para>Replaces the ExportRaw placeholder at export.</para>
        /// </summary>
        public Score Score
        {
            get => _score;
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                _score = value;
                // Clearing the cache makes the next Setze engrave the new score even at an
                // unchanged size.
                _gesetzt = null;
            }
        }

        /// <summary>
        /// The rules the score is typeset after.
        /// </summary>
        public EngravingRules Rules { get; set; } = new EngravingRules();

        /// <summary>
        /// The music font, given as SMuFL OpenType bytes; <c>null</c> uses the
        /// bundled one.
        /// </summary>
        public ReadOnlyMemory<byte>? MusicFont { get; set; }

        /// <summary>
        /// Draws without a music font, as bare staves, even when one is set.
        /// </summary>
        public bool SuppressMusicFont { get; set; }

        /// <summary>
        /// Which page of the engraved music the frame shows when the score needs
        /// more room than the frame gives.
        ///
        /// <para>Several frames each take one page, so an overlong score spreads
        /// over several frames.</para>
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// Whether the score the document assembled around the music is used
        /// instead of the bare staves of <see cref="Score"/>.
        /// </summary>
        public bool UseDocumentScore { get; set; }

        /// <summary>
        /// The engraved height of the page shown, once the music was engraved by
        /// a measuring pass.
        /// </summary>
        public double EngravedHeight
        {
            get
            {
                EngravedScore? score = _gesetzt;
                // Gives 0 before any engraving, and also when PageIndex names no engraved page.
                return score is not null && PageIndex >= 0 && PageIndex < score.Pages.Count
                    ? score.Pages[PageIndex].Height
                    : 0;
            }
        }

        /// <summary>
        /// How many pages the score engraved onto, once engraved by a measuring pass.
        /// </summary>
        public int EngravedPageCount => _gesetzt?.Pages.Count ?? 0;

        /// <summary>
        /// What the engraving and drawing reported.
        /// </summary>
        public EngravingReport Report { get; private set; } = new EngravingReport();

        public override LayoutObject Clone()
        {
            // The clone starts with no cached engraving and a fresh Report, so its first measuring
            // or drawing engraves again.
            var clone = new MusicFrame(_score)
            {
                Rules = Rules,
                MusicFont = MusicFont,
                SuppressMusicFont = SuppressMusicFont,
                PageIndex = PageIndex,
                UseDocumentScore = UseDocumentScore,
            };
            CopyBaseTo(clone);
            return clone;
        }

        public override LayoutResult Layout(Size available)
        {
            // frei: Das Stueck wird in ganzer Breite gesetzt; die Hoehe folgt
            // aus der Satzung.
            if (Sizing == SizingMode.AutoSize)
            {
                // In free sizing the width comes from the frame or the available area, and the
                // available height is the page height for the engraving. The frame height is then
                // that of the page at PageIndex, or 0 if no such page exists.
                double breite = FrameSize.Width > 0 ? FrameSize.Width : available.Width;
                EngravedScore geschrieben = Setze(breite, available.Height);
                double hoehe = PageIndex >= 0 && PageIndex < geschrieben.Pages.Count
                    ? geschrieben.Pages[PageIndex].Height
                    : 0;
                var size = new Size(breite, hoehe);
                return new LayoutResult(size, size, null);
            }

            // Passt der Rahmen in den Bereich, bleibt er.
            if (FrameSize.Width <= available.Width + 0.001
                && FrameSize.Height <= available.Height + 0.001)
                return new LayoutResult(FrameSize, FrameSize, null);

            // Groesser als der Bereich: keine Umbruchstelle im Bild; das
            // umschliessende Feld verschiebt ihn oder verkleinert ihn.
            var whole = new MusicFrame(_score)
            {
                Rules = Rules,
                MusicFont = MusicFont,
                SuppressMusicFont = SuppressMusicFont,
                PageIndex = PageIndex,
                UseDocumentScore = UseDocumentScore,
            };
            CopyBaseTo(whole);
            // Reached only when the frame exceeds the area by more than 0.001. A fresh frame with
            // the same score and settings is handed on as the remainder.
            return new LayoutResult(new Size(0, 0), FrameSize, whole);
        }

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);

            double x = originX + X;
            double y = originY + Y;
            if (!double.IsFinite(x) || !double.IsFinite(y)
                || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
                || FrameSize.Width <= 0 || FrameSize.Height <= 0)
                return;

            // Engraves at the frame size. A measuring pass at the same size, within 0.001, lets
            // this reuse the cached result.
            EngravedScore gesetzt = Setze(FrameSize.Width, FrameSize.Height);
            // An empty engraving draws nothing and adds no report entry.
            if (gesetzt.Pages.Count == 0)
                return;

            // For example, a score that engraves onto 2 pages with PageIndex 2 gets a report entry
            // and no drawing.
            if (PageIndex < 0 || PageIndex >= gesetzt.Pages.Count)
            {
                Report.Add("MUSIK_UMBRUCH_FEHLT",
                    $"Der Notenrahmen soll den Satzblock {PageIndex} zeigen, die Partitur braucht bei " +
                    $"dieser Breite aber nur {gesetzt.Pages.Count}; es wird nichts gezeichnet.");
                return;
            }
            // Only the frame showing page 0 points out the further pages, so the hint appears once
            // per set of frames rather than in every frame.
            if (gesetzt.Pages.Count > 1 && PageIndex == 0)
                Report.Add("MUSIK_UMBRUCH_FEHLT",
                    $"Die Partitur braucht {gesetzt.Pages.Count} Satzbloecke; dieser Notenrahmen zeigt den " +
                    "ersten. Fuer die uebrigen je einen weiteren Rahmen mit MusicFrame.PageIndex 1, 2 … setzen " +
                    "(oder MusicPdf.Render fuer die ganze Partitur nehmen).");

            double angle = double.IsFinite(Rotation) ? Rotation : 0;
            double opacity = double.IsFinite(Opacity) ? Opacity : 1;

            // Paired with the Restore at the end, which undoes the transform, opacity and clip
            // together.
            canvas.Save();

            ApplyObjectTransform(canvas, angle,
                x + FrameSize.Width / 2, y + FrameSize.Height / 2);

            if (opacity != 1)
                canvas.SetOpacity(opacity);

            // Notenbilder duerfen nie in die Nachbarschaft rutschen.
            canvas.ClipRectangle(x, y, FrameSize.Width, FrameSize.Height);

            SmuflMusicFont? schrift = Notenschrift();
            PdfFont? schriftArt = null;
            if (schrift is not null)
                schriftArt = ZeichenflaechePdf.Pdf(canvas).EmbedFontForDrawing(schrift.Program);

            // SMuFL fonts have one em equal to four staff spaces, hence the font size
            // StaffSpacePoints * 4. For example, a staff space of 1.75 gives 7 pt.
            MusicPdf.DrawPage(canvas, gesetzt.Pages[PageIndex], x, y + FrameSize.Height,
                schriftArt,
                WirksameRegeln(FrameSize.Width, FrameSize.Height).StaffSpacePoints * 4,
                WirksameRegeln(FrameSize.Width, FrameSize.Height), Report);

            canvas.Restore();
        }

        /// <summary>The music font that applies, or null to draw bare staves.</summary>
        private SmuflMusicFont? Notenschrift()
        {
            // Explicitly empty font bytes mean bare staves, while a MusicFont of null selects the
            // bundled font.
            if (SuppressMusicFont || MusicFont is { IsEmpty: true })
                return null;
            // Bytes that TryLoad cannot read also yield null, which means bare staves rather than
            // an exception.
            return MusicFont is { } bytes
                ? (SmuflMusicFont.TryLoad(bytes, out SmuflMusicFont? f) ? f : null)
                : SmuflMusicFont.Bundled;
        }

        /// <summary>
        /// The rules with line width and page height taken from the frame size
        /// where the rules leave them unset.
        /// </summary>
        private EngravingRules WirksameRegeln(double breite, double hoehe)
        {
            EngravingRules r = Rules;
            double einzug = ScoreAssembly.Indent(_score.Parts, r);
            // Only non-positive values are filled in from the frame. For example, a width of 500
            // with an indent of 40 gives a line width of 460. The floor of 1 keeps the width
            // positive when the indent is as wide as the frame.
            if (r.LineWidthPoints <= 0)
                r = r with { LineWidthPoints = Math.Max(1, breite - einzug) };
            if (r.PageHeightPoints <= 0)
                r = r with { PageHeightPoints = Math.Max(1, hoehe) };
            return r;
        }

        /// <summary>
        /// Counts the pages the score engraves onto for a frame of the given size,
        /// so a measuring pass can count them before drawing.
        /// </summary>
        /// <returns>How many pages the score engraves onto for this frame size.</returns>
        public int CountPages(double width, double height)
        {
            // Invalid sizes return 0 without engraving.
            if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
                return 0;
            // Shares the cache with Draw, so counting at the frame size spares Draw a second
            // engraving.
            return Setze(width, height).Pages.Count;
        }

        /// <summary>Engraves the score onto the frame size, once per size.</summary>
        private EngravedScore Setze(double breite, double hoehe)
        {
            EngravedScore? schon = _gesetzt;
            // Sizes within 0.001 of the cached ones count as equal, so rounding between the
            // measuring and drawing passes reuses the engraving.
            if (schon is not null
                && Math.Abs(_gesetztBreite - breite) < 0.001
                && Math.Abs(_gesetztHoehe - hoehe) < 0.001
                && Equals(_gesetztRegeln, Rules)
                && Nullable.Equals(_gesetztSchrift, MusicFont)
                && _gesetztOhneSchrift == SuppressMusicFont)
                return schon;

            // The same font that Draw uses is passed in, so the engraving measures with the glyphs
            // that are later drawn.
            EngravedScore noch = ScoreEngraver.Engrave(_score, WirksameRegeln(breite, hoehe), Notenschrift());
            _gesetzt = noch;
            _gesetztBreite = breite;
            _gesetztHoehe = hoehe;
            _gesetztRegeln = Rules;
            _gesetztSchrift = MusicFont;
            _gesetztOhneSchrift = SuppressMusicFont;
            // Each new engraving replaces Report. Entries that Draw adds afterwards go into that
            // engraving's report.
            Report = noch.Report;
            return noch;
        }
    }
}
