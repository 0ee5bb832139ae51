using System;
using System.Collections.Generic;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Maske, die auf einer <see cref="MaskRaster">Tiefenkarte</see> einem Trapezprofil folgt (weiche untere Flanke,
/// volle Mitte, weiche obere Flanke).
/// </summary>
public sealed record DepthRangeMask : PhotoMask
{
    /// <summary>Die gesicherten Lightroom-Einstellungen (Schlüsselwort zu Wert).</summary>
    public IReadOnlyDictionary<string, string>? LightroomFields { get; init; }

    /// <summary>Die ausgewertete Tiefenkarte.</summary>
    public MaskRaster? DepthMap { get; init; }

    private readonly double _lowerEdge;

    /// <summary>Die Tiefe, ab der die untere Flanke ansteigt.</summary>
    public double LowerEdge => this._lowerEdge;

    private readonly double _lowerFull;

    /// <summary>Die Tiefe, ab der die volle Abdeckung beginnt.</summary>
    public double LowerFull => this._lowerFull;

    private readonly double _upperFull;

    /// <summary>Die Tiefe, bis zu der die volle Abdeckung reicht.</summary>
    public double UpperFull => this._upperFull;

    private readonly double _upperEdge;

    /// <summary>Die Tiefe, bei der die obere Flanke auf null fällt.</summary>
    public double UpperEdge => this._upperEdge;

    public DepthRangeMask(double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        // Validation runs before any field is set, so no instance carries an unordered profile.
        RangeValidation.ValidateEdges(lowerEdge, lowerFull, upperFull, upperEdge);
        this._lowerEdge = lowerEdge;
        this._lowerFull = lowerFull;
        this._upperFull = upperFull;
        this._upperEdge = upperEdge;
    }

    private protected override double ComputeCoverage(double x, double y, double imageWidth)
    {
        // DepthMap is set by an initializer and cannot be required by the constructor, so it is
        // checked when coverage is read.
        if (this.DepthMap is null)
        {
            throw new InvalidOperationException(message: "Eine räumliche Maske ohne Solltiefe lässt sich nicht zumessen: " + FormatName(name: this.Name) + " muss mit einer Maskenraster belegt sein.");
        }
        return RangeValidation.ComputeFalloff(
          tiefeSoll: this.DepthMap.SampleAt(x, y), lowerEdge: this.LowerEdge,
         lowerFull: this.LowerFull, upperFull: this.UpperFull, upperEdge: this.UpperEdge);
    }
    /// <summary>
    /// A null name gives an empty string. Otherwise the name is quoted, so Sky becomes "Sky".
    /// </summary>
    internal static string FormatName(string? name) =>
                     name is null ? string.Empty : 
        "\"" + name + "\"";
}
