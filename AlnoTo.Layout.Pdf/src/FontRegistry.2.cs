using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Schriftart-Register eines einzelnen Dokuments: liefert pro Schrift und Auspraegung ein
/// einmalig eingefuehrtes <see cref="PdfFont"/>-Handle.
/// </summary>
/// <remarks>
/// Kein prozessweiter Cache: jedes Dokument haelt seine eigenen Handles. Die Schriftprogramme
/// sind ueber den SHA-256 der Eingabedaten und die Einbettungsart (Teilsatz/vollstaendig)
/// geschluesselt.
/// </remarks>
public sealed class FontRegistry
{
    private readonly Dictionary<StandardFont, PdfFont> _standard = new();
    private readonly Dictionary<string, PdfFont> _embedded = new();

    /// <summary>Liefert das (gecachte) Handle einer Standardschrift.</summary>
    public PdfFont Standard(StandardFont font)
    {
        if (_standard.TryGetValue(font, out var handle))
        {
            return handle;
        }
        var created = new PdfFont(font);
        _standard[font] = created;
        return created;
    }

    /// <summary>
    /// Bettet ein TrueType-Programm ein und liefert das (gecachte) Handle
    /// </summary>
    /// <remarks>
    /// Die Schriftdaten werden geparst; <paramref name="fontBytes"/> muss eine lesbare
    /// TrueType-Datei sein (ArgumentException). Gleiche Eingabedaten liefern dasselbe
    /// Handle (SHA-256-Schluessel).
    /// </remarks>
    public PdfFont Embed(ReadOnlyMemory<byte> fontBytes, bool full = false)
    {
        // Rejected before hashing, so an empty buffer never gets a cache key.
        if (fontBytes.IsEmpty)
        {
            throw new ArgumentException("Schriftdaten sind leer.", nameof(fontBytes));
        }
        // The mode is part of the key, so the same bytes give separate subset and full handles;
        // e.g. 64 hex digits followed by ":subset".
        string key = Convert.ToHexString(SHA256.HashData(fontBytes.Span)) + (full ? ":full" : ":subset");
        // Checked before parsing, so repeated bytes are parsed only once.
        if (_embedded.TryGetValue(key, out var cached))
        {
            return cached;
        }
        TrueTypeFont font;
        try
        {
            font = TrueTypeFont.Parse(fontBytes);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException("Ungueltige oder nicht unterstuetzte Schrift (TrueType/OTF).", nameof(fontBytes), ex);
        }
        // CID-keyed CFF ohne lesbares Charset/ROS an der Grenze ablehnen
        if (font.IsCidKeyedCff && (font.CidKeyedGidToCid() is null || font.CidSystemInfo() is null))
        {
            throw new ArgumentException(
                "CID-keyed CFF mit unlesbarem Charset/ROS wird nicht unterstuetzt.",
                nameof(fontBytes));
        }
        if (font.HasCff2Outlines)
        {
            throw new ArgumentException(
                "CFF2 (variable CFF) kann PDF nicht einbetten; die Schrift muss zuvor auf eine feste " +
                "Achsposition zu einer statischen CFF/OTF instanziert werden.",
                nameof(fontBytes));
        }
        var handleNeu = new PdfFont(font, key, full);
        _embedded[key] = handleNeu;
        return handleNeu;
    }

    /// <summary>
    /// Das Schriftart-Handle zu einem gemessenen Zeichensatz: zwei Handles, die Messdaten
    /// desselben Programms teilen, bekommen dieselbe Schriftressource (eingebettet als Teilsatz).
    /// </summary>
    public PdfFont HandleFor(PhysicalFont physical)
    {
        System.ArgumentNullException.ThrowIfNull(physical);
        // No mode is passed, so this always yields the subset handle, even for a font measured as
        // full.
        return physical.Kind == PhysicalFontKind.Standard
            ? Standard(physical.StandardFont)
            : Embed(physical.Program.Bytes);
    }

    /// <summary>
    /// Bevorzugt das PDF-Handle, aus dem die Messschriftart hervorgegangen ist; sonst wird das
    /// Handle ueber das Register gebildet (Standardschrift bzw. Programm gleichen SHA-256 in
    /// der Einbettungsart der Messschriftart).
    /// </summary>
    public PdfFont HandleForStyle(PhysicalFont schrift)
    {
        System.ArgumentNullException.ThrowIfNull(schrift);
        // The originating handle is preferred, so glyphs and settings recorded on it stay with the
        // font that was measured.
        var herkunft = PdfFont.HerkunftVon(schrift);
        if (herkunft is not null)
            return herkunft;
        return schrift.Kind == PhysicalFontKind.Standard
            ? Standard(schrift.StandardFont)
            : Embed(schrift.Program.Bytes, schrift.EmbedFull);
    }
}
