namespace Wellavik.PDFTools.Idml;

/// <summary>Einzelner Befund beim Lesen eines IDML-Pakets.</summary>
public sealed record IdmlFinding(IdmlFindingSeverity Severity, string Code, string Message);

/// <summary>Die Befunde eines IDML-Leseschritts in der Reihenfolge ihres Auftretens.</summary>
public sealed class IdmlReadReport
{
    private readonly List<IdmlFinding> _findings = [];

    public IReadOnlyList<IdmlFinding> Findings => _findings;

    public void Add(IdmlFindingSeverity severity, string code, string message)
    {
        _findings.Add(new IdmlFinding(severity, code, message));
    }
}

/// <summary>Ein Pfadpunkt mit Anker und den beiden Richtungspunkten.</summary>
public sealed record IdmlPathPoint((double X, double Y) Anchor, (double X, double Y) Left, (double X, double Y) Right)
{
    /// <summary>Ein Richtungspunkt liegt neben dem Anker, die Kante ist also gekruemmt.</summary>
    public bool IsCurved => Left != Anchor || Right != Anchor;
}

/// <summary>Ein Seitenelement (Rahmen, Form, Linie oder Gruppe) eines Druckbogens.</summary>
public sealed class IdmlPageItem(IdmlItemKind kind, string self)
{
    public IdmlItemKind Kind { get; } = kind;
    public string Self { get; } = self;
    public string? ParentStory { get; set; }
    public string? PreviousTextFrame { get; set; }
    public string? NextTextFrame { get; set; }
    public string? FillColor { get; set; }
    public string? StrokeColor { get; set; }
    public double StrokeWeight { get; set; }
    public string? ItemLayer { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>Deckkraft 0 bis 1; ohne Angabe voll.</summary>
    public double Opacity { get; set; } = 1;
    public IdmlDropShadow? DropShadow { get; set; }
    public string? ObjectStyle { get; set; }
    public IdmlTextWrap? TextWrap { get; set; }
    /// <summary>Die sechs Werte der Elementtransformation; ohne Angabe die Einheitsmatrix.</summary>
    public double[] ItemTransform { get; set; } = [1, 0, 0, 1, 0, 0];
    public int TextColumnCount { get; set; } = 1;
    public string? AnchoredPosition { get; set; }
    public string? ImageSelf { get; set; }
    public ReadOnlyMemory<byte> ImageBytes { get; set; }
    public string? LinkUri { get; set; }
    public bool PathOpen { get; set; }
    public List<(double X, double Y)> PathPoints { get; } = [];
    public List<IdmlPathPoint> PathPointsFull { get; } = [];
    public List<IdmlPageItem> Children { get; } = [];
    /// <summary>Die Textstelle eines verankerten Elements in seiner Story.</summary>
    public int AnchorOffset { get; set; }
}

/// <summary>Eine Seite eines Druckbogens.</summary>
public sealed class IdmlPage(string self)
{
    public string Self { get; } = self;
    public string? Name { get; set; }
    public string? AppliedMaster { get; set; }
    public List<string> OverrideList { get; } = [];
    /// <summary>Oben, links, unten, rechts; ohne Angabe alle 0.</summary>
    public double[] GeometricBounds { get; set; } = [0, 0, 0, 0];
    public double[] ItemTransform { get; set; } = [1, 0, 0, 1, 0, 0];
    public (double Top, double Bottom, double Left, double Right) Margins { get; set; }
    public int ColumnCount { get; set; } = 1;
    public double Width => GeometricBounds[3] - GeometricBounds[1];
    public double Height => GeometricBounds[2] - GeometricBounds[0];
}

/// <summary>Ein Druckbogen oder eine Musterseite.</summary>
public sealed class IdmlSpread(string self)
{
    public string Self { get; } = self;
    public string? MasterName { get; set; }
    public bool IsMaster { get; set; }
    public List<IdmlPage> Pages { get; } = [];
    public List<IdmlPageItem> Items { get; } = [];
}

/// <summary>Der gelesene Inhalt eines IDML-Pakets.</summary>
public sealed class IdmlPackage
{
    public Dictionary<string, IdmlSwatch> Swatches { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, IdmlGradient> Gradients { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, IdmlStyle> ParagraphStyles { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, IdmlStyle> CharacterStyles { get; } = new(StringComparer.Ordinal);
    public List<IdmlLayer> Layers { get; } = [];
    public List<IdmlCondition> Conditions { get; } = [];
    public Dictionary<string, IdmlStory> Stories { get; } = new(StringComparer.Ordinal);
    public List<IdmlSpread> Spreads { get; } = [];
    public List<IdmlSpread> MasterSpreads { get; } = [];
    public List<IdmlXmlTag> XmlTags { get; } = [];
    public IdmlXmlElement? XmlRoot { get; set; }
    public HashSet<string> XmlTaggedStories { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Die Merkmale eines Absatz- oder Zeichenformats samt seiner Basisformate; die Merkmale des
    /// Formats selbst gehen denen seiner Basis vor. Ein unbekanntes Format gibt keine Merkmale.
    /// </summary>
    public IReadOnlyDictionary<string, string> ResolveStyle(string self, bool character)
    {
        var formate = character ? CharacterStyles : ParagraphStyles;
        var kette = new List<IdmlStyle>();
        var besucht = new HashSet<string>(StringComparer.Ordinal);
        for (string? name = self; name != null && besucht.Add(name) && formate.TryGetValue(name, out IdmlStyle? stil); name = stil.BasedOn)
        {
            kette.Add(stil);
        }

        var merkmale = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = kette.Count - 1; i >= 0; i--)
        {
            foreach (var (schluessel, wert) in kette[i].Attributes)
            {
                merkmale[schluessel] = wert;
            }
        }
        return merkmale;
    }
}

/// <summary>Ergebnis einer IDML-zu-Kdoc-Konvertierung.</summary>
public sealed record IdmlToKdocResult(AlnoTo.Layout.Kdoc.KdocDocument Kdoc, IdmlKdocReport Report);

/// <summary>Ergebnis einer IDML-zu-PDF-Konvertierung.</summary>
public sealed record IdmlToPdfResult(byte[] Pdf, IdmlReadReport Report);
