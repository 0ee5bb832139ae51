using System.Globalization;
using AlnoTo.Fonts;
namespace AlnoTo.Layout;
// Eine im Fluß genannte Fußnote trägt hoch: die hochgestellte Ziffer im Text und der
// Hinweis am Fuß der Seite ► READ
public readonly record struct FootnoteMark
{
    public int Number { get; init; }
    public string Text { get; init; }

    public FootnoteMark(int Number, string Text)
    {
        this.Number = Number;
        this.Text = Text;
    }

    public void Deconstruct(out int Number, out string Text)
    {
        Number = this.Number;
        Text = this.Text;
    }
}

// Sammelt die im Fluß gefundenen Fußnoten nach der Seite, auf die sie in der
// Ausgehandlung gefallen sind ► F_01
public sealed class FootnoteCollector
{
    private readonly Dictionary<int, List<FootnoteMark>> notesByPage = new Dictionary<int, List<FootnoteMark>>();

    // Vergemerkt eine auf der Seite aufgefallene Fußnote ► READ
    public void Record(int pageIndex, FootnoteMark mark)
    {
        // A page gets an entry only once a footnote is recorded for it. Pages without footnotes
        // are absent from ByPage.
        if (!notesByPage.TryGetValue(pageIndex, out List<FootnoteMark>? list))
        {
            list = new List<FootnoteMark>();
            notesByPage[pageIndex] = list;
        }

        list.Add(mark);
    }

    // Stellt die Fußnoten der Seite für die Ausgabe geordnet bereit ► READ
    public IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> ByPage() => notesByPage.ToDictionary(p => p.Key, p => (IReadOnlyList<FootnoteMark>)p.Value.OrderBy(f => f.Number).ToList());

    // Zeichnet die Fußnoten am Fuß der Seite ► READ
    public static void DrawFoot(IZeichenflaeche canvas, IReadOnlyList<FootnoteMark> notes, double left, double contentWidth, double footTop)
    {
        // An empty list draws nothing, not even the rule.
        if (notes.Count == 0) return;
        // Save/Restore keep the grey stroke and line width from leaking into later drawing.
        canvas.Save();
        canvas.SetStrokeColor(new[] { 0.5, 0.5, 0.5 });
        canvas.SetLineWidth(0.5);
        double ruleY = footTop - 3.0;
        canvas.DrawLine(left, ruleY, left + contentWidth * 0.3, ruleY);
        // The y value falls as lines go down. With footTop 100, the rule is at 97, the first line
        // at 87 and the next at 76.2, since each line takes 8 × 1.35 = 10.8.
        double y = ruleY - 8.0 - 2.0;
        foreach (FootnoteMark note in notes)
        {
            // Invariant culture keeps the digits the same whatever the current culture is.
            string line = note.Number.ToString(CultureInfo.InvariantCulture) + ".\t" + note.Text;
            canvas.DrawText(line, left, y, StandardFont.Helvetica, 8.0, new[] { 0.2, 0.2, 0.2 });
            y = y - (8.0 * 1.35);
        }

        canvas.Restore();
    }
}
