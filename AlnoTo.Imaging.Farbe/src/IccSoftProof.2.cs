using System;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Gamutpruefung und Softproof: was ein Ausgabegeraet an einer Vorlage wirklich trifft.
/// Die Vorlage geht durch das Quellprofil nach PCS, das Ergebnis durch das Zielprofil
/// nach Geraet und wieder nach PCS, und von dort in CIE-Lab zum Vergleich mit der Vorlage.
/// Ist der Intent "absolut kolorimetrisch" und fuehrt das Zielprofil ein Medienweiss,
/// wird dieses Weiss des Zielgeraets mit simuliert.
/// </summary>
public sealed class IccSoftProof
{
    private readonly IccColorTransform _source;
    private readonly IccBackwardTransform _toDest;
    private readonly IccColorTransform _fromDest;
    private readonly bool _simulatePaperWhite;
    private readonly IccXyz _destMediaWhite;

    /// <summary>Die Pruefkette aus fertigen Transformationen.</summary>
    private IccSoftProof(IccColorTransform source, IccBackwardTransform toDest, IccColorTransform fromDest,
        bool simulatePaperWhite, IccXyz destMediaWhite)
    {
        _source = source;
        _toDest = toDest;
        _fromDest = fromDest;
        _simulatePaperWhite = simulatePaperWhite;
        _destMediaWhite = destMediaWhite;
    }

    /// <summary>Wird das Medienweiss des Zielgeraets simuliert (nur "absolut kolorimetrisch")?</summary>
    public bool SimulatesPaperWhite => _simulatePaperWhite;

    /// <summary>Kanaelezahl am Eingang der Pruefkette (Quellprofil).</summary>
    public int SourceChannels => _source.ChannelCount;

    /// <summary>
    /// Baut die Pruefkette Quelle - Ziel. Liefert <c>null</c>, wenn sich fuer das Quell- oder
    /// das Zielprofil keine der benoetigten Transformationen bauen laesst.
    /// </summary>
    public static IccSoftProof? Create(IccProfile source, IccProfile destination,
        IccRenderingIntent intent = IccRenderingIntent.MediaRelativeColorimetric)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        IccColorTransform? forward = IccColorTransform.Create(source, intent);
        IccBackwardTransform? backward = IccBackwardTransform.Create(destination, intent);
        // The destination's forward transform brings the rendered device values back to PCS, so
        // the proof can be compared in Lab.
        IccColorTransform? normalize = IccColorTransform.Create(destination, intent);
        // The chain needs all three transforms, so a single missing one makes the whole proof
        // unavailable.
        if (forward is null || backward is null || normalize is null)
        {
            return null;
        }

        // Paper white is simulated only for absolute colorimetric with a wtpt tag. In every other
        // case D50 is stored but never read, because only the simulation path uses it.
        bool paperWhite = intent == IccRenderingIntent.IccAbsoluteColorimetric && destination.MediaWhitePoint is not null;
        return new IccSoftProof(forward, backward, normalize, paperWhite,
            destination.MediaWhitePoint ?? IccColor.D50);
    }

    /// <summary>Lab des Vorwaertswerts der Quelle ohne Pruefkette; dient der Gamutpruefung.</summary>
    public IccLab SourceLab(ReadOnlySpan<double> sourceDevice) => _source.ToLab(sourceDevice);

    /// <summary>
    /// Lab der Probe: Quelle, Wiedergabe nach dem Zielgeraet und zurueck, dann nach Lab.
    /// </summary>
    public IccLab ProofLab(ReadOnlySpan<double> sourceDevice)
    {
        IccXyz connectionSpace = _source.ToConnectionSpace(sourceDevice);
        double[] channels = _toDest.FromConnectionSpace(connectionSpace);
        // Without simulation, the destination's own PCS-to-Lab path is used unchanged.
        if (!_simulatePaperWhite)
        {
            return _fromDest.ToLab(channels);
        }

        // Medienweiss: die PCS-Werte von D50 auf den Weisspunkt des Mediums umrechnen.
        IccXyz paper = _fromDest.ToConnectionSpace(channels);
        // Lab stays relative to D50, so the media tint remains visible in the result. If the media
        // white's Y is 0.9 of D50's Y, every Y is scaled by 0.9.
        return IccColor.XyzToLab(new IccXyz(
            paper.X * _destMediaWhite.X / IccColor.D50.X,
            paper.Y * _destMediaWhite.Y / IccColor.D50.Y,
            paper.Z * _destMediaWhite.Z / IccColor.D50.Z), IccColor.D50);
    }

    /// <summary>
    /// Abstand der Probe von der Vorlage nach CIEDE2000; null, wo das Geraet die Vorlage
    /// genau trifft.
    /// </summary>
    public double GamutDeltaE(ReadOnlySpan<double> sourceDevice) =>
        IccDeltaE.Ciede2000(SourceLab(sourceDevice), ProofLab(sourceDevice));
}
