namespace Wellavik.PDFTools.Forms;

/// <summary>
///     Wie ein Feld einer XFA-Vorlage an den Datensatz gebunden ist: Pfad unter
///     der Datenwurzel, Art der Bindung, erlaubte Werte und die Werte je
///     Knopfname.
/// </summary>
internal sealed record XfaBindung(
    string Name,
    IReadOnlyList<string> Pfad,
    XfaBindungsArt Art,
    IReadOnlyList<string> Werte,
    IReadOnlyDictionary<string, string> KnopfWerte);
