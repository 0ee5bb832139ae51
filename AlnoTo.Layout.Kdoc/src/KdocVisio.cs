using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Visio-Angaben einer Form.</summary>
public sealed class KdocVisioInfo {
    /// <summary>ID der Form.</summary>
    public string ShapeId { get; set; }
    /// <summary>Nummer der Geometrie.</summary>
    public int GeometryIndex { get; set; }
    /// <summary>ID des Masters.</summary>
    public string MasterId { get; set; }
    /// <summary>Name des Masters.</summary>
    public string MasterName { get; set; }
    /// <summary>Anschlussstellen einer Form.</summary>
    public List<VisioConnectionPoint> ConnectionPoints { get; } = [];
    /// <summary>Felder einer Form.</summary>
    public List<VisioTextField> Fields { get; } = [];
    /// <summary>Verbindung eines Verbinders.</summary>
    public VisioConnectorLink Connector { get; set; }
    /// <summary>Formdaten einer Form.</summary>
    public List<VisioShapeDatum> ShapeData { get; } = [];
    /// <summary>Links einer Form.</summary>
    public List<VisioHyperlink> Hyperlinks { get; } = [];
    /// <summary>Farbplan einer Form.</summary>
    public VisioThemeReference Theme { get; set; }
    /// <summary>Spiegelung einer Form.</summary>
    public VisioReflection Reflection { get; set; }
    /// <summary>Tiefe einer Form.</summary>
    public VisioExtrusion Extrusion { get; set; }
}

/// <summary>Visio-Angaben einer Seite.</summary>
public sealed class KdocVisioPageInfo {
    /// <summary>Ebenen der Seite.</summary>
    public List<VisioLayerInfo> Layers { get; } = [];
}

/// <summary>Strategie einer Objektart mit eigener Fachsicht.</summary>
/// <remarks>
/// Will deine Objektart eine eigene fachliche Fassung, so leitest du von dieser
/// Klasse ab. Die Klasse meldet sich mit <see cref="KdocObjektarten.Melde"/> an.
/// </remarks>
public abstract class KdocObjektart {
    /// <summary>Name der Objektart.</summary>
    public abstract string Name { get; }

    /// <summary>Erkennt ein Formobjekt des Layouts.</summary>
    /// <param name="quelle">Formobjekt.</param>
    public abstract bool Erkennt(LayoutObject quelle);

    /// <summary>Erzeugt die fachliche Fassung.</summary>
    /// <param name="quelle">Formobjekt.</param>
    /// <param name="dto">Fachliche Fassung.</param>
    /// <param name="kontext">Gemeinsames für das Umschreiben.</param>
    public abstract bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext);

    /// <summary>Erzeugt die herausgehende JSON.</summary>
    /// <param name="writer">Datenstrom.</param>
    /// <param name="obj">Fachliche Fassung.</param>
    public abstract void Schreibe(System.Text.Json.Utf8JsonWriter writer, KdocObject obj);

    /// <summary>Liest die hereinkommende JSON.</summary>
    /// <param name="node">JSON.</param>
    /// <param name="obj">Fachliche Fassung.</param>
    /// <param name="tiefe">Gezählte Ebene.</param>
    public abstract void Lies(KdocJson node, KdocObject obj, int tiefe);

    /// <summary>Erzeugt das Formobjekt des Layouts.</summary>
    /// <param name="dto">Fachliche Fassung.</param>
    /// <param name="kontext">Gemeinsames für das Umschreiben.</param>
    public abstract LayoutObject ZuLayout(KdocObject dto, KdocZuLayout kontext);

    /// <summary>Nennt die Dateien der Verpackung.</summary>
    /// <param name="quelle">Formobjekt.</param>
    public virtual IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle) => [];

    /// <summary>Besagt, ob die Objektart ihre Größe selbst bestimmt.</summary>
    /// <param name="dto">Fachliche Fassung.</param>
    public virtual bool BestimmtGroesseSelbst(KdocObject dto) => false;

    /// <summary>Prüft die fachliche Fassung.</summary>
    /// <param name="obj">Fachliche Fassung.</param>
    /// <param name="kontext">Gemeinsames für die Prüfung.</param>
    public virtual void Pruefe(KdocObject obj, KdocPruefKontext kontext) { }
}

/// <summary>Gemeinsames für das Umschreiben in die fachliche Fassung.</summary>
/// <param name="Report">Bisheriger Bericht.</param>
/// <param name="Part">Teil der Zeichnung.</param>
/// <param name="Path">Pfad des Objekts.</param>
/// <param name="Depth">Gezählte Ebene.</param>
public sealed record KdocAusLayout(KdocValidationReport Report, string Part, string Path, int Depth) {
    /// <summary>Prüft die Grenzen der Verschachtelung.</summary>
    /// <param name="teile">Anzahl der Teile.</param>
    public bool Grenze(int teile) => KdocConverter.CheckLimit(Report, Part, Path, Depth, teile);
}

/// <summary>Gemeinsames für das Schreiben aus der fachlichen Fassung.</summary>
/// <param name="Resources">Zugriff auf die Dateien der Verpackung.</param>
/// <param name="Report">Bisheriger Bericht.</param>
/// <param name="Part">Teil der Zeichnung.</param>
/// <param name="ItemName">Name des Formobjekts.</param>
/// <param name="Layout">Arbeitsfläche.</param>
public sealed record KdocZuLayout(Func<string, ReadOnlyMemory<byte>?> Resources, KdocValidationReport Report,
    string Part, string ItemName, LayoutDocument Layout) {
    /// <summary>Ortsangabe des Formobjekts für Meldungen.</summary>
    public string Where => KdocConverter.Where(ItemName);

    /// <summary>Lädt die Ressource zu einer Quelle.</summary>
    /// <param name="source">Quelle.</param>
    /// <param name="art">Beschreibung.</param>
    public ReadOnlyMemory<byte>? LadeRessource(string source, string art) =>
        KdocConverter.LoadResource(source, art, Resources, Report, Part, ItemName);
}

/// <summary>Gemeinsames für das Prüfen der fachlichen Fassung.</summary>
/// <param name="Report">Bisheriger Bericht.</param>
/// <param name="Part">Teil der Zeichnung.</param>
/// <param name="Path">Pfad des Objekts.</param>
/// <param name="Context">Umgebung des Objekts.</param>
public sealed record KdocPruefKontext(KdocValidationReport Report, string Part, string Path,
    KdocValidator.ObjectContext Context);

/// <summary>Sammelt die angemeldeten Objektarten.</summary>
public static class KdocObjektarten {
    static readonly Lock Sperre = new();
    /// <summary>
    /// Both collections start empty and are only ever swapped for new instances inside Melde.
    /// </summary>
    static KdocObjektart[] liste = [];
    static Dictionary<string, KdocObjektart> nachName
        = new(StringComparer.Ordinal);

    /// <summary>Meldet eine Objektart an.</summary>
    /// <param name="art">Objektart.</param>
    public static void Melde(KdocObjektart art) {
        // The check comes before the lock, so a null never reaches art.Name.
        ArgumentNullException.ThrowIfNull(art);
        // The lock only serializes registrations. Readers never take it and rely on each
        // collection being replaced as a whole.
        using var sperre = Sperre.EnterScope();
        // Names are compared ordinally, so two names that differ only in case count as two
        // different kinds.
        if(nachName.TryGetValue(art.Name, out var vorhandene)) {
            // Registering the same instance again does nothing. A different instance under a name
            // already taken throws and leaves both collections unchanged.
            if(ReferenceEquals(vorhandene, art)) return;
            throw new InvalidOperationException(
                $"Die .kdoc-Objektart '{art.Name}' ist schon angemeldet.");
        }
        // The map is never changed in place but replaced by a copy that keeps ordinal comparison,
        // so ZuName can read it without the lock and always sees a complete map.
        nachName = new(nachName, StringComparer.Ordinal) { [art.Name] = art };
        // The new array is filled before it is published, so Namen and ZuLayout go over a snapshot
        // that later registrations leave unchanged.
        KdocObjektart[] neu = [.. liste, art];
        liste = neu;
    }

    /// <summary>Nennt die angemeldeten Namen.</summary>
    public static IEnumerable<string> Namen => liste.Select(a => a.Name);

    /// <summary>Sucht die Objektart zu einem Namen.</summary>
    /// <param name="name">Name.</param>
    public static KdocObjektart? ZuName(string? name) =>
        name is not null && nachName.TryGetValue(name, out var a) ? a : null;

    /// <summary>Sucht die Objektart zu einer fachlichen Fassung.</summary>
    /// <param name="obj">Fachliche Fassung.</param>
    public static KdocObjektart? ZuObjekt(KdocObject obj) =>
        obj.Kind != KdocObjectKind.Erweiterung ? null : ZuName(obj.ArtName);

    /// <summary>Erkennt die Objektart eines Formobjekts.</summary>
    /// <param name="quelle">Formobjekt.</param>
    public static KdocObjektart? ZuLayout(LayoutObject quelle) {
        // Kinds are tried in registration order and the first whose Erkennt returns true wins, so
        // an earlier kind takes precedence over a later one that recognizes the same object. An
        // empty registry yields null.
        foreach(var art in liste) if(art.Erkennt(quelle)) return art;
        return null;
    }
}
