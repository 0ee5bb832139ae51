/*
 * Enumerations for converted HTML output: resource kinds, reasons a resource is missing, block
 * kinds, CSS position values and finding severities.
 */
namespace AlnoTo.Html;

public enum HtmlResourceKind { Image, StyleSheet, Font }

public enum HtmlMissingReason { NotFound, Remote, OutsideDocument, TooLarge, UnsupportedFormat }

public enum HtmlFragmentBlockKind
{
    Paragraph,
    Heading1,
    Heading2,
    Heading3,
    BulletItem,
    NumberedItem,
}

public enum HtmlPosition { Static, Relative, Absolute, Fixed, Sticky }

public enum HtmlFindingSeverity { Info, Warning, Missing }
