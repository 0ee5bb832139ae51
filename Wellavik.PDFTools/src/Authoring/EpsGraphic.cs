using System.Globalization;
using System.Text;
using AlnoTo.Layout;
using Wellavik.PDFTools.PostScript;

namespace Wellavik.PDFTools.Authoring;

/// <summary>
/// Eine gelesene EPS-Grafik: Groesse aus <c>%%BoundingBox</c>, Inhalt als erste Seite des Auswerters;
/// <see cref="Paint"/> malt sie so verschoben, dass die linke untere Ecke der Box im Ursprung liegt.
/// </summary>
public sealed class EpsGraphic
{
    private readonly double _llx;
    private readonly double _lly;
    private readonly PostScriptRenderedPage? _seite;

    /// <summary>Liest die BoundingBox und fuehrt das Programm aus.</summary>
    /// <exception cref="ArgumentException">Bei leerem Text.</exception>
    /// <exception cref="InvalidDataException">Ohne gueltige <c>%%BoundingBox</c> oder bei einem PostScript-Fehler.</exception>
    public EpsGraphic(string postScript)
    {
        ArgumentException.ThrowIfNullOrEmpty(postScript);
        (double llx, double lly, double urx, double ury) = BoundingBox(postScript)
            ?? throw new InvalidDataException("EPS: %%BoundingBox fehlt.");
        if (urx <= llx || ury <= lly)
        {
            throw new InvalidDataException("EPS: die %%BoundingBox ist leer.");
        }
        _llx = llx;
        _lly = lly;
        WidthPoints = urx - llx;
        HeightPoints = ury - lly;
        IReadOnlyList<PostScriptRenderedPage> seiten = PostScriptInterpreter.Run(postScript);
        _seite = seiten.Count > 0 ? seiten[0] : null;
    }

    /// <summary>Breite der BoundingBox in Punkt.</summary>
    public double WidthPoints { get; }

    /// <summary>Hoehe der BoundingBox in Punkt.</summary>
    public double HeightPoints { get; }

    /// <summary>Malt die erste Seite, um die linke untere Ecke der BoundingBox verschoben.</summary>
    public void Paint(IZeichenflaeche canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (_seite is null)
        {
            return;
        }
        canvas.Save();
        canvas.Translate(-_llx, -_lly);
        PostScriptPagePainter.Paint(canvas, _seite);
        canvas.Restore();
    }

    /// <summary>
    /// Der PostScript-Text einer EPS-Datei: aus einer DOS-EPS-Datei (Kopf C5 D0 D3 C6) der
    /// PostScript-Abschnitt, sonst die ganze Datei; ein Byte wird zu einem Zeichen (Latin-1).
    /// </summary>
    /// <exception cref="InvalidDataException">Wenn der Kopf einer DOS-EPS-Datei aus der Datei zeigt.</exception>
    public static string DecodePostScript(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length >= 4 && data[0] == 0xC5 && data[1] == 0xD0 && data[2] == 0xD3 && data[3] == 0xC6)
        {
            if (data.Length < 12)
            {
                throw new InvalidDataException("EPS: der DOS-EPS-Kopf ist zu kurz.");
            }
            long start = BitConverter.ToUInt32(data, 4);
            long laenge = BitConverter.ToUInt32(data, 8);
            if (start < 12 || start + laenge > data.Length)
            {
                throw new InvalidDataException("EPS: der PostScript-Abschnitt liegt ausserhalb der Datei.");
            }
            return Encoding.Latin1.GetString(data, (int)start, (int)laenge);
        }
        int bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return Encoding.Latin1.GetString(data, bom, data.Length - bom);
    }

    /// <summary>Ob der Text mit einem EPS-Kopf (<c>%!PS-Adobe-… EPSF-…</c>) beginnt.</summary>
    internal static bool IstEps(string postScript)
    {
        int zeilenende = postScript.IndexOfAny(['\r', '\n']);
        string kopf = zeilenende < 0 ? postScript : postScript[..zeilenende];
        return kopf.StartsWith("%!", StringComparison.Ordinal) && kopf.Contains("EPSF", StringComparison.Ordinal);
    }

    /// <summary>
    /// Die erste <c>%%BoundingBox</c> mit vier Zahlen; steht dort <c>(atend)</c>, gilt die letzte im Text.
    /// </summary>
    internal static (double Llx, double Lly, double Urx, double Ury)? BoundingBox(string postScript)
    {
        const string Marke = "%%BoundingBox:";
        bool amEnde = false;
        int pos = 0;
        (double, double, double, double)? letzte = null;
        while ((pos = postScript.IndexOf(Marke, pos, StringComparison.Ordinal)) >= 0)
        {
            int ende = postScript.IndexOfAny(['\r', '\n'], pos);
            string wert = (ende < 0 ? postScript[(pos + Marke.Length)..] : postScript[(pos + Marke.Length)..ende]).Trim();
            pos += Marke.Length;
            if (wert.StartsWith("(atend)", StringComparison.Ordinal))
            {
                amEnde = true;
                continue;
            }
            string[] teile = wert.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length < 4) continue;
            var zahlen = new double[4];
            bool gut = true;
            for (int i = 0; i < 4 && gut; i++)
            {
                gut = double.TryParse(teile[i], NumberStyles.Float, CultureInfo.InvariantCulture, out zahlen[i]);
            }
            if (!gut) continue;
            letzte = (zahlen[0], zahlen[1], zahlen[2], zahlen[3]);
            if (!amEnde) return letzte;
        }
        return letzte;
    }
}
