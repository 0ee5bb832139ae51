using System.Collections.Generic;
using System.IO;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>Ein Kanal des modularen Teilstroms (J.1): ein Gitter mit Ganzzahlbildpunkten.</summary>
internal sealed class JpegXlModularChannel
{
    public JpegXlModularChannel(int breite, int hoehe, int hShift = 0, int vShift = 0)
    {
        // Zero width or height is allowed and gives an empty array. The product is taken as long,
        // so int overflow cannot slip past the 2^30-pixel cap.
        if (breite < 0 || hoehe < 0 || (long)breite * hoehe > 1 << 30)
            throw new InvalidDataException("JPEG XL: unbrauchbare Kanalmasse.");
        W = breite;
        H = hoehe;
        HShift = hShift;
        VShift = vShift;
        // The new array starts with every pixel at zero.
        Pixel = new int[(long)breite * hoehe];
    }

    /// <summary>Die Breite in Bildpunkten.</summary>
    public int W { get; private set; }

    /// <summary>Die Höhe in Bildpunkten.</summary>
    public int H { get; private set; }

    /// <summary>Die Verschiebung der Breite.</summary>
    public int HShift { get; set; }

    /// <summary>Die Verschiebung der Höhe, wie <c>HShift</c>.</summary>
    public int VShift { get; set; }

    /// <summary>Die Bildpunkte, reihenweise ab der obersten Reihe.</summary>
    public int[] Pixel { get; private set; }

    /// <summary>Gibt dem Kanal neue Maße; die Bildpunkte werden neu angelegt.</summary>
    public void Resize(int breite, int hoehe)
    {
        // The limits are the same as in the constructor. The old pixels are discarded rather than
        // copied, the new array starts at zero, and HShift and VShift stay as they are.
        if (breite < 0 || hoehe < 0 || (long)breite * hoehe > 1 << 30)
            throw new InvalidDataException("JPEG XL: unbrauchbare Kanalmasse.");
        W = breite; H = hoehe;
        Pixel = new int[(long)breite * hoehe];
    }

    /// <summary>Die Stelle des ersten Bildpunkts der Reihe.</summary>
    public int Row(int y) => y * W;
}

/// <summary>Eine Überführung (J.3) mit ihren Angaben.</summary>
internal sealed class JpegXlTransform
{
    /// <summary>Welche Überführung das ist.</summary>
    public JpegXlTransformId Id { get; set; }

    /// <summary>Der erste Kanal, den die Überführung betrifft.</summary>
    public int BeginC { get; set; }

    /// <summary>Die Spielart des Farbgegensatzes (<c>rct_type</c>).</summary>
    public int RctType { get; set; } = 6;

    /// <summary>Die Zahl der betroffenen Kanäle.</summary>
    public int NumC { get; set; } = 3;

    /// <summary>Die Größe der Farbtabelle (<c>nb_colors</c>).</summary>
    public int NbColors { get; set; } = 256;

    /// <summary>Die Zahl der Deltaeinträge der Farbtabelle (<c>nb_deltas</c>).</summary>
    public int NbDeltas { get; set; }

    /// <summary>Die Vorhersage der Farbtabelle (<c>predictor</c>).</summary>
    public JpegXlPredictor Predictor { get; set; }

    /// <summary>Die Squeeze-Schritte.</summary>
    public List<JpegXlSqueezeParams> Squeezes { get; } = new();
}

/// <summary>Die Angaben eines Squeeze-Schritts (J.3.5).</summary>
internal sealed class JpegXlSqueezeParams
{
    /// <summary>Ob nach der Breite gesqueezt wird (<c>horizontal</c>), sonst nach der Höhe.</summary>
    public bool Horizontal { get; set; }

    /// <summary>Die Angabe <c>in_place</c>.</summary>
    public bool InPlace { get; set; }

    /// <summary>Der erste betroffene Kanal.</summary>
    public int BeginC { get; set; }

    /// <summary>Die Zahl der betroffenen Kanäle.</summary>
    public int NumC { get; set; } = 2;
}
