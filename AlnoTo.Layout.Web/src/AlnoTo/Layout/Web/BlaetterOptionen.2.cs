namespace AlnoTo.Layout.Web;

/// <summary>Was die Blätter-Ausgabe mitliefert und wie sie sich zeigt.</summary>
/// <param name="Titel">Der Dokumenttitel (Lesezeichen u. a.).</param>
/// <param name="Sprache">BCP-47-Sprache des Textes.</param>
/// <param name="Doppelseiten">Gegenüberstehende Seiten bei genügend Platz.</param>
/// <param name="TitelseiteEinzeln">Die erste (Titel-)Seite steht allein, die folgenden paarweise.</param>
/// <param name="Vorschaubilder">Vorschaubilder mitliefern (deaktivieren spart Speicher bei langen Dokumenten).</param>
/// <param name="ExterneVerweiseInNeuemFenster">Verweise auf andere Dokumente öffnen in einem neuen Reiter bzw. Programmfenster.</param>
public sealed record BlaetterOptionen
{
    /// <summary>
    /// Used as the document title whenever no other title is set.
    /// </summary>
    public string Titel { get; init; } = "Katalog";

    public string Sprache { get; init; } = "de";

    /// <summary>
    /// Off by default. The script only pairs pages while main carries the doppelt class and is laid
    /// out as a grid, so narrow screens and print stay single.
    /// </summary>
    public bool Doppelseiten { get; init; }

    public bool TitelseiteEinzeln { get; init; } = true;

    public bool Vorschaubilder { get; init; } = true;

    public bool ExterneVerweiseInNeuemFenster { get; init; } = true;
}
