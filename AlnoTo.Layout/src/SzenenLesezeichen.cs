using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>Lesezeichen (Outline-Item) innerhalb einer Szene.</summary>
    public sealed record SzenenLesezeichen(string Titel, int Seite, double X, double Oben, IReadOnlyList<SzenenLesezeichen> Kinder);
}
