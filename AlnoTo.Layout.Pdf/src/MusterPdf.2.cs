using System.Runtime.CompilerServices;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>Der Inhalt einer Musterkachel oder einer weichen Maske als PDF-Inhaltsstrom.</summary>
public static class MusterPdf
{
    // Keyed weakly so that a cached content stream does not keep its pattern or mask alive.
    static readonly ConditionalWeakTable<object, byte[]> Inhalte = new();

    /// <summary>Der Inhaltsstrom einer Musterkachel; ein mitgebrachter fremder Inhalt geht vor.</summary>
    public static byte[] PdfContent(this TilingPattern pattern)
        => pattern.ForeignContent ?? Inhalte.GetValue(pattern, static p => Inhalt(((TilingPattern)p).Cell));

    /// <summary>Der Inhaltsstrom einer weichen Maske; der leere Inhalt einer Maske ohne Befehle bleibt erlaubt.</summary>
    public static byte[] PdfContent(this SoftMask mask)
        => Inhalte.GetValue(mask, static m => Inhalt(((SoftMask)m).Cell));

    /// <summary>Schreibt die Befehle einer Musterzelle der Reihe nach in einen Inhaltsstrom.</summary>
    public static byte[] Inhalt(PatternCell zelle)
    {
        // Results are cached per pattern or mask, so later changes to a cell's commands are not
        // seen by PdfContent.
        var builder = new ContentStreamBuilder();
        // Commands are written in their given order. Save/restore pairing and the order of clip
        // and paint are taken as they come, without balancing.
        foreach (var command in zelle.Commands)
        {
            // The operation fixes how many values are read; a command with too few values throws
            // when it is indexed.
            var values = command.Values;
            switch (command.Operation)
            {
                case PatternOperation.SetFillRgb: builder.SetFillRgb(values[0], values[1], values[2]); break;
                case PatternOperation.SetFillGray: builder.SetFillGray(values[0]); break;
                case PatternOperation.SetFillCmyk: builder.SetFillCmyk(values[0], values[1], values[2], values[3]); break;
                case PatternOperation.SetStrokeRgb: builder.SetStrokeRgb(values[0], values[1], values[2]); break;
                case PatternOperation.SetStrokeGray: builder.SetStrokeGray(values[0]); break;
                case PatternOperation.SetLineWidth: builder.SetLineWidth(values[0]); break;
                case PatternOperation.Rectangle: builder.Rectangle(values[0], values[1], values[2], values[3]); break;
                case PatternOperation.MoveTo: builder.MoveTo(values[0], values[1]); break;
                case PatternOperation.LineTo: builder.LineTo(values[0], values[1]); break;
                case PatternOperation.CurveTo: builder.CurveTo(values[0], values[1], values[2], values[3], values[4], values[5]); break;
                case PatternOperation.ClosePath: builder.ClosePath(); break;
                case PatternOperation.Fill: builder.Fill(); break;
                case PatternOperation.FillEvenOdd: builder.FillEvenOdd(); break;
                case PatternOperation.Stroke: builder.Stroke(); break;
                case PatternOperation.FillThenStroke: builder.FillThenStroke(); break;
                case PatternOperation.Save: builder.SaveState(); break;
                case PatternOperation.Restore: builder.RestoreState(); break;
                case PatternOperation.Transform: builder.Transform(values[0], values[1], values[2], values[3], values[4], values[5]); break;
                case PatternOperation.Clip: builder.Clip(); break;
                case PatternOperation.ClipEvenOdd: builder.ClipEvenOdd(); break;
                // An unknown operation throws rather than being dropped, because dropping it would
                // silently change the drawn cell.
                default: throw new InvalidOperationException("Unbekannter Zellenbefehl " + command.Operation + ".");
            }
        }
        return builder.ToBytes();
    }
}
