using App.Strings;

namespace AlnoTo.Html;

/// <summary>
/// Sammelt Befunde und fehlende Ressourcen waehrend einer Textteil-Analyse und Extraktion.
/// </summary>
public sealed class HtmlFindingCollector
{
    /// <summary>
    /// Maximale Anzahl protokollierter Fundstellen je Befundcode.
    /// </summary>
    public const int MaxStellen = 10;

    // Schwere, Meldung und Anzahl je Befundcode.
    private readonly Dictionary<string, (HtmlFindingSeverity Severity, string Message, int Count)> entries =
        new(StringComparer.Ordinal);
    // Einfuegereihenfolge der Codes, damit die Liste deterministisch ist.
    private readonly List<string> order = [];
    // Fundstellen je Code in Einfuegereihenfolge, hoechstens MaxStellen je Code.
    private readonly Dictionary<string, List<string>> stellenByCode =
        new(StringComparer.Ordinal);
    // Fehlende Ressourcen in stabiler Einfuegereihenfolge.
    // Schluessel sind (Kind, Referenz) statt Referenz allein: dieselbe Referenz kann
    // gleichzeitig als Bild und als Dokument-Link auftreten.
    private readonly List<HtmlMissingResource> missingResources = [];
    private readonly HashSet<(HtmlResourceKind Kind, string Reference)> missingKeys = [];

    /// <summary>Registriert eine fehlende Ressource aus der Bildextraktion.</summary>
    /// <param name="kind">Ressourcenart (Bild/Grafik oder Link/Download).</param>
    /// <param name="reference">Referenz wie im Inhaltsverzeichnis angegeben.</param>
    /// <param name="reason">Ursache des Fehlens.</param>
    public void AddResource(
        HtmlResourceKind kind,
        string reference,
        HtmlMissingReason reason)
    {
        // Blank references are dropped silently rather than listed as missing.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }

        // A duplicate (kind, reference) pair is ignored, so the first reason recorded wins.
        if (missingKeys.Add((kind, reference)))
        {
            missingResources.Add(new(kind, reference, reason));
        }
    }

    /// <summary>
    /// Registriert einen Befund. Gleicher <paramref name="code"/> mehrfach: Zaehler addiert,
    /// Schwere der starkere Wert gewinnt (maximum, nicht last-wins). Optionale
    /// <paramref name="stelle"/> wird bis zu <see cref="MaxStellen"/> pro Code
    /// protokolliert – repetierte Stellen nur einmal.
    /// </summary>
    public void Add(HtmlFindingSeverity severity, string code, string message, string? stelle = null)
    {
        // Checks run before any state changes, so a rejected call leaves the collector unchanged.
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        if (!string.IsNullOrWhiteSpace(stelle))
        {
            if (!stellenByCode.TryGetValue(code, out List<string>? stellen))
            {
                stellenByCode[code] = stellen = [];
            }

            // Locations beyond MaxStellen, or repeated ones, are not listed but still count, so
            // the count can exceed the listed locations.
            if (stellen.Count < MaxStellen && !stellen.Contains(stelle, StringComparer.Ordinal))
            {
                stellen.Add(stelle);
            }
        }

        if (entries.TryGetValue(code, out (HtmlFindingSeverity Severity, string Message, int Count) existing))
        {
            // Relies on the enum's numeric order as its rank: the higher value wins, so a later,
            // weaker call never lowers an escalated severity.
            HtmlFindingSeverity escalated = (HtmlFindingSeverity)Math.Max((int)existing.Severity, (int)severity);
            // Only the first message per code is kept; messages from later calls are dropped, but
            // each call still adds one to the count.
            entries[code] = (escalated, existing.Message, existing.Count + 1);
            return;
        }

        entries[code] = (severity, message, 1);
        order.Add(code);
    }

    /// <summary>
    /// Alle gesammelten Befunde in stabiler Einfuegereihenfolge. Sind Fundstellen
    /// protokolliert, wird die Stellenliste an die Meldung angefuegt.
    /// </summary>
    public List<HtmlFinding> Findings()
    {
        List<HtmlFinding> result = new(this.order.Count);
        foreach (string code in this.order)
        {
            (HtmlFindingSeverity severity, string baseMessage, int count) = this.entries[code];
            string message = baseMessage;
            if (this.stellenByCode.TryGetValue(code, out List<string>? stellen) && stellen.Count > 0)
            {
                // The suffix appears only when there are more findings than listed locations, e.g.
                // 14 findings with 10 locations.
                string mehr = count > stellen.Count ? $" … +{count - stellen.Count}{StringTable.GetString4306()}" : string.Empty;
                message = baseMessage + VbString.Doppelpunkt + string.Join(VbString.aGQ, stellen) + mehr + VbString.Punkt;
            }

            result.Add(new(severity, code, message, count));
        }

        return result;
    }

    /// <summary>
    /// Ressourcen, deren Textreferenz nicht auflosbar war, in stabiler
    /// Einfuegereihenfolge inklusive <see cref="HtmlMissingResource.Reason"/>.
    /// </summary>
    public IReadOnlyList<HtmlMissingResource> MissingResources
    {
        // Returns the live list, so later additions show up in a list read earlier.
        get { return this.missingResources; }
    }
}
