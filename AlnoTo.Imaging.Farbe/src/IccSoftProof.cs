using System;
using App.Resources;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Soft proofing: shows how a colour from a source profile would reproduce on the device that a
/// destination profile describes.
/// </summary>
public sealed class IccSoftProof
{
    /// <summary>
    /// Source device values to connection space.
    /// </summary>
    private readonly IccColorTransform _source;
    /// <summary>
    /// Connection space to destination device values.
    /// </summary>
    private readonly IccBackwardTransform _proof;
    /// <summary>
    /// Destination device values back through the destination profile, to show how the device would
    /// reproduce them.
    /// </summary>
    private readonly IccColorTransform _destination;
    private readonly bool _simulatePaperWhite;
    /// <summary>
    /// The destination's media white point, or D50 when it has none; read only when paper white is
    /// simulated.
    /// </summary>
    private readonly IccXyz _paperWhite;

    private IccSoftProof(IccColorTransform source, IccBackwardTransform proof, IccColorTransform destination,
        bool simulatePaperWhite, IccXyz paperWhite)
    {
        _source = source;
        _proof = proof;
        _destination = destination;
        _simulatePaperWhite = simulatePaperWhite;
        _paperWhite = paperWhite;
    }

    /// <summary>True when the white point is simulated as well as being defined (absolute intent only).</summary>
    public bool SimulatesPaperWhite => _simulatePaperWhite;

    /// <summary>Number of components in the source space.</summary>
    public int SourceChannels => _source.ChannelCount;

    /// <summary>
    /// Builds a proof of <paramref name="source"/> rendered for <paramref name="destination"/> under
    /// <paramref name="intent"/>, returning <see langword="null"/> when either profile lacks the
    /// tables the intent requires.
    /// </summary>
    public static IccSoftProof? Create(IccProfile source, IccProfile destination, IccRenderingIntent intent = IccRenderingIntent.MediaRelativeColorimetric)
    {
        ArgumentNullException.ThrowIfNull(source, StringTable.GetString12());
        ArgumentNullException.ThrowIfNull(destination, StringTable.GetString13());
        IccColorTransform? forward = IccColorTransform.Create(source, intent);
        IccBackwardTransform? back = IccBackwardTransform.Create(destination, intent);
        // The destination must support the intent in both directions, since the proof goes into
        // its device space and back out.
        IccColorTransform? measured = IccColorTransform.Create(destination, intent);
        if (forward == null || back == null || measured == null)
        {
            return null;
        }
        // Paper white is simulated only for the absolute intent, and only when the destination
        // declares a media white point.
        bool simulatesPaperWhite = intent == IccRenderingIntent.IccAbsoluteColorimetric && destination.MediaWhitePoint is not null;
        // The D50 fallback is never used by ProofLab, because simulation is only enabled when a
        // white point exists.
        return new IccSoftProof(forward, back, measured, simulatesPaperWhite, destination.MediaWhitePoint ?? IccColor.D50);
    }

    /// <summary>The source colour, as the source profile maps it into its connection space.</summary>
    public IccLab SourceLab(ReadOnlySpan<double> sourceDevice) => _source.ToLab(sourceDevice);

    /// <summary>
    /// The colour as it would render on the destination device: source to connection space, the
    /// connection space back to the destination's device space, then forward through the
    /// destination profile again to CIELAB.
    /// </summary>
    public IccLab ProofLab(ReadOnlySpan<double> sourceDevice)
    {
        IccXyz xyz = _source.ToConnectionSpace(sourceDevice);
        // Without simulation the round trip stays media-relative, so the destination's white
        // renders as white.
        double[] channels = _proof.FromConnectionSpace(xyz);
        if (!_simulatePaperWhite)
        {
            return _destination.ToLab(channels);
        }
        // Scale the D50-relative result by the paper white before converting to CIELAB.
        IccXyz measured = _destination.ToConnectionSpace(channels);
        // Each component is scaled by paper white over D50; where the paper white is 90 % of D50
        // in Y, a measured Y becomes 90 % of its value.
        IccXyz d50RelativeToPaperWhite = new IccXyz(measured.X * _paperWhite.X / IccColor.D50.X,
            measured.Y * _paperWhite.Y / IccColor.D50.Y, measured.Z * _paperWhite.Z / IccColor.D50.Z);
        // Converting against D50 rather than the paper white keeps the paper's tint and darkness
        // visible, so its white no longer maps to L* 100.
        return IccColor.XyzToLab(d50RelativeToPaperWhite, IccColor.D50);
    }

    /// <summary>The proof colour's perceptual distance from the source, both as CIELAB under D50.</summary>
    public double GamutDeltaE(ReadOnlySpan<double> sourceDevice)
        => IccDeltaE.Ciede2000(SourceLab(sourceDevice), ProofLab(sourceDevice));
}
