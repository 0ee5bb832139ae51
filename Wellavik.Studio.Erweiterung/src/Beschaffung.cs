using System.Net.Http;
using System.Security.Cryptography;
using Wellavik.Studio.Protokoll;
using KompressionsArchiv = AlnoTo.Kompression.Archiv;
using AlnoTo.Kompression;

namespace Wellavik.Studio.Erweiterung;

/// <summary>
/// Werkzeugsuche: ein Programm im <c>$PATH</c>, der Ordner neuester Fassung zu einem Muster, und das Holen
/// einer fehlenden Archivdatei — geprüft (SHA-256), vollständig (erst ins Zwischenstück, dann am Ziel),
/// beobachtbar und abbrechbar.
/// </summary>
public static class Beschaffung
{
    /// <summary>Die Grösse, die ein Herunterladen höchstens haben darf.</summary>
    public const long MaxDownloadBytes = 300L * 1024 * 1024;

    /// <summary>
    /// Sucht ein Programm im <c>$PATH</c>; unter Windows ohne Endung auch mit den Endungen aus <c>PATHEXT</c>.
    /// <c>null</c>, wenn es keines gibt.
    /// </summary>
    public static string? SucheImPfad(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.Length == 0 || name.AsSpan().ContainsAny('/', '\\')) return null;
        var endungen = OperatingSystem.IsWindows() && !Path.HasExtension(name)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        var ordner = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var eintrag in ordner.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var endung in endungen)
                try
                {
                    var datei = Path.Combine(eintrag.Trim('"'), name + endung.ToLowerInvariant());
                    if (File.Exists(datei)) return datei;
                }
                catch (ArgumentException) { /* ein ungültiger Eintrag im PATH zählt nicht */ }
        return null;
    }

    /// <summary>
    /// Der Ordner zu einem Muster mit <c>*</c> im letzten Teil, neuester Fassung zuerst (Punktfolgen wie
    /// Ziffern: <c>1.10</c> liegt hinter <c>1.9</c>).
    /// </summary>
    /// <remarks>Eine Tilde vorn ist der eigene Ordner (<c>~/…</c>);
    /// <c>null</c>, wenn es keinen solchen Ordner gibt.</remarks>
    public static string? NeuesterOrdner(string muster)
    {
        ArgumentNullException.ThrowIfNull(muster);
        if (muster.StartsWith('~'))
            muster = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + muster[1..];
        var oberstens = Path.GetDirectoryName(muster); var name = Path.GetFileName(muster);
        var tageslauf = name.IndexOf('*', StringComparison.Ordinal);
        if (oberstens is null || tageslauf < 0 || !Directory.Exists(oberstens)) return null;
        var vorn = name[..tageslauf];
        string? beste = null; Version? bestenFassung = null;
        try
        {
            foreach (var ordner in Directory.EnumerateDirectories(oberstens, name))
            {
                var rest = Path.GetFileName(ordner)[vorn.Length..];
                var ziffern = 0;
                while (ziffern < rest.Length && (char.IsAsciiDigit(rest[ziffern]) || rest[ziffern] == '.')) ziffern++;
                var teil = rest[..ziffern].Trim('.');
                var fassung = Version.TryParse(teil.Contains('.') ? teil : teil + ".0", out var ok) ? ok : new Version(0, 0);
                if (bestenFassung is null || fassung > bestenFassung
                    || fassung == bestenFassung && string.CompareOrdinal(ordner, beste) > 0)
                    (beste, bestenFassung) = (ordner, fassung);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        return beste;
    }

    /// <summary>
    /// Der Ordner für ein Werkzeug in einer Fassung: unter <c>KSTUDIO_SPRACHSERVER</c>, sonst unter
    /// <c>%LocalAppData%/Wellavik.Studio/sprachserver</c>.
    /// </summary>
    public static string LadeOrdner(string name, string fassung)
    {
        ArgumentNullException.ThrowIfNull(name); ArgumentNullException.ThrowIfNull(fassung);
        var wurzel = Environment.GetEnvironmentVariable("KSTUDIO_SPRACHSERVER");
        return Path.Combine(wurzel is { Length: > 0 } ? wurzel
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wellavik.Studio", "sprachserver"),
            name, fassung);
    }

    /// <summary>
    /// Lädt die Archivdatei von <paramref name="quelle"/>, prüft ihre Prüfsumme und entpackt sie zuerst in
    /// einen Zwischenordner; erst wenn beides stimmt, wird er nach <paramref name="ziel"/> verschoben — ein
    /// Abbruch lässt kein halbes Stück zurück.
    /// <paramref name="art"/> legt das Format der Archivdatei fest (siehe <see cref="ArchivArt"/>).
    /// Liefert <c>null</c> bei Erfolg, sonst eine Fehlermeldung.
    /// </summary>
    public static async Task<string?> LadeHerunterAsync(HttpClient http, Uri quelle, string sha256, string ziel,
        ArchivArt art = ArchivArt.Zip, IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(http); ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(sha256); ArgumentNullException.ThrowIfNull(ziel);
        if (Directory.Exists(ziel)) return $"Der Zielordner gibt es schon: {ziel}";
        var elternordner = Path.GetDirectoryName(Path.GetFullPath(ziel))!;
        var marke = Guid.NewGuid().ToString("N");
        var datei = Path.Combine(elternordner, $".lade-{marke}");
        var zwischen = Path.Combine(elternordner, $".neu-{marke}");
        try
        {
            Directory.CreateDirectory(elternordner);
            using (var antwort = await http.GetAsync(quelle, HttpCompletionOption.ResponseHeadersRead, abbruch).ConfigureAwait(false))
            {
                if (!antwort.IsSuccessStatusCode)
                    return $"Der Server antwortet mit {(int)antwort.StatusCode} ({antwort.ReasonPhrase}).";
                var laenge = antwort.Content.Headers.ContentLength;
                if (laenge > MaxDownloadBytes)
                    return $"Die Datei ist grösser als {MaxDownloadBytes} Bytes.";
                await using var strom = await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false);
                await using (var aus = new FileStream(datei, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var puffer = new byte[81920]; var gelesen = 0L; int n;
                    while ((n = await strom.ReadAsync(puffer, abbruch).ConfigureAwait(false)) > 0)
                    {
                        gelesen += n;
                        if (gelesen > MaxDownloadBytes)
                            return $"Die Datei ist grösser als {MaxDownloadBytes} Bytes.";
                        hash.AppendData(puffer, 0, n);
                        await aus.WriteAsync(puffer.AsMemory(0, n), abbruch).ConfigureAwait(false);
                        if (laenge > 0) fortschritt?.Report((double)gelesen / laenge.Value);
                    }
                    var wirklich = Convert.ToHexString(hash.GetHashAndReset());
                    if (!wirklich.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        return $"Die Prüfsumme stimmt nicht (erwartet {sha256}, erhalten {wirklich}).";
                }
            }
            var fehler = art == ArchivArt.Zip
                ? KompressionsArchiv.EntpackeZip(datei, zwischen, Grenzen)
                : KompressionsArchiv.EntpackeTarGz(datei, zwischen, Grenzen);
            if (fehler is not null) return fehler;
            Directory.Move(zwischen, ziel);
            return null;
        }
        catch (OperationCanceledException) { return "Das Herunterladen wurde abgebrochen."; }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        { return $"Das Herunterladen ging nicht: {e.Message}"; }
        finally { Weg(datei); Weg(zwischen); }
    }

    /// <summary>
    /// Fragt über eine Meldung (<see cref="ErweiterungsKontext.ZeigeMeldungAsync"/>), ob das Fehlende
    /// heruntergeladen werden soll.
    /// </summary>
    public static async Task<bool> FrageHerunterladenAsync(ErweiterungsKontext kontext, string was, string groesse)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var antwort = await kontext.ZeigeMeldungAsync(MeldungsArt.Information,
            $"{was} fehlt. Herunterladen (etwa {groesse})?", "Herunterladen", "Abbrechen").ConfigureAwait(false);
        return antwort == "Herunterladen";
    }

    private static void Weg(string pfad)
    {
        try { if (File.Exists(pfad)) File.Delete(pfad); else if (Directory.Exists(pfad)) Directory.Delete(pfad, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Reste holt der nächste Versuch */ }
    }

    /// <summary>Die Obergrenzen für das Entpacken.</summary>
    public static ArchivGrenzen Grenzen { get; } = new(1024L * 1024 * 1024, 100_000, 512L * 1024 * 1024, 400);
}
