using System.IO;
using System.Reflection;
using System.Security;

namespace Wellavik.PDFTools.Fundgrube;

/// <summary>Die Fundgrubenablage: je Kennung eine Kopie der Eingabe und eine Akte daneben.</summary>
/// <remarks>
/// Ein Ordner, darin je Fund eine Datei mit dem Koerper und eine Akte (<c>.txt</c>) daneben.
/// Es gibt keinen Zaehler, keinen Index und keine Datenbank. Die Pruefsumme berechnet
/// <see cref="FundgrubeSchluessel.Pruefsumme"/>, die Ablage schreibt sie in die Akte.
/// </remarks>
public sealed class FundgrubeAblage
{
    private readonly FundgrubeEinstellungen _einstellungen;

    /// <summary>
    /// Legt die Ablage unter den gegebenen Einstellungen an.
    /// </summary>
    public FundgrubeAblage(FundgrubeEinstellungen einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        _einstellungen = einstellungen;
    }

    /// <summary>Legt die Ablage unter den Vorgaben der Umgebung an.</summary>
    public static FundgrubeAblage AusUmgebung() => new(FundgrubeEinstellungen.AusUmgebung());

    /// <summary>Die Fassung der Bibliothek.</summary>
    public static string Fassung => typeof(FundgrubeAblage).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(FundgrubeAblage).Assembly.GetName().Version?.ToString() ?? "(unbekannt)";

    /// <summary>Die gueltigen Einstellungen.</summary>
    public FundgrubeEinstellungen Einstellungen => _einstellungen;

    // ----- das Ablegen -----

    /// <summary>
    /// Legt eine Kopie der fehlgeschlagenen Eingabe und eine Akte daneben.
    /// </summary>
    /// <param name="inhalt">Die rohen Bytes; die Ablage schreibt genau diese Bytes.</param>
    /// <param name="befund">Der Befund der Datengrenze.</param>
    /// <returns>Die Kennung des Fundes, wenn etwas abgelegt ist oder schon lag; im Schalter „aus”, ohne Luecke, ohne Inhalt oder unbeschreibbar: null.</returns>
    public Guid? Lege(ReadOnlyMemory<byte> inhalt, FundgrubeBefund befund)
    {
        // When switched off, without a finding, without gaps or with empty input, nothing touches
        // the disk and the caller gets null.
        if (!_einstellungen.Ein || befund is null || befund.Luecken.Count == 0 || inhalt.Length == 0)
            return null;
        try
        {
            var koerper = FundgrubeSchluessel.Bilden(inhalt.Span, befund);
            var kennung = FundgrubeSchluessel.Kennung(koerper);
            // The "D" form is the one IstKennung accepts, so listing, clearing and cleanup
            // recognise the files written here.
            var name = kennung.ToString("D");
            var akte = Path.Combine(_einstellungen.Ordner, name + ".txt");
            // Whether a find exists is decided by its report alone. The report is written after
            // the copy, so a copy left without its report is written again on the next call.
            if (File.Exists(akte))
                return kennung;           // derselbe Fall ist schon im Fundbuch
            Directory.CreateDirectory(_einstellungen.Ordner);
            // Cleanup runs before the new files exist, so this call never removes the new find.
            // The folder can then exceed MaxBytes by this one find.
            Aufraeumen();                  // erst aufraeumen …
            var endung = Endung(befund.Format, befund.Quelldateiname);
            // The report owns ".txt", so a copy with that extension is stored as ".bin".
            if (string.Equals(endung, ".txt", StringComparison.Ordinal))
                endung = ".bin";
            var koerperdatei = Path.Combine(_einstellungen.Ordner, name + endung);
            // The checksum covers the raw input, not the key body.
            var pruefsumme = FundgrubeSchluessel.Pruefsumme(inhalt.Span);
            var akteInhalt = FundgrubeText.Schreiben(befund, koerper, pruefsumme, kennung, inhalt.Length, DateTimeOffset.UtcNow);
            File.WriteAllBytes(koerperdatei, inhalt.ToArray());
            File.WriteAllText(akte, akteInhalt);
            return kennung;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Only file system, path and permission errors are swallowed here; any other exception
            // reaches the caller.
            return null; // was nicht schreibbar ist, bricht die Arbeit nicht.
        }
    }

    // ----- das Nachsehen -----

    /// <summary>
    /// Sieht die Ablage nach: je Kennung die Akte mit der Kopie.
    /// </summary>
    /// <returns>Die Funde, die Kopiedateien nach der Kennung zusammengefasst; ohne Ablage oder unlesbar: leer bzw. was bis dahin gelesen ist.</returns>
    public IReadOnlyList<FundgrubeFund> Auflisten()
    {
        var funde = new List<FundgrubeFund>();
        try
        {
            if (!Directory.Exists(_einstellungen.Ordner))
                return funde;
            foreach (var akte in Directory.EnumerateFiles(_einstellungen.Ordner, "*.txt"))
            {
                var kennung = Path.GetFileNameWithoutExtension(akte);
                if (!IstKennung(kennung))
                    continue;
                var info = new FileInfo(akte);
                var bytes = info.Length;
                string? kopie = null;
                // This pattern also matches the report itself, which is skipped below. With
                // several files for one kennung, all sizes count and kopie names the last one
                // enumerated.
                foreach (var d in Directory.EnumerateFiles(_einstellungen.Ordner, kennung + ".*"))
                {
                    if (string.Equals(d, akte, StringComparison.Ordinal))
                        continue;
                    bytes += new FileInfo(d).Length;
                    kopie = Path.GetFileName(d);
                }
                funde.Add(new FundgrubeFund(kennung, kopie, bytes, info.LastWriteTimeUtc, File.ReadAllText(akte)));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // An error part way through returns the finds read so far.
            return funde; // der Bericht muss leben, auch wenn die Ablage blockiert ist.
        }
        return funde;
    }

    /// <summary>
    /// Loescht die Ablage — nur was hierher gehoert, und auch der leere Ablageordner nur dann, wenn keine Fremddatei lebt.
    /// </summary>
    /// <returns>Wie viele Dateien weg sind; ohne Ablage oder unbeschreibbar: 0.</returns>
    public int Leeren()
    {
        try
        {
            if (!Directory.Exists(_einstellungen.Ordner))
                return 0;
            var weg = 0;
            // The snapshot is taken before deleting, so the enumeration does not run over files
            // removed beneath it.
            foreach (var eintrag in Directory.EnumerateFiles(_einstellungen.Ordner).ToList())
            {
                var kennung = Path.GetFileNameWithoutExtension(eintrag);
                // The check uses the name without its last extension. Copies written by Lege have
                // a single extension, so "kennung.pdf" goes while "kennung.tar.gz" stays.
                if (!IstKennung(kennung))
                    continue; // fremde Dateien rühren wir nicht an
                File.Delete(eintrag);
                weg++;
            }
            // Subfolders count as entries too, so the folder only goes when nothing at all is left
            // in it.
            if (!Directory.EnumerateFileSystemEntries(_einstellungen.Ordner).Any())
                Directory.Delete(_einstellungen.Ordner);
            return weg;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Files deleted before the error are not counted; the result is 0.
            return 0;
        }
    }

    /// <summary>Ist der Name eines Fundes (eine Kennung im Format „D”)?</summary>
    public static bool IstKennung(string name) =>
        name is not null && Guid.TryParseExact(name, "D", out _);

    // ----- das Aufraeumen -----

    /// <summary>
    /// Raeumt die Ablage auf — nur was die Grenzen ueberschreitet.
    /// </summary>
    /// <returns>Wie viele Funde gegangen sind; ohne Ablage oder unbeschreibbar: 0.</returns>
    public int Aufraeumen()
    {
        try
        {
            if (!Directory.Exists(_einstellungen.Ordner))
                return 0;
            var vorhanden = new List<FundgrubeAblageEintrag>();
            // Only reports with a kennung name start an entry. A copy without its report is
            // neither counted towards the size nor removed.
            foreach (var akte in Directory.EnumerateFiles(_einstellungen.Ordner, "*.txt"))
            {
                var kennung = Path.GetFileNameWithoutExtension(akte);
                if (!IstKennung(kennung))
                    continue; // fremde Dateien rühren wir nicht an
                var info = new FileInfo(akte);
                var bytes = info.Length;
                foreach (var eintrag in Directory.EnumerateFiles(_einstellungen.Ordner, kennung + ".*"))
                {
                    if (string.Equals(eintrag, akte, StringComparison.Ordinal))
                        continue;
                    bytes += new FileInfo(eintrag).Length;
                }
                vorhanden.Add(new FundgrubeAblageEintrag(kennung, bytes, info.LastWriteTimeUtc));
            }
            // Age comes from the report's last write time, not from the timestamp written into it.
            var weg = FundgrubeAufraeumen.WasWeg(vorhanden, DateTimeOffset.UtcNow, _einstellungen.MaxBytes, _einstellungen.MaxTage);
            foreach (var kennung in weg)
            {
                // This removes the report and every copy of that kennung.
                foreach (var eintrag in Directory.EnumerateFiles(_einstellungen.Ordner, kennung + ".*").ToList())
                    File.Delete(eintrag);
            }
            return weg.Count;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            return 0;
        }
    }

    /// <summary>Die Endung der Kopie — aus dem Dateinamen, sonst aus dem Format; hoechstens 10 Buchstaben oder Ziffern, klein geschrieben; sonst .bin.</summary>
    public static string Endung(string format, string dateiname)
    {
        // For example, "Bericht.PDF" gives ".pdf" and "a.tar.gz" gives ".gz". With no file name
        // and format "pdf" the result is ".pdf", while format "PDF/A" fails the letter-or-digit
        // check and gives ".bin".
        return Saeubern(Path.GetExtension(dateiname ?? string.Empty))
            ?? Saeubern(format)
            ?? ".bin";
    }

    private static string? Saeubern(string roh)
    {
        if (string.IsNullOrWhiteSpace(roh))
            return null;
        var rest = roh.Trim().TrimStart('.');
        // char.IsLetterOrDigit also accepts non-Latin letters. Keeping the extension to one
        // segment without dots lets GetFileNameWithoutExtension recover the kennung from the
        // copy's name.
        if (rest.Length > 10 || rest.Length == 0 || !rest.All(char.IsLetterOrDigit))
            return null;
        return "." + rest.ToLowerInvariant();
    }
}
