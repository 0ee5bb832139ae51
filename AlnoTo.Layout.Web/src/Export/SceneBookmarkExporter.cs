using System.Globalization;
using System.Text;
using AlnoTo.Layout;
using Strings;

namespace Export;

/// <summary>
/// Sammelt für den Export einer Szenenfolge die Lesezeichen samt Sprungzielen, die Bilder, die
/// eingebetteten Schriften und die Warnungen.
/// </summary>
internal sealed class SceneBookmarkExporter
{
    private readonly DestinationRegistry sprungziele;
    private readonly IReadOnlyList<SzenenLesezeichen> lesezeichenListe;
    /// <summary>
    /// Reference equality gives each bookmark object its own anchor, even when two bookmarks
    /// compare equal. GetLabel throws for a bookmark that the constructor's walk never reached.
    /// </summary>
    private readonly Dictionary<SzenenLesezeichen, string> anker = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<int, List<(string Id, double X, double Y)>> zieleJeSeite = [];
    private readonly ImageAssetCache bilder = new();
    private readonly FontEmbedder schriften = new();
    private readonly SortedDictionary<string, int> warnungen = new(StringComparer.Ordinal);

    /// <summary>
    /// Bereitet die Szenenfolge auf den Export vor; <paramref name="mitSeitenverweis"/> schaltet ein,
    /// dass aufgelöste Sprungziele den Verweis auf ihre Seite tragen.
    /// </summary>
    /// <param name="werte">Die Folge der Seitenszenen, in Reihenfolge.</param>
    /// <param name="mitSeitenverweis">Sprungziele mit Seitenverweis.</param>
    internal SceneBookmarkExporter(IReadOnlyList<Seitenszene> werte, bool mitSeitenverweis)
    {
        sprungziele = new(werte, mitSeitenverweis);
        // Only a SzenenFolge carries bookmarks. Any other list yields no bookmarks, anchors or
        // page links, but its destinations are still registered.
        IReadOnlyList<SzenenLesezeichen> lesezeichen = werte is SzenenFolge folge ? folge.Lesezeichen : [];
        lesezeichenListe = lesezeichen;
        Seitensprungziele(lesezeichen);
    }

    /// <summary>Gesammelte Bilder.</summary>
    internal ImageAssetCache GetObjectIds() => bilder;

    /// <summary>Eingebettete Schriften.</summary>
    internal FontEmbedder GetFontEmbedder() => schriften;

    /// <summary>Verzeichnis der Sprungziele.</summary>
    internal DestinationRegistry GetRegistry() => sprungziele;

    /// <summary>Gezählte Warnungen, nach ihrem Text geordnet.</summary>
    internal SortedDictionary<string, int> GetWarningCounts() => warnungen;

    /// <summary>Lesezeichen der Szenenfolge.</summary>
    internal IReadOnlyList<SzenenLesezeichen> GetBookmarks() => lesezeichenListe;

    /// <summary>
    /// Anker der Lesezeichen auf der jeweiligen Seite samt ihrer Position.
    /// </summary>
    internal IReadOnlyList<(string Id, double X, double Y)> GetLinks(int seite)
    {
        // A page without bookmarks gets an empty list. Otherwise the caller receives the stored
        // list itself.
        return zieleJeSeite.TryGetValue(seite, out List<(string, double, double)>? ziele) ? ziele : [];
    }

    /// <summary>Anker eines eingetragenen Lesezeichens.</summary>
    internal string GetLabel(SzenenLesezeichen ziel) => anker[ziel];

    /// <summary>
    /// Schreibt die verschachtelte Liste der Lesezeichen; <paramref name="ziel"/> liefert das
    /// Sprungziel je Lesezeichen.
    /// </summary>
    internal void WriteBookmarks(StringBuilder quelle, Func<SzenenLesezeichen, string> ziel)
    {
        WriteBookmarks(quelle, lesezeichenListe, ziel);
    }

    /// <summary>
    /// Schreibt Bilder und Schriften in die Ergebnissammlung und zählt unaufgelöste Sprungziele als
    /// Warnungen; liefert <c>false</c>, wenn es keine Schriften einzubetten gibt.
    /// </summary>
    internal bool WriteResources(IDictionary<string, byte[]> quelle)
    {
        foreach ((string name, byte[] daten) in GetObjectIds().Files)
        {
            quelle[name] = daten;
        }
        // Images and unresolved-name warnings are always written. A false result only means there
        // were no fonts.
        GetRegistry().AddReferencedNames(GetWarningCounts());
        return GetFontEmbedder().WriteFontResources(quelle, GetWarningCounts());
    }

    /// <summary>
    /// Warnungen, bei mehrfachem Auftreten mit ihrer Anzahl.
    /// </summary>
    internal IReadOnlyList<string> GetWarnings()
    {
        List<string> eb = [];
        // A warning counted once shows only its text. One counted 3 times becomes "text [3×]", in
        // ordinal order of the text.
        eb.AddRange(GetWarningCounts().Select(k => k.Value == 1 ? k.Key : $"{k.Key} [{k.Value}×]"));
        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(eb);
    }

    private static void WriteBookmarks(StringBuilder quelle, IReadOnlyList<SzenenLesezeichen> werte,
        Func<SzenenLesezeichen, string> ziel)
    {
        quelle.Append(StringTable.GetString141());
        foreach (SzenenLesezeichen lesezeichen in werte)
        {
            quelle.Append(StringTable.GetString142())
                .Append(MarkupFormat.EscapeAttribute(ziel(lesezeichen))).Append(StringTable.GetString88())
                .Append(MarkupFormat.EscapeXml(lesezeichen.Titel)).Append(StringTable.GetString192());
            // A nested list is written only for bookmarks that have children, so no empty inner
            // list appears.
            if (lesezeichen.Kinder.Count > 0)
            {
                WriteBookmarks(quelle, lesezeichen.Kinder, ziel);
            }
            quelle.Append(StringTable.GetString193());
        }
        quelle.Append(StringTable.GetString144());
    }

    private void Seitensprungziele(IReadOnlyList<SzenenLesezeichen> werte)
    {
        foreach (SzenenLesezeichen lesezeichen in werte)
        {
            // The number is taken before the insert, so anchors run 1, 2, 3 in walk order. A
            // parent with two children gets prefix+"1", and the children get prefix+"2" and
            // prefix+"3".
            var ziel = StringTable.GetString194() + (anker.Count + 1).ToString(CultureInfo.InvariantCulture);
            anker[lesezeichen] = ziel;
            if (!zieleJeSeite.TryGetValue(lesezeichen.Seite, out List<(string, double, double)>? gruppe))
            {
                zieleJeSeite[lesezeichen.Seite] = gruppe = [];
            }
            gruppe.Add((ziel, lesezeichen.X, lesezeichen.Oben));
            // Children are walked after their parent is entered, so numbering is depth-first
            // pre-order. Nesting depth is limited only by the call stack.
            Seitensprungziele(lesezeichen.Kinder);
        }
    }
}
