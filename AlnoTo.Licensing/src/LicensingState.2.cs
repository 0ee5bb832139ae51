using System.Collections.Generic;

namespace AlnoTo.Licensing;

/// <summary>
/// Was das Lizenzwesen entschieden hat -- so, wie es gerade gälte. Dient der Diagnose;
/// das Freischalten geschieht per <see cref="Licenses.Allows(string)"/> und
/// <see cref="Licenses.Require(string)"/>.
/// </summary>
/// <param name="Active">War die Durchsetzung aktiv?</param>
/// <param name="Tokens">Die gültigen Tokens, quellenübergreifend (leer ohne Durchsetzung).</param>
/// <param name="Editions">Die wirksame Ausgabe je Produkt.</param>
public sealed record LicensingState(
 bool Active,
 IReadOnlyList<LicenseToken> Tokens,
 IReadOnlyDictionary<string, string> Editions);
