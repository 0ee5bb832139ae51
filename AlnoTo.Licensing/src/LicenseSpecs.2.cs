using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Licensing;

/// <summary>
/// Ergebnis der Aufloesung von Ausgabe- und Grenzwert-Angaben (<see cref="LicenseSpecs.Parse"/>).
/// </summary>
public sealed record LicenseSpecResult(
    IReadOnlySet<string> Editions,
    IReadOnlyDictionary<string, long> Limits,
    IReadOnlyList<string> Errors)
{
    /// <summary>Keine Fehler aufgetreten.</summary>
    public bool Ok => Errors.Count == 0;
}

/// <summary>
/// Aufloesung und Anzeige der Ausgaben und Grenzwerte (<see cref="LicenseToken"/>).
/// </summary>
public static class LicenseSpecs
{
    // Trenner, an denen eine Angabe zerlegt wird (Komma, Semikolon, Zeilenumbruch)
    private static readonly char[] Trenner = [',', '\n', '\r', ';'];

    /// <summary>
    /// Loest die getrennten Ausgaben (<c>sql:standard, sql:agent</c>) und Grenzwerte
    /// (<c>sql:cpu.max-cores=8, db:pool.size=14</c>) auf. Jede Kennung wird produktqualifiziert angegeben.
    /// </summary>
    public static LicenseSpecResult Parse(string? editions, string? limits)
    {
        var fehler = new List<string>();

        // This stays null until a part is seen, so empty or whitespace input yields null Editions
        // rather than an empty set.
        HashSet<string>? ausgaben = null;
        foreach (var roh in Teile(editions))
        {
            ausgaben ??= new HashSet<string>(StringComparer.Ordinal);
            // An edition needs a product prefix and must not end in '*'. A bad part is recorded as
            // an error and parsing continues with the next part.
            if (!FeatureIds.IsValid(roh) || !roh.Contains(':') || roh.EndsWith('*'))
                fehler.Add($"Ungueltige Ausgabe '{roh}' (erwartet <produkt>:<ausgabe>, etwa sql:standard).");
            else
                ausgaben.Add(roh);
        }

        Dictionary<string, long>? grenzwerte = null;
        foreach (var roh in Teile(limits))
        {
            grenzwerte ??= new Dictionary<string, long>(StringComparer.Ordinal);
            // The name is split at the last '='. Example: "sql:cpu.max-cores = 8" gives
            // "sql:cpu.max-cores" and 8. A missing '=' or a leading '=' is an error.
            var index = roh.LastIndexOf('=');
            var name = index > 0 ? roh[..index].Trim() : roh;
            // NumberStyles.None accepts digits only, so "-1", "+8" and "1,000" fail, as do values
            // above long.MaxValue. TryAdd rejects a repeated name and keeps its first value.
            if (index <= 0 || !FeatureIds.IsValid(name) || !name.Contains(':') || !long.TryParse(roh[(index + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var wert) || !grenzwerte.TryAdd(name, wert))
                fehler.Add($"Ungueltiger Grenzwert '{roh}' (erwartet <produkt>:<name>=<zahl>, etwa sql:cpu.max-cores=8).");
        }
        // Valid entries are returned even when errors exist, so callers must check Ok.
        return new LicenseSpecResult(ausgaben, grenzwerte, fehler);
    }

    /// <summary>
    /// Beschreibt <see cref="LicenseToken.Editions"/> und <see cref="LicenseToken.Limits"/> auf Deutsch,
    /// je Zeile ein Bereich.
    /// </summary>
    public static string Describe(LicenseToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        var teile = new List<string>();
        if (token.Editions is { Count: > 0 } ausgaben)
            teile.Add("Ausgaben: " + string.Join(", ", ausgaben.Order(StringComparer.Ordinal)));
        if (token.Limits is { Count: > 0 } grenzwerte)
            teile.Add("Grenzwerte: " + string.Join(", ", grenzwerte.OrderBy(grenzwert => grenzwert.Key, StringComparer.Ordinal).Select(grenzwert => grenzwert.Key + "=" + grenzwert.Value.ToString(CultureInfo.InvariantCulture))));
        return string.Join("\n", teile);
    }

    /// <summary>Zerlegt eine getrennte Angabe in ihre Teile (Leerzeichen entfernt).</summary>
    private static string[] Teile(string? roh)
        => string.IsNullOrWhiteSpace(roh)
            ? Array.Empty<string>()
            : roh.Split(Trenner, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
