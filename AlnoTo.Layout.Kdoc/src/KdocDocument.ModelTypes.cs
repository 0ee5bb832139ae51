using System.Collections.Generic;

using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Eine Änderungsmarkierung am Flow — Einfüge- oder Löschnachweis mit Autor und Zeitpunkt.</summary>
public sealed record KdocFlowRevision(string Id, KdocFlowAnchor Anchor, FlowRevisionKind Kind, string Text,
    string Author, string Timestamp);

/// <summary>Ein benanntes Bedingungs-Flag, unter dem ein Flow-Element mitgesetzt wird.</summary>
public sealed record KdocTextCondition(string Name, bool Visible);

/// <summary>
/// Zeilennummerierung eines Abschnitts mit Start, Intervall, Stil und Breite des Ziffernstreifens.
/// </summary>
public sealed class KdocLineNumbering
{
    /// <summary>Neubeginn der Zaehlung auf jeder Seite anstelle der fortlaufenden Zaehlung.</summary>
    public bool RestartEachPage { get; set; }

    /// <summary>Nummer der ersten gezaehlten Zeile.</summary>
    public int Start { get; set; } = 1;

    /// <summary>Numeriert jede Zeile (Standard) — 5 bedeutet nur jede fuenfte.</summary>
    public int Interval { get; set; } = 1;

    /// <summary>Stil der Ziffern, optional.</summary>
    public TextStyle? Style { get; set; }

    /// <summary>Breite des Ziffernstreifens in Punkt.</summary>
    public double Gutter { get; set; } = 8;
}

/// <summary>
/// Eine OutputIntent — die Druckbedingung einer PDF/X-Datei.
/// </summary>
public sealed class KdocOutputIntent
{
    /// <summary>Der Conditions-Name, z. B. "FOGRA39".</summary>
    public string ConditionIdentifier { get; set; } = string.Empty;

    /// <summary>Der lange Name der Bedingung, optional.</summary>
    public string? Condition { get; set; }

    /// <summary>Das Register des Bezeichners, z. B. "http://www.color.org".</summary>
    public string? RegistryName { get; set; }

    /// <summary>Der Hinweis zur Bedingung zu Farbbereich und Kalibrierung, optional.</summary>
    public string? Info { get; set; }

    /// <summary>Anzahl der Komponenten des ICC-Profils, optional (4 meint CMYK).</summary>
    public int? IccComponents { get; set; }

    /// <summary>Das ICC-Profil, optional.</summary>
    public string? IccProfile { get; set; }

    /// <summary>
    /// Verweis auf ein externes Profil (/DestOutputProfileRef), optional.
    /// </summary>
    public string? ExternalUrl { get; set; }

    /// <summary>
    /// Optionale Pruefsumme zu <see cref="ExternalUrl"/>.
    /// </summary>
    public string? ExternalChecksum { get; set; }

    /// <summary>
    /// Name des externen Profils, optional.
    /// </summary>
    public string? ExternalProfileName { get; set; }
}

/// <summary>
/// Eine Stanz- oder Rilllinie auf einer Seite. <see cref="ColorantName"/> ist der Separationsname
/// (üblich <c>Cutter</c>). <see cref="Close"/> schließt die Linie zum geschlossenen Umriss,
/// <see cref="IsRectangle"/> deklariert die Punkte als Rechteck.
/// </summary>
public sealed class KdocDieLine
{
    /// <summary>Der Separationsname, üblich <c>Cutter</c> — neutral durchgereicht.</summary>
    public string ColorantName { get; set; } = string.Empty;

    /// <summary>Die Art der Linie.</summary>
    public DieLineKind Kind { get; set; }

    /// <summary>Die Längeneinheit der Koordinaten.</summary>
    public LengthUnit Unit { get; set; } = LengthUnit.Points;

    /// <summary>Strichmuster in Punkt, optional.</summary>
    public IReadOnlyList<double>? DashPattern { get; set; }

    /// <summary>Die Linienstärke in Punkt.</summary>
    public double LineWidth { get; set; } = .25;

    /// <summary>CMYK-Werte für die Vorschau, optional.</summary>
    public IReadOnlyList<double>? PreviewCmyk { get; set; }

    /// <summary>Die Koordinaten der Linie auf der Seite.</summary>
    public IReadOnlyList<double> Points { get; set; } = [];

    /// <summary>Standard: überdrucken.</summary>
    public bool Overprint { get; set; } = true;

    /// <summary>Optionaler Name der Ebene, auf der die Linie liegt.</summary>
    public string? LayerName { get; set; }

    /// <summary>Schließt die Linie zum geschlossenen Umriss.</summary>
    public bool Close { get; set; }

    /// <summary>Deklariert die Punkte als Eckpaar eines Rechtecks.</summary>
    public bool IsRectangle { get; set; }
}

/// <summary>Ein Lesezeichen mit optionalem Seitenziel, X/Y und Kindern.</summary>
public sealed record KdocOutlineItem(string Title, int Page, double X, double Y, bool Open,
    IReadOnlyList<KdocOutlineItem> Children);

/// <summary>Ein Nummerierungs-Override: ab der Seite wird mit Stil und Start fortgesetzt.</summary>
public sealed record KdocPageLabel(int Page, PageLabelStyle Style, string Prefix, int StartNumber);

/// <summary>Die Öffnungsansicht: Seite und optional Fensterlage X/Y.</summary>
public sealed record KdocOpenAction(int Page, double X, double Y);

/// <summary>Der Textumfluss eines Objekts mit Modus, Seite und Abständen.</summary>
public sealed record KdocTextWrap(TextWrapMode Mode, TextWrapSide Side, double InsetLeft, double InsetRight,
    double InsetTop, double InsetBottom);
