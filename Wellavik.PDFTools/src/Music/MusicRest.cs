namespace Wellavik.PDFTools.Music;

/// <summary>
/// Eine Pause im Notentext.</summary>
/// <remarks>
/// <see cref="FullMeasure"/> kennzeichnet eine Ganztaktpause; <see cref="MultiMeasureCount"/>
/// fasst mehrere Pausentakte zu einer Mehrtaktpause zusammen.</remarks>
public sealed class MusicRest : MusicElement
{
    /// <summary>Erzeugt eine Pause ohne Dauerangabe.</summary>
    public MusicRest()
    {
    }

    /// <summary>Erzeugt eine Pause mit der Dauer <paramref name="duration"/>.</summary>
    public MusicRest(NoteDuration duration)
    {
        this.Duration = duration;
    }

    /// <summary>
    /// Steht die Pause fuer einen ganzen Takt; standardmaessig nein.
    /// </summary>
    public bool FullMeasure
    {
        get;
        init;
    }

    /// <summary>
    /// Die Zahl der Takte einer Mehrtaktpause; standardmaessig 0.
    /// </summary>
    public int MultiMeasureCount
    {
        // PartExtractor sets this, together with FullMeasure, to the number of merged bars, which
        // is always at least 2. A value of 0 means an ordinary rest.
        get;
        init;
    }
}
