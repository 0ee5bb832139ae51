using System.Globalization;

namespace Wellavik.PDFTools.Fundgrube;

/// <summary>
/// Die Einstellungen der Fundgrube — aus den Umgebungsvariablen lesbar, programmatisch bindbar:
///   <c>WELLAVIK_PDFTOOLS_FUNDGRUBE</c>        „off"/„aus"/„0"/„false" = aus; sonst ein Ordnerpfad (relativ → gegen das aktuelle Verzeichnis aufgeloest); ohne Angabe → &lt;lokale Anwendungsdaten&gt;\Wellavik.PDFTools\fundgrube.
///   <c>WELLAVIK_PDFTOOLS_FUNDGRUBE_MAXBYTES</c>  ganzzahlige Obergrenze in Bytes; ohne (oder ungueltig) → 2147483648.
///   <c>WELLAVIK_PDFTOOLS_FUNDGRUBE_MAXTAGE</c>   1..n Tage; ohne (oder ungueltig) → 90.
/// </summary>
public sealed record FundgrubeEinstellungen(bool Ein, string Ordner, long MaxBytes, int MaxTage)
{
    /// <summary>Der Name des Schalters und des Ablageordners.</summary>
    public const string SchalterVariable = "WELLAVIK_PDFTOOLS_FUNDGRUBE";

    /// <summary>Der Name der Variable der Bytegrenze.</summary>
    public const string MaxBytesVariable = "WELLAVIK_PDFTOOLS_FUNDGRUBE_MAXBYTES";

    /// <summary>Der Name der Variable der Tagegrenze.</summary>
    public const string MaxTageVariable = "WELLAVIK_PDFTOOLS_FUNDGRUBE_MAXTAGE";

    /// <summary>Die Vorgabe der Bytegrenze: 2 GiB.</summary>
    public const long VorgabeMaxBytes = 2147483648L;

    /// <summary>Die Vorgabe der Tagegrenze: 90 Tage.</summary>
    public const int VorgabeMaxTage = 90;

    /// <summary>Der Name des Ablageordners unter der lokalen Anwendungsdatenwurzel (<c>…\Wellavik.PDFTools\fundgrube</c>).</summary>
    public const string Ordnername = "fundgrube";

    /// <summary>
    /// Wertet die rohen Schalterwerte aus, ohne die Umgebung zu lesen: leerer/fehlender <c>schalter</c> → Vorgabeordner, „off"/„aus"/„0"/„false" (Gross-/Kleinschreibung egal, nach Kuerzung) → aus, sonst der gegebene Ordnerpfad; der Pfad wird mit <c>Path.GetFullPath</c> vollstaendig gemacht, ungueltige Pfade → der Ablageordner unter <c>tempOrdner</c>; nicht positive oder ungueltige Zahlen (invariante Kultur) → die Vorgabe.
    /// </summary>
    public static FundgrubeEinstellungen Auswerten(string? schalter, string? maxBytes, string? maxTage, string? lokaleAnwendungsdaten, string tempOrdner)
    {
        // Null counts as empty and leads to the default folder.
        var roh = schalter?.Trim() ?? string.Empty;
        // Only these four words switch collection off. "0" is compared exactly; the others ignore
        // case after trimming.
        var aus = roh.Equals("off", StringComparison.OrdinalIgnoreCase) || roh.Equals("aus", StringComparison.OrdinalIgnoreCase)
            || roh.Equals("0", StringComparison.Ordinal) || roh.Equals("false", StringComparison.OrdinalIgnoreCase);
        // When collection is off, Ordner still points at the default folder. Listing, clearing and
        // cleanup do not check Ein, so earlier finds stay reachable.
        var ziel = !aus && roh.Length > 0 ? roh : Vorgabeordner(lokaleAnwendungsdaten, tempOrdner);
        // Zahl never yields zero or less, so limits read here are always active; only settings
        // built directly can switch a limit off.
        return new FundgrubeEinstellungen(
            Ein: !aus,
            Ordner: AbsoluterPfad(ziel, tempOrdner),
            MaxBytes: Zahl(maxBytes, VorgabeMaxBytes),
            MaxTage: (int)Zahl(maxTage, VorgabeMaxTage));
    }

    /// <summary>Liest die drei Schalter aus dem Prozess und ruft <see cref="Auswerten"/>.</summary>
    public static FundgrubeEinstellungen AusUmgebung() => Auswerten(
        Environment.GetEnvironmentVariable(SchalterVariable),
        Environment.GetEnvironmentVariable(MaxBytesVariable),
        Environment.GetEnvironmentVariable(MaxTageVariable),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.GetTempPath());

    /// <summary>Die Vorgabe: <c>%LOCALAPPDATA%\Wellavik.PDFTools\fundgrube</c>, sonst (kein LOCALAPPDATA) <c>%TEMP%\Wellavik.PDFTools\fundgrube</c>.</summary>
    private static string Vorgabeordner(string? lokaleAnwendungsdaten, string tempOrdner)
    {
        // A blank local application data path counts as missing.
        var basis = string.IsNullOrWhiteSpace(lokaleAnwendungsdaten) ? tempOrdner : lokaleAnwendungsdaten;
        return Path.Combine(basis, "Wellavik.PDFTools", Ordnername);
    }

    /// <summary>Macht den Pfad vollstaendig; ungueltige Eingaben → der Ablageordner unter <paramref name="tempOrdner"/>.</summary>
    private static string AbsoluterPfad(string pfad, string tempOrdner)
    {
        try
        {
            // A relative path resolves against the current directory at this moment, so "funde"
            // under C:\App becomes C:\App\funde.
            var voll = Path.GetFullPath(pfad);
            return Path.IsPathRooted(voll) ? voll : Path.Combine(tempOrdner, Ordnername);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unusable path does not switch collection off; finds then go under the temp
            // folder.
            return Path.Combine(tempOrdner, Ordnername);
        }
    }

    /// <summary>Positive ganze Zahl → sonst die Vorgabe (kein Fehler).</summary>
    private static long Zahl(string? roh, long vorgabe) =>
        long.TryParse(roh?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : vorgabe;
}
