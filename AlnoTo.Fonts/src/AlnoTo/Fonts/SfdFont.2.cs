using System;
using System.Collections.Generic;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts;

/// <summary>Ein Schrift-Instanz-Dump im SFD-Format: Kopf-Metadaten und Glyphen.</summary>
public sealed record SfdFont(
    string FontName,
    string FamilyName,
    string FullName,
    string Weight,
    string Version,
    double ItalicAngle,
    double UnitsPerEm,
    double Ascent,
    double Descent,
    IReadOnlyList<SfdGlyph> Glyphs);
