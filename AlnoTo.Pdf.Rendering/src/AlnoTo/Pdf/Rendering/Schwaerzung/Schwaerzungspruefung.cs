using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Rendering.Schwaerzung;

/// <summary>
/// Die Schwärzungsprüfung: prüft, ob eine schwarze Fläche Text überdeckt (der Zeichenstrom steht dann
/// unter dem Balken – nur das Lesen verrät ihn), und entfernt die aus der Quelle übernommenen Metadaten.
/// </summary>
public static class Schwaerzungspruefung
{
    /// <summary>Die Schwelle des Graus für „schwarz" (höchstens 15 % Weiß).</summary>
    public const double HoechstensHell = 0.15;
    /// <summary>
    /// Caps the collected content bytes of one page at 128 MiB (134,217,728 bytes); the same value
    /// is passed for both limits.
    /// </summary>
    private const long HoechstensBytes = 128L * 1024 * 1024;
    private const string NichtLesbar = "Das PDF kann nicht gelesen werden.";

    /// <summary>
    /// Prüft das PDF: je Seite der extrahierte Text in Lesereihenfolge und die Zahl der Zeichen, die unter
    /// einer schwarzen Fläche (Grauwert höchstens <see cref="HoechstensHell"/>) liegen, die nach ihnen
    /// gezeichnet wurde.
    /// Eine solche Fläche ist eine angezeigte Schwärzung, deren Wert nur das Lesen verrät.
    /// </summary>
    public static Schwaerzungsbericht Pruefe(ReadOnlyMemory<byte> pdf)
    {
        PdfDocument dokument;
        try
        {
            // An unreadable document does not throw here; it yields a report whose only finding is
            // the unreadable notice and which has no page text.
            var geladen = PdfDocument.Load(pdf);
            if (geladen.Status != PdfLoadStatus.Success || geladen.Document is null)
                return new Schwaerzungsbericht(new[] { NichtLesbar }, Array.Empty<string>());
            dokument = geladen.Document;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return new Schwaerzungsbericht(new[] { NichtLesbar }, Array.Empty<string>());
        }
        var verdeckt = new List<string>();
        var lesetext = new List<string>();
        var seiten = PageEditing.EnumeratePages(dokument.Resolver, dokument.Catalog);
        for (var i = 0; i < seiten.Count; i++)
        {
            // Extraction and the coverage check both use index i, so the run list and the page
            // object must refer to the same page.
            var laeufe = PageTextExtractor.ExtractPage(dokument, i);
            lesetext.Add(Lesetext(laeufe));
            var n = Verdeckt(dokument, seiten[i], laeufe);
            // Pages are reported from 1; the invariant culture keeps the count's digits
            // independent of the current culture.
            if (n > 0) verdeckt.Add(string.Create(CultureInfo.InvariantCulture, $"Seite {i + 1}: Text unter schwarzer Fläche ({n} Zeichen)"));
        }
        return new Schwaerzungsbericht(verdeckt, lesetext);
    }

    /// <summary>
    /// Schreibt das PDF neu ohne Metadaten: übernommen wird nur der Baum von <c>/Root</c> ohne
    /// <c>/Metadata</c>; der <c>/Info</c> der Quelle wird nicht übernommen.
    /// </summary>
    public static byte[] OhneMetadaten(ReadOnlyMemory<byte> pdf)
    {
        // Unlike the check, a load failure throws here, and exceptions from loading are not
        // caught.
        var geladen = PdfDocument.Load(pdf);
        if (geladen.Status != PdfLoadStatus.Success || geladen.Document is null)
            throw new InvalidDataException(NichtLesbar);
        var dokument = geladen.Document;
        var store = new PdfObjectStore();
        // Shared by all catalog entries, so an object reached from several entries is copied only
        // once.
        var transferiert = new Dictionary<int, PdfReference>();
        // The catalog's number is reserved first and filled only after all entries are copied;
        // writing then uses it as the root.
        var reserviert = store.Reserve();
        var katalog = new PdfDictionary();
        foreach (var (name, wert) in dokument.Catalog.Entries)
            if (name != "Metadata") katalog[name] = ObjectGraphCopy.CopyValue(dokument, wert, store, transferiert, 1);
        store.Set(reserviert, katalog);
        return store.Write(reserviert);
    }

    /// <summary>Zahl der sichtbaren Zeichen der Läufe, die unter einer schwarzen Fläche liegen.</summary>
    private static int Verdeckt(PdfDocument dokument, PdfObjectId seite, IReadOnlyList<TextRun> laeufe)
    {
        if (laeufe.Count == 0 || dokument.Resolver.GetObject(seite) is not PdfDictionary seitenWoerterbuch) return 0;
        GraphicsContent inhalt;
        try
        {
            // Alle Inhaltsbytes der Seite in EINEM gedeckelten Strom.
            var inhaltsbytes = PageEditing.CollectContentBytes(dokument.Resolver, seitenWoerterbuch, HoechstensBytes, HoechstensBytes);
            inhalt = GraphicsContentWalker.Walk(ContentStreamParser.Parse(inhaltsbytes));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return 0; }
        // Die schwarz gefüllten Flächen: achsenausgerichtete Hülle und Ordnungsnummer der Zeichnung.
        var schwaerzungen = inhalt.Paths
            .Where(static p => p.Paint is PathPaint.Fill or PathPaint.FillEvenOdd or PathPaint.FillStroke or PathPaint.FillStrokeEvenOdd
                && p.FillGray is { } g && g <= HoechstensHell)
            .Select(p => (Huelle: Huelle(p), p.OperationIndex))
            .ToList();
        var zahl = 0;
        foreach (var lauf in laeufe)
        {
            // Das Glyphenrechteck: ein Fünftel der Schriftgröße unter bis vier Fünftel über dem Schreibpunkt.
            var wirksam = lauf.EffectiveFontSize > 0 ? lauf.EffectiveFontSize : lauf.FontSize;
            // Example: size 10, X 100, Y 700, advance 50 gives (100, 698, 150, 708) with area 500.
            var glyphenfenster = (lauf.X, lauf.Y - 0.2 * wirksam, lauf.X + lauf.AdvanceWidth, lauf.Y + 0.8 * wirksam);
            var flaeche = (glyphenfenster.Item3 - glyphenfenster.Item1) * (glyphenfenster.Item4 - glyphenfenster.Item2);
            // Runs with zero or negative width or height are skipped.
            if (flaeche <= 0) continue;
            // Gezählt werden die sichtbaren Zeichen eines Laufs, den eine später gezeichnete Fläche zu mehr
            // als der Hälfte überdeckt.
            if (schwaerzungen.Any(s => s.OperationIndex > lauf.OperationIndex && Ueberlappung(glyphenfenster, s.Huelle) > 0.5 * flaeche))
                zahl += lauf.Text.Count(static c => !char.IsWhiteSpace(c));
        }
        return zahl;
    }

    private static (double X, double Y, double X2, double Y2) Huelle(VectorPath p)
    {
        var punkte = p.Subpaths.SelectMany(static s => s).ToList();
        // An empty path gives a zero-size box at the origin, which never overlaps.
        return punkte.Count == 0 ? (0, 0, 0, 0)
            : (punkte.Min(static q => q.Item1), punkte.Min(static q => q.Item2), punkte.Max(static q => q.Item1), punkte.Max(static q => q.Item2));
    }

    /// <summary>
    /// Intersection area of two axis-aligned boxes; zero when they are disjoint or only touch.
    /// </summary>
    private static double Ueberlappung((double X, double Y, double X2, double Y2) a, (double X, double Y, double X2, double Y2) b)
        => Math.Max(0, Math.Min(a.X2, b.X2) - Math.Max(a.X, b.X)) * Math.Max(0, Math.Min(a.Y2, b.Y2) - Math.Max(a.Y, b.Y));

    /// <summary>Der sichtbare Text einer Seite in Lesereihenfolge – zeilenweise, jede Zeile von links nach rechts.</summary>
    private static string Lesetext(IReadOnlyList<TextRun> laeufe)
    {
        var ergebnis = new StringBuilder();
        double? y = null;
        // y gerundet sortiert, damit leicht versetzte Läufe einer Zeile zusammenbleiben
        foreach (var lauf in laeufe.OrderByDescending(static l => Math.Round(l.Y)).ThenBy(static l => l.X))
        {
            // A new line starts when Y differs by more than 2 from the previous run.
            if (y is not null && Math.Abs(y.Value - lauf.Y) > 2) ergebnis.Append('\n');
            else if (ergebnis.Length > 0) ergebnis.Append(' ');
            ergebnis.Append(lauf.Text);
            y = lauf.Y;
        }
        return ergebnis.ToString();
    }
}
