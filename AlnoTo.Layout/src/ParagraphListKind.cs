using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>Whether a paragraph's list item uses a bulleted or a numbered marker.</summary>
public enum ParagraphListKind
{
    /// <summary>The paragraph is a bullet-list item.</summary>
    Bullet,
    /// <summary>The paragraph is a numbered-list item.</summary>
    Number,
}
