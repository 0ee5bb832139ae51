/*
 * Groups findings by code: the first `Add` for a code fixes its message and its place in the
 * output order, and later calls only raise the severity and bump the count. Up to `MaxStellen`
 * distinct location strings are kept per code, and `Findings` appends them to the message. Missing
 * resources go into a separate list, de-duplicated by kind and reference.
 */
namespace AlnoTo.Html;

public sealed record HtmlFinding(HtmlFindingSeverity Severity, string Code, string Message, int Count);

public sealed class HtmlFindingCollector
{
    /// <summary>
    /// This caps only the stored locations. The count keeps rising, and `Findings` then adds the
    /// overall total.
    /// </summary>
    public const int MaxStellen = 10;

    public void AddResource(HtmlResourceKind kind, string reference, HtmlMissingReason reason)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return;
        // A repeated (kind, reference) pair is ignored, so the first reason reported for a
        // resource is the one kept.
        if (this._seenResources.Add((kind, reference)))
            this._resources.Add(new HtmlMissingResource(kind, reference, reason));
    }

    public void Add(HtmlFindingSeverity severity, string code, string message, string? stelle = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);

        // The location is stored before the merge below. A call without a location still raises
        // the count, so the count can exceed the number of locations.
        if (!string.IsNullOrWhiteSpace(stelle))
        {
            if (!this._stellen.TryGetValue(code, out List<string>? stellen))
                this._stellen[code] = stellen = [];
            if (stellen.Count < MaxStellen && !stellen.Contains(stelle, StringComparer.Ordinal))
                stellen.Add(stelle);
        }

        if (this._byCode.TryGetValue(code, out (HtmlFindingSeverity Severity, string Message, int Count) finding))
        {
            // The severity with the larger underlying enum value wins, while the first message is
            // kept.
            HtmlFindingSeverity higher = (HtmlFindingSeverity)Math.Max((int)finding.Severity, (int)severity);
            this._byCode[code] = (higher, finding.Message, finding.Count + 1);
            return;
        }

        this._byCode[code] = (severity, message, 1);
        this._order.Add(code);
    }

    public List<HtmlFinding> Findings()
    {
        List<HtmlFinding> result = new(this._order.Count);
        foreach (string code in this._order)
        {
            (HtmlFindingSeverity severity, string message, int count) = this._byCode[code];
            string text = message;
            if (this._stellen.TryGetValue(code, out List<string>? stellen) && stellen.Count > 0)
            {
                // With count 12 and ten stored locations, the output is "msg Stelle(n): a; …; j
                // (insgesamt 12x)." When every occurrence has its own stored location, the total
                // is left out.
                text += " Stelle(n): " + string.Join("; ", stellen) + (count > stellen.Count ? $" (insgesamt {count}x)" : string.Empty) + ".";
            }

            result.Add(new HtmlFinding(severity, code, text, count));
        }

        return result;
    }

    public IReadOnlyList<HtmlMissingResource> MissingResources
    {
        get
        {
            return this._resources;
        }
    }

    private readonly Dictionary<string, (HtmlFindingSeverity Severity, string Message, int Count)> _byCode = new(StringComparer.Ordinal);
    private readonly List<string> _order = [];
    private readonly Dictionary<string, List<string>> _stellen = new(StringComparer.Ordinal);
    private readonly List<HtmlMissingResource> _resources = [];
    private readonly HashSet<(HtmlResourceKind Kind, string Reference)> _seenResources = [];
}
