using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using System.Collections.Generic;

namespace AlnoTo.Pdf.Appearances;

public sealed class DeferredAppearanceContent
{
    private ContentStreamBuilder _builder = new();
    private readonly List<AppearanceSegment> _segments = [];

    /// <summary>
    /// Flushing replaces the builder, so callers must re-read this property instead of keeping the
    /// instance.
    /// </summary>
    public ContentStreamBuilder Builder => _builder;

    // Zeichnet einen Text-Run mit der gegebenen Schrift: Schriften ohne Glyph-Show werden direkt WinAnsi-kodiert
    // ausgegeben; bei eingebetteten Schriften wird die Glyph-Nutzung erfasst und der Run als eigenes Segment
    // vorgemerkt, dessen Glyph-IDs erst nach der Finalisierung aufgeloest werden.
    public void ShowRun(FontResourceAllocator allocator, PhysicalFont font, string runText)
    {
        if (!font.RequiresGlyphShow)
        {
            _builder.ShowBytes(font.EncodeWinAnsi(runText));
            return;
        }

        allocator.RecordUsage(font, runText);
        // Pending commands are flushed first so that they stay ahead of this run in the output.
        Flush();
        _segments.Add(new GlyphAppearanceSegment(font, runText));
    }

    public IReadOnlyList<AppearanceSegment> Finish()
    {
        // Trailing commands become a final segment. An empty builder adds none.
        Flush();
        return _segments;
    }

    private void Flush()
    {
        var bytes = _builder.ToBytes();
        if (bytes.Length > 0)
        {
            _segments.Add(new RawAppearanceSegment(bytes));
        }

        // A fresh builder keeps flushed bytes from being emitted twice.
        _builder = new ContentStreamBuilder();
    }
}

/// <summary>
/// First keeps the first name ever set, while Current follows the latest one.
/// </summary>
public sealed class FontShowState
{
    public string? Current { get; private set; }
    public string? First { get; private set; }

    public void Set(string name)
    {
        Current = name;
        First ??= name;
    }
}

public abstract class AppearanceSegment
{
}

public sealed class RawAppearanceSegment(byte[] bytes) : AppearanceSegment
{
    public byte[] Bytes { get; } = bytes;
}

public sealed class GlyphAppearanceSegment(PhysicalFont font, string text) : AppearanceSegment
{
    public PhysicalFont Font { get; } = font;
    public string Text { get; } = text;
}
