/*
 * Adapts a PDF document builder to the layout output interface. Pages and spreads are created
 * through the builder and kept in creation order, so a per-page callback can later visit them,
 * optionally reordered and marked as artifacts. Bookmarks, page order, named destinations and the
 * optional finishing action go straight to the builder.
 */
using System.Collections.Generic;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// Verdrahtet <see cref="PdfDocumentBuilder" /> mit dem Dokumentaufbau.
    /// </summary>
    internal sealed class PdfDokumentAusgabe : IDokumentAusgabe, ISprungziele
    {
        private PdfDocumentBuilder _b;
        private bool _getaggt;
        private System.Action<PdfDocumentBuilder> _abschluss;
        /// <summary>
        /// Pages in creation order, which NachJederSeite indexes, so pages must exist before it
        /// runs.
        /// </summary>
        private readonly List<PageCanvas> _seiten;

        public PdfDokumentAusgabe(PdfDocumentBuilder d, bool getaggt, System.Action<PdfDocumentBuilder> abschluss)
        {
            _b = d;
            _getaggt = getaggt;
            _abschluss = abschluss;
            _seiten = new List<PageCanvas>();
        }

        public PageBleed StandardAnschnitt { get { return _b.DefaultBleed; } }
        public PageBleed StandardMontage { get { return _b.DefaultPasteboard; } }

        /// <summary>
        /// Untagged output exposes no structure root.
        /// </summary>
        public StructureElement Strukturwurzel { get { return _getaggt ? _b.StructureRoot : null; } }

        public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
        {
            var s = druckbogen ? _b.AddSpread(groesse, anschnitt, montage, drehung) : _b.AddPage(groesse, anschnitt, montage, drehung);
            _seiten.Add(s);
            return s;
        }

        public void Seitenfolge(int[] folge) { _b.PageOrder = folge; }

        public void NachJederSeite(System.Action<IZeichenflaeche, int, int> rueckruf, int[] folge, bool getaggt)
        {
            var anzahl = _seiten.Count;
            for (var i = 0; i < anzahl; i++)
            {
                // With folge {2,0,1}, position 0 visits the third created page. folge needs an
                // entry per page, and the callback still gets position i and the total.
                var s = _seiten[folge == null ? i : folge[i]];
                // In tagged output, the callback's drawing is marked as an artifact, outside the
                // logical structure.
                if (getaggt) s.BeginArtifact();
                rueckruf(s, i, anzahl);
                if (getaggt) s.EndArtifact();
            }
        }

        public void Lesezeichen(OutlineItem wurzel) { _b.AddOutlineRoot(wurzel); }

        public void Abschliessen() { if (_abschluss != null) _abschluss(_b); }

        public void BenanntesZiel(string name, int seite, double x, double oben) { ((ISprungziele)_b).BenanntesZiel(name, seite, x, oben); }
    }
}
