using AlnoTo.Fonts;

namespace Wellavik.PDFTools.PostScript;

/// <summary>eine CID-keyed Schrift auf Basis eines eingebetteten SFNT mit CID -&gt; Glyph-ID-Zuordnung</summary>
internal sealed class CidKeyedFont
{
    private readonly TrueTypeFont _sfnt;
    private readonly GlyphBoundsReader _outlines;
    private readonly int[] _cidToGid;

    private CidKeyedFont(PostScriptMatrix fontMatrix, TrueTypeFont sfnt, int[] cidToGid)
    {
        FontMatrix = fontMatrix;
        _sfnt = sfnt;
        // The outline reader is built once per font and reused for every glyph.
        _outlines = GlyphBoundsReader.Create(sfnt);
        _cidToGid = cidToGid;
    }

    /// <summary>Font-Matrix der Schrift (Glyphraum -&gt; Textraum).</summary>
    public PostScriptMatrix FontMatrix { get; }

    /// <summary>baut aus den eingebetteten SFNT-Bytes eine CID-Schrift; <c>null</c>, wenn die Bytes
    /// leer oder kein parsebarer SFNT sind</summary>
    public static CidKeyedFont? TryCreate(PostScriptMatrix fontMatrix, byte[] sfntBytes, int[] cidToGid)
    {
        // Empty bytes return null without an attempt to parse.
        if (sfntBytes.Length == 0)
        {
            return null;
        }
        // Only InvalidDataException and NotSupportedException become null; any other exception
        // propagates.
        try
        {
            var sfnt = TrueTypeFont.Parse(sfntBytes);
            return new CidKeyedFont(fontMatrix, sfnt, cidToGid);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>CID -&gt; Glyph-ID; ohne Zuordnung gilt das Identity-Mapping, CIDs ausserhalb der
    /// Zuordnung liefern 0</summary>
    public int GlyphIdForCid(int cid)
    {
        if (_cidToGid == null)
        {
            // Negative CIDs map to glyph 0 in both branches.
            return cid < 0 ? 0 : cid;
        }
        if (cid < 0 || cid >= _cidToGid.Length)
        {
            return 0;
        }
        return _cidToGid[cid];
    }

    /// <summary>gibt die Konturen des Glyphs mit der gegebenen Glyph-ID auf <paramref name="sink"/> aus
    /// und liefert dessen Schrittweite in Glyphen-Einheiten — Glyph 0 (.notdef) wird nicht gezeichnet</summary>
    public double DrawGlyph(int glyphId, IGlyphOutlineSink sink)
    {
        // Glyph IDs at or below zero draw nothing and advance by 0.
        if (glyphId <= 0)
        {
            return 0.0;
        }
        // ein einzelnes kaputtes Glyph darf die Ausgabe nicht abbrechen
        _outlines.TryGetOutline(glyphId, sink);
        // die Schrittweite kommt aus der hmtx-Tabelle der Schrift
        return _sfnt.AdvanceWidth(glyphId);
    }
}
