namespace AlnoTo.Office;

/// <summary>Eine Beziehung aus einer <c>_rels</c>-Datei eines OPC-Pakets.</summary>
/// <param name="Id">Die Kennung (<c>Id</c>).</param>
/// <param name="Typ">Der Beziehungstyp (<c>Type</c>), leer, wo er fehlt.</param>
/// <param name="Ziel">Das Ziel (<c>Target</c>), wie es in der Datei steht.</param>
/// <param name="Extern">Ob das Ziel außerhalb des Pakets liegt (<c>TargetMode="External"</c>).</param>
public sealed record OpcBeziehung(string Id, string Typ, string Ziel, bool Extern)
{
    /// <summary>Der Paketpfad des Ziels, relativ zu <paramref name="basisVerzeichnis"/> aufgelöst; ein
    /// externes Ziel bleibt, wie es ist.</summary>
    public string AufgeloestIn(string basisVerzeichnis) => Extern ? Ziel : OpcPaket.LoeseZiel(basisVerzeichnis, Ziel);
}
