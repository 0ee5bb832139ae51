using System.Runtime.CompilerServices;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// PDF-Anbindung der Muster <see cref="TilingPattern"/> und
/// <see cref="SoftMask"/>: ihr Befehlsablauf wird in PDF-Inhalt übersetzt
/// und je Baustein einmal zwischengespeichert.
/// </summary>
public static class MusterPdf
{
    /// <summary>
    /// Entries are keyed by instance and held weakly, so an entry lives as long as its pattern or
    /// mask. Content is built once per instance, so later changes to a cell are not picked up. A
    /// tiling pattern's foreign content bypasses this table and is returned directly.
    /// </summary>
    private static readonly ConditionalWeakTable<object, byte[]> _deutsch = new();

    /// <summary>
    /// Der PDF-Inhalt des Musters: der fremde Datenstrom des Bausteins,
    /// sonst die übersetzten Befehle seiner Zelle.
    /// </summary>
    public static byte[] PdfContent(this TilingPattern pattern)
        => pattern.ForeignContent ?? _deutsch.GetValue(pattern, static p => Inhalt(((TilingPattern)p).Cell));

    /// <summary>
    /// Der PDF-Inhalt der weichen Maske: die übersetzten Befehle ihrer Zelle.
    /// </summary>
    public static byte[] PdfContent(this SoftMask mask)
        => _deutsch.GetValue(mask, static m => Inhalt(((SoftMask)m).Cell));

    /// <summary>
    /// Übersetzt die Befehle einer Musterzelle in einen PDF-Inhaltsstrom.
    /// </summary>
    public static byte[] Inhalt(PatternCell zelle)
    {
        ContentStreamBuilder inhalt = new();
        // Commands are written in their given order. Balancing SaveState with RestoreState and
        // building a path before painting are left to the cell.
        foreach (PatternCommand befehl in zelle.Commands)
        {
            // Each operation reads a fixed number of values, so a command with fewer values fails
            // with an out-of-range exception.
            IReadOnlyList<double> v = befehl.Values;
            switch (befehl.Operation)
            {
                case PatternOperation.FillRgb: inhalt.SetFillRgb(v[0], v[1], v[2]); break;
                case PatternOperation.FillGray: inhalt.SetFillGray(v[0]); break;
                case PatternOperation.FillCmyk: inhalt.SetFillCmyk(v[0], v[1], v[2], v[3]); break;
                case PatternOperation.StrokeRgb: inhalt.SetStrokeRgb(v[0], v[1], v[2]); break;
                case PatternOperation.StrokeGray: inhalt.SetStrokeGray(v[0]); break;
                case PatternOperation.LineWidth: inhalt.SetLineWidth(v[0]); break;
                case PatternOperation.Rectangle: inhalt.Rectangle(v[0], v[1], v[2], v[3]); break;
                case PatternOperation.MoveTo: inhalt.MoveTo(v[0], v[1]); break;
                case PatternOperation.LineTo: inhalt.LineTo(v[0], v[1]); break;
                case PatternOperation.CurveTo: inhalt.CurveTo(v[0], v[1], v[2], v[3], v[4], v[5]); break;
                case PatternOperation.ClosePath: inhalt.ClosePath(); break;
                case PatternOperation.Fill: inhalt.Fill(); break;
                case PatternOperation.FillEvenOdd: inhalt.FillEvenOdd(); break;
                case PatternOperation.Stroke: inhalt.Stroke(); break;
                case PatternOperation.FillThenStroke: inhalt.FillThenStroke(); break;
                case PatternOperation.SaveState: inhalt.SaveState(); break;
                case PatternOperation.RestoreState: inhalt.RestoreState(); break;
                case PatternOperation.Transform: inhalt.Transform(v[0], v[1], v[2], v[3], v[4], v[5]); break;
                case PatternOperation.Clip: inhalt.Clip(); break;
                case PatternOperation.ClipEvenOdd: inhalt.ClipEvenOdd(); break;
                // An unknown operation aborts the whole stream rather than emitting partial
                // content.
                default: throw new InvalidOperationException("Der Musterbefehl <" + befehl.Operation + "> ist im PDF-Inhalt nicht übersetzbar.");
            }
        }
        return inhalt.ToBytes();
    }
}
