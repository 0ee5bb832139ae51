using System.Security.Cryptography;
using System.Text;

namespace Wellavik.PDFTools.Fundgrube;

/// <summary>
/// Der Schluessel eines Fundes: derselbe Inhalt mit demselben Befund ergibt dieselbe Kennung,
/// so dass ein schon abgelegter Fall nicht noch einmal abgelegt wird.
/// </summary>
public static class FundgrubeSchluessel
{
    /// <summary>
    /// Der Schluesselkoerper: Format, Richtung und die Merkmale der Luecken (sortiert), dazu die
    /// Pruefsumme des Inhalts.
    /// </summary>
    public static string Bilden(ReadOnlySpan<byte> inhalt, FundgrubeBefund befund)
    {
        ArgumentNullException.ThrowIfNull(befund);
        var sb = new StringBuilder();
        sb.Append(befund.Format.ToLowerInvariant()).Append('\n');
        sb.Append(befund.Richtung).Append('\n');
        foreach (var merkmal in befund.Luecken.Select(l => l.Merkmal).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            sb.Append(merkmal).Append('\n');
        sb.Append(Pruefsumme(inhalt));
        return sb.ToString();
    }

    /// <summary>Die Kennung eines Schluesselkoerpers: die ersten 16 Byte seines SHA-256.</summary>
    public static Guid Kennung(string koerper)
    {
        ArgumentNullException.ThrowIfNull(koerper);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(koerper), hash);
        return new Guid(hash[..16]);
    }

    /// <summary>Die Pruefsumme der rohen Eingabe: SHA-256, hexadezimal in Kleinbuchstaben.</summary>
    public static string Pruefsumme(ReadOnlySpan<byte> inhalt)
        => Convert.ToHexStringLower(SHA256.HashData(inhalt));
}

/// <summary>Die Akte eines Fundes als lesbarer Text.</summary>
public static class FundgrubeText
{
    /// <summary>Schreibt die Akte: Kennung, Zeit, Format, Richtung, Quelle, Groesse, Pruefsumme und je Luecke eine Zeile.</summary>
    public static string Schreiben(FundgrubeBefund befund, string koerper, string pruefsumme, Guid kennung, int laenge, DateTimeOffset zeit)
    {
        ArgumentNullException.ThrowIfNull(befund);
        var sb = new StringBuilder();
        sb.Append("Kennung: ").Append(kennung.ToString("D")).Append('\n');
        sb.Append("Abgelegt: ").Append(zeit.ToString("O", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("Fassung: ").Append(FundgrubeAblage.Fassung).Append('\n');
        sb.Append("Format: ").Append(befund.Format).Append('\n');
        sb.Append("Richtung: ").Append(befund.Richtung).Append('\n');
        if (befund.Quelldateiname is not null)
            sb.Append("Quelle: ").Append(befund.Quelldateiname).Append('\n');
        if (befund.Version is not null)
            sb.Append("Version: ").Append(befund.Version).Append('\n');
        sb.Append("Bytes: ").Append(laenge.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("SHA-256: ").Append(pruefsumme).Append('\n');
        sb.Append("Luecken:\n");
        foreach (var luecke in befund.Luecken)
        {
            sb.Append("- ").Append(luecke.Merkmal).Append(": ").Append(luecke.Meldung);
            if (luecke.Stelle is not null)
                sb.Append(" (").Append(luecke.Stelle).Append(')');
            sb.Append('\n');
        }
        sb.Append("Schluessel:\n").Append(koerper).Append('\n');
        return sb.ToString();
    }
}

/// <summary>Ein abgelegter Fund: Kennung, Name der Kopie, Bytes von Akte und Kopie, letzte Aenderung der Akte und ihr Text.</summary>
public sealed record FundgrubeFund(string Kennung, string? Kopie, long Bytes, DateTime Geaendert, string Akte);
