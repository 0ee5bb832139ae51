namespace Wellavik.PDFTools.Music;

/// <summary>
/// Eine gleichzeitige Stimme innerhalb eines Takts: die Folge ihrer Ereignisse.
/// </summary>
public sealed class Voice
{
    /// <summary>
    /// Die Ereignisse der Stimme in Reihenfolge — Noten, Akkorde, Pausen; standardmaessig
    /// leer.
    /// </summary>
    public IList<MusicElement> Elements
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Gesamtdauer der Ereignisse in Vierteln, einschliesslich der Tolen-Faktoren;
    /// Vorschlagsnoten zaehlen nicht.
    /// </summary>
    public double Quarters
    {
        // Only grace notes are skipped; rests and other elements always count. An empty voice
        // gives 0. For example, a quarter with a tuplet factor of 2/3 adds about 0.667.
        get
        {
            double total = 0;
            foreach (MusicElement element in this.Elements)
                if (element is not Note note || note.Grace == GraceKind.None) total += element.Duration.Quarters * element.TupletTimeFactor;
            return total;
        }
    }
}
