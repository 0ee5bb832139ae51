namespace AlnoTo.Formeln;

public sealed partial class Formel
{
    private sealed partial class Rechner
    {
        /// <summary>
        /// Die Wahrheitswerte der Argumente von <c>AND</c>/<c>OR</c>; ein Zellbereich wird zellweise
        /// abgelaufen, Leer- und Textzellen dabei uebersprungen (wie in <see cref="Zahlen"/>).
        /// </summary>
        private IEnumerable<bool> Wahrheitswerte(AufrufKnoten a)
        {
            // Evaluated lazily, so AND stops at the first false value and OR at the first true one.
            // Direct arguments go through Wahr: numeric text counts, other text is a value error.
            var anzahl = 0;
            foreach (var argument in a.Argumente)
            {
                if (AlsBezug(argument) is { } b)
                {
                    for (int zeile = b.Zeile1; zeile <= b.Zeile2; zeile++)
                        for (int spalte = b.Spalte1; spalte <= b.Spalte2; spalte++)
                        {
                            var wert = Pruefe(kontext.Zelle(zeile, spalte));
                            if (wert.Art is FormelArt.Text or FormelArt.Leer) continue;
                            anzahl++;
                            yield return Wahr(wert);
                        }
                }
                else
                {
                    anzahl++;
                    yield return Wahr(Wert(argument));
                }
            }
            // No argument, or only blank and text cells, leaves nothing to combine.
            if (anzahl == 0)
                throw new FormelAusnahme(FormelFehler.Wert, a.Name + ": keine Wahrheitswerte.");
        }
    }
}
