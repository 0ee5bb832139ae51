/*
 * Collects fonts from drawing calls and turns them into PDF font resources in one finalization
 * step. NameFor and RecordUsage register each distinct font once, in first-use order, and
 * RecordUsage also gathers the glyph IDs used by embedded fonts. The first read of FontResources,
 * ExtraObjects, NextObjectNumber or ResolveShownGlyphIds finalizes: it embeds the registered
 * embedded fonts, numbers the new objects and fixes their subset programs. After that, usage can
 * no longer be recorded and new fonts can no longer be registered, so all drawing must finish
 * before the first such read.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace AlnoTo.Pdf.Appearances;

// Alloziert nach dem Zeichnen (das erst Glyph-Usage erfasst) die echten Ziel-Objekt-Nummern der
// eingebetteten Schriften (AF0, AF1, ...) und baut den /Resources /Font-Dict-Eintrag, sobald die
// finale Objekt-Nummer bekannt ist — standardisierte Schriften (/Helv, /TiRo, /Cour, ...) belegen
// keine Objektnummer. Mehrere Zeichnungen/Felder des selben Dokuments teilen einen Allocator pro
// Dokument, damit dieselbe PhysicalFont nur einen Subset-Embed-Objektsatz erzeugt.
public sealed class FontResourceAllocator
{
    /// <summary>
    /// Maps the identity key to its entry, so fonts with equal keys share one resource name and one
    /// embedding.
    /// </summary>
    private readonly Dictionary<string, Entry> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Registration order; finalization walks it, so object numbers follow the order in which fonts
    /// were first seen.
    /// </summary>
    private readonly List<Entry> _order = [];
    /// <summary>
    /// Next free object number; each embedding advances it during finalization, and
    /// NextObjectNumber reads it back afterwards.
    /// </summary>
    private int _nextObjectNumber;
    /// <summary>
    /// Counter behind the AF names; only embedded fonts advance it.
    /// </summary>
    private int _nextEmbeddedIndex;
    private bool _finalized;
    private Dictionary<string, PdfObject> _fontResources;
    private List<(PdfObjectId Id, PdfObject Object)> _extraObjects;

    public FontResourceAllocator(int firstObjectNumber)
    {
        _nextObjectNumber = firstObjectNumber;
    }

    /// <summary>
    /// Allowed only before finalization, because finalizing hands out object numbers starting from
    /// this value.
    /// </summary>
    public void SetFirstObjectNumber(int firstObjectNumber)
    {
        if (_finalized)
        {
            throw new InvalidOperationException("FontResourceAllocator wurde bereits finalisiert; die erste Objektnummer kann nicht mehr geändert werden.");
        }

        _nextObjectNumber = firstObjectNumber;
    }

    public string NameFor(PhysicalFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        return GetOrRegister(font).Name;
    }

    public void RecordUsage(PhysicalFont font, string runText)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(runText);
        if (_finalized)
        {
            throw new InvalidOperationException("FontResourceAllocator wurde bereits finalisiert (ToBytes/FontResources gelesen); nach Finalisierung koennen keine weiteren Glyphen erfasst werden — alle Render-Aufrufe vor dem ersten ToBytes/FontResources-Zugriff abschliessen.");
        }

        // Standard fonts are still registered so they get a resource name, but no glyph usage is
        // tracked for them.
        var entry = GetOrRegister(font);
        if (!font.RequiresGlyphShow)
        {
            return;
        }

        foreach (var gid in font.GlyphIds(runText))
        {
            entry.UsedGids!.Add(gid);
        }
    }

    public IReadOnlyList<int> ResolveShownGlyphIds(PhysicalFont font, string runText)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(runText);
        EnsureFinalized();
        // Standard fonts have no subset program, so they throw here just like fonts that were
        // never registered.
        if (!_byKey.TryGetValue(IdentityKey(font), out var entry) || entry.SubsetProgram is null)
        {
            throw new InvalidOperationException("ResolveShownGlyphIds erfordert eine zuvor über RecordUsage/NameFor registrierte eingebettete Schrift.");
        }

        // Maps the text through the subset program, so the IDs match the renumbered glyphs of the
        // embedded subset rather than those of the source font.
        return entry.SubsetProgram.GlyphIdsForText(runText);
    }

    public IReadOnlyDictionary<string, PdfObject> FontResources
    {
        get
        {
            EnsureFinalized();
            return _fontResources!;
        }
    }

    public IReadOnlyList<(PdfObjectId Id, PdfObject Object)> ExtraObjects
    {
        get
        {
            EnsureFinalized();
            return _extraObjects!;
        }
    }

    public int NextObjectNumber
    {
        get
        {
            EnsureFinalized();
            return _nextObjectNumber;
        }
    }

    private Entry GetOrRegister(PhysicalFont font)
    {
        var key = IdentityKey(font);
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        if (_finalized)
        {
            throw new InvalidOperationException("FontResourceAllocator wurde bereits finalisiert (FontResources/ExtraObjects/NextObjectNumber gelesen); es koennen keine neuen Schriften mehr registriert werden.");
        }

        var captured = font;
        // Example: registering an embedded font, then a standard font, then another embedded font
        // yields AF0, the standard resource name, and AF1; invariant culture keeps the digits
        // independent of the current culture.
        var entry = new Entry(captured, captured.Kind == PhysicalFontKind.Embedded ? $"AF{_nextEmbeddedIndex++.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : Standard14Fonts.ResourceName(captured.StandardFont), captured.Kind == PhysicalFontKind.Embedded ? [] : null);
        _byKey[key] = entry;
        _order.Add(entry);
        return entry;
    }

    private void EnsureFinalized()
    {
        if (_finalized)
        {
            return;
        }

        // Set before the build, so any later registration or usage recording throws.
        _finalized = true;
        var fonts = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
        var extras = new List<(PdfObjectId Id, PdfObject Object)>();
        foreach (var entry in _order)
        {
            if (entry.Font.Kind == PhysicalFontKind.Standard)
            {
                fonts[entry.Name] = Standard14FontPdf.BuildFontDict(entry.Font.StandardFont);
                continue;
            }

            // Example: with a first object number of 10, the first embedded font is numbered from
            // 10; if its embedding reports 14 as the next number, the second embedded font starts
            // at 14.
            var embedded = entry.Font.EmbedFull
                ? FontEmbedder.EmbedFull(entry.Font.Program!, _nextObjectNumber)
                : FontEmbedder.Embed(entry.Font.Program!, entry.UsedGids ?? [], _nextObjectNumber);
            fonts[entry.Name] = embedded.Type0Reference;
            extras.AddRange(embedded.Objects);
            _nextObjectNumber = embedded.NextObjectNumber;
            entry.SubsetProgram = embedded.SubsetProgram;
        }

        _fontResources = fonts;
        _extraObjects = extras;
    }

    /// <summary>
    /// Embedded fonts are keyed by a SHA-256 of their program bytes, so separate instances with
    /// identical bytes collapse into one entry, while full and subset embedding of the same bytes
    /// stay apart.
    /// </summary>
    private static string IdentityKey(PhysicalFont font) => font.Kind switch
    {
        PhysicalFontKind.Standard => "S:" + font.StandardFont,
        PhysicalFontKind.Embedded => (font.EmbedFull ? "EF:" : "E:") +
                                             Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(font.Program!.Bytes.Span)),
        _ => throw new UnreachableException(),
    };

    private sealed class Entry(PhysicalFont font, string name, HashSet<int> usedGids)
    {
        public PhysicalFont Font { get; } = font;
        public string Name { get; } = name;
        public HashSet<int> UsedGids { get; } = usedGids;
        public TrueTypeFont? SubsetProgram { get; set; }
    }
}
