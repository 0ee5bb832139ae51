using System.Text;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Bildmaske, deren Deckung aus einem Alpha-Raster (<see cref="Raster"/>) gelesen wird.
/// </summary>
public sealed record ImageMask : PhotoMask
{
    /// <summary>Untertyp der Maske (optional).</summary>
    public string? SubType { get; init; }

    /// <summary>Unterkategorie der Maske (optional).</summary>
    public string? SubCategoryId { get; init; }

    /// <summary>Optionaler Bezugspunkt; <c>null</c> bedeutet „keine Aussage".</summary>
    public (double X, double Y)? ReferencePoint { get; init; }

    /// <summary>Kennung (Digest) der Maske.</summary>
    public string Digest { get; init; }

    /// <summary>Optionale zusätzliche Lightroom-Felder; <c>null</c>, wenn keine vorhanden sind.</summary>
    public IReadOnlyDictionary<string, string>? LightroomFields { get; init; }

    /// <summary>Alpha-Raster, aus dem die Deckung gelesen wird; ohne Raster schlägt die Abtastung fehl.</summary>
    public MaskRaster? Raster { get; init; }

    /// <summary>
    /// The third argument is ignored; coverage depends only on the raster value at x, y.
    /// </summary>
    private protected override double ComputeCoverage(double x, double y, double _)
    {
        // Without a raster there is nothing to sample, so the call throws rather than returning
        // some coverage.
        if(Raster is null)
        {
            throw new InvalidOperationException(@"BitmapMask (Lightroom-Untertyp """ + DepthRangeMask.FormatName(Name) + @""""
                                 + (SubType is null ? "" : @", crs:What=""" + SubType + @""""
                                 ) + @") hat kein Raster.");
        }
        return Raster.SampleAt(x, y);
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is written only when the base printed members, so the list never starts
        // with a comma.
        if(base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append(nameof(this.SubType)).Append($" = {this.SubType}");
        builder.Append(", ").Append(nameof(this.SubCategoryId)).Append($" = {this.SubCategoryId}");
        builder.Append(", ").Append(nameof(this.ReferencePoint)).Append($" = {this.ReferencePoint}");
        builder.Append(", ").Append(nameof(this.Digest)).Append($" = {this.Digest}");
        builder.Append(", ").Append(nameof(this.LightroomFields)).Append($" = {this.LightroomFields}");
        builder.Append(", ").Append(nameof(this.Raster)).Append($" = {this.Raster}");

        // Always true, because this record always appends its own members.
        return true;
    }
}
