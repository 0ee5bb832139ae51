using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>Eine Fussnotenmarke: ordinale Nummer pro Seite, verbaler Text.</summary>
/// <param name="Number">Nummer auf dieser Seite (1, 2, 3, ...).</param>
/// <param name="Text">Verbaler Anteil der Note als lesbarer Text.</param>
public readonly record struct FootnoteMark(int Number, string Text);

/// <summary>Sammelt Fussnotenmarken pro Seite und zeichnet sie am Seitenfuss,
/// mit der Nummer vor jedem Eintrag.</summary>
/// <remarks><see cref="DrawFoot"/> zeichnet die Marken einer Seite unter
/// einer kurzen Trennlinie.</remarks>
public sealed class FootnoteCollector
{
    public void Record(int pageIndex, FootnoteMark mark)
    {
        if (!_byPage.TryGetValue(pageIndex, out var list))
        {
            list = [];
            _byPage[pageIndex] = list;
        }
        list.Add(mark);
    }

    public IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> ByPage()
        => _byPage.ToDictionary(e => e.Key, e => (IReadOnlyList<FootnoteMark>)e.Value.OrderBy(m => m.Number).ToList());

    public static void DrawFoot(IZeichenflaeche canvas,
        IReadOnlyList<FootnoteMark> notes,
        double left, double contentWidth, double footTop)
    {
        // Returning before Save leaves the canvas state untouched for pages without notes.
        if (notes.Count == 0) return;
        canvas.Save();
        canvas.SetStrokeColor([0.5, 0.5, 0.5]);
        canvas.SetLineWidth(0.5);
        // Trennlinie oberhalb der Fussnoten (kurzer Abschnitt)
        double yd = footTop - 3;
        // The rule spans 30% of the content width, 3 below footTop.
        canvas.DrawLine(left, yd, left + contentWidth * 0.3, yd);

        // With footTop 700, the rule sits at 697 and the baselines at 687, 676.2 and so on.
        double y = yd - 8 - 2;
        foreach (var n in notes)
        {
            string mark = n.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  " + n.Text;
            canvas.DrawText(mark, left, y, Fonts.StandardFont.Helvetica, 8, [0.2, 0.2, 0.2]); y -= 10.8;
        }
        // Restore undoes the stroke colour and line width set above.
        canvas.Restore();
    }

    private readonly Dictionary<int, List<FootnoteMark>> _byPage = new();
}
