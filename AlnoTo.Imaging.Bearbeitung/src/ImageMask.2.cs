using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine KI-maskierte lokale Anpassung.
/// </summary>
public sealed record ImageMask : PhotoMask
{
    /// <summary>
    /// Der Untertyp.
    /// </summary>
    public string? SubType
    {
        get;
        init;
    }

    /// <summary>
    /// Die Kategorie.
    /// </summary>
    public string? SubCategoryId
    {
        get;
        init;
    }

    /// <summary>
    /// Der Bezugspunkt der Maske.
    /// </summary>
    public (double X, double Y)? ReferencePoint
    {
        get;
        init;
    }

    /// <summary>
    /// Die Masken-Pruefsumme.
    /// </summary>
    public string? Digest
    {
        get;
        init;
    }

    /// <summary>
    /// Die weiteren <c>crs:MaskSubType*</c>-Felder und ihr Wert.
    /// </summary>
    public IReadOnlyDictionary<string, string>? LightroomFields
    {
        get;
        init;
    }

    /// <summary>
    /// Das Raster der Maske; ohne Raster laesst sich die Maske nicht auswerten.
    /// </summary>
    public MaskRaster? Raster
    {
        // Being init-only, a raster is attached by making a copy with a with-expression.
        get;
        init;
    }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        // A missing raster fails loudly instead of counting as zero coverage, so a mask that
        // cannot be evaluated cannot silently drop out.
        if (Raster is null)
        {
            throw new InvalidOperationException(
                "Die KI-Maske" + DepthRangeMask.MaskLabel(Name) +
                (SubType is null ? string.Empty : " (Untertyp " + SubType + ")") +
                " hat kein Raster: Lightroom legt ihre Bildpunkte nicht im Sidecar ab, sondern in seiner .acr-Datei, " +
                "deren Aufbau nicht belegt ist. Das Raster laesst " +
                "sich als Graustufenbild setzen (ImageMask.Raster).");
        }

        // u and v are relative, so the raster's size need not match the image being edited.
        return Raster.SampleAt(u, v);
    }
}
