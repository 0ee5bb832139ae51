/*
 * Immutable set of font metrics that PfmWriter serialises into PFM bytes and PfmReader rebuilds
 * from them.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record PfmFont
{
    public string FaceName { get; init; } = string.Empty;

    public string DeviceName { get; init; } = "Wellavik";

    public string Copyright { get; init; } = string.Empty;

    public ushort Points { get; init; } = 120;

    public ushort Ascent { get; init; }

    public ushort InternalLeading { get; init; }

    public ushort ExternalLeading { get; init; }

    public bool Italic { get; init; }

    public bool Underline { get; init; }

    public ushort Weight { get; init; } = 400;

    public bool FixedPitch { get; init; }

    public byte FirstChar { get; init; } = (byte) 32;

    public byte LastChar { get; init; } = (byte) 255;

    /// <summary>
    /// Widths for FirstChar..LastChar plus one trailing entry; the defaults 32..255 give 225, and
    /// the writer zero-pads or truncates to that count.
    /// </summary>
    public IReadOnlyList<ushort> CharWidths { get; init; } = Array.Empty<ushort>();
}
