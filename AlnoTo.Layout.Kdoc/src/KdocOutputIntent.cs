namespace AlnoTo.Layout.Kdoc;

/// <summary>An optional OutputIntent for a print-intent PDF: the printing condition a print service checks the file against.</summary>
public sealed class KdocOutputIntent
{
    /// <summary>The printing-condition identifier (e.g. <c>FOGRA39</c>, <c>CGATS.TR 001</c>).</summary>
    public string ConditionIdentifier { get; set; } = string.Empty;

    /// <summary>Human-readable description of the printing condition (omitted when unset).</summary>
    public string? Condition { get; set; }

    /// <summary>The ICC registry URL (omitted when unset).</summary>
    public string? RegistryName { get; set; }

    /// <summary>A free-text note carried with the intent (omitted when unset).</summary>
    public string? Info { get; set; }

    /// <summary>The components in the ICC profile: 4 for a CMYK destination, 3 for RGB.</summary>
    public int? IccComponents { get; set; }

    /// <summary>The ICC profile to embed.</summary>
    public string? IccProfile { get; set; }

    /// <summary>An external printing-condition profile URL.</summary>
    public string? ExternalUrl { get; set; }

    /// <summary>The checksum stamped for <see cref="ExternalUrl"/>.</summary>
    public string? ExternalChecksum { get; set; }

    /// <summary>The name recorded for the external profile.</summary>
    public string? ExternalProfileName { get; set; }
}
