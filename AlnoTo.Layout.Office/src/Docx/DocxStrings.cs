/*
 * Gives each string the DOCX reader needs one fixed slot in a single shared array. The strings
 * include element and attribute names, part paths, line rules, finding codes and messages. Each
 * property indexes Table again every time it is read and caches nothing, so a property returns
 * whatever the array holds at that moment.
 */
namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// The DOCX reader's names, codes and messages. Its data is not part of the source: every member reads
/// its slot from <see cref="Table"/>, which holds no entries, so a read fails at run time.
/// </summary>
internal static class DocxStrings
{
    /// <summary>
    /// The field is not readonly, so it can point at a different array at run time, and every
    /// property sees the new array on its next read. The array is indexed directly. Any slot past
    /// its end throws IndexOutOfRangeException when the matching property is read.
    /// </summary>
    internal static string[] Table = [];

    /// <summary>
    /// Slots run from 0 to 70 in the alphabetical order of the property names. Giving a new
    /// property a slot in the middle of that order would shift every later value, so the array's
    /// layout would have to change to match.
    /// </summary>
    internal static string AtLeastLineRule => Table[0];
    internal static string AutoLineRule => Table[1];
    internal static string BottomTwipsAttributeName => Table[2];
    internal static string BulletMarker => Table[3];
    internal static string ColumnsElementName => Table[4];
    internal static string CommentAuthorAttributeName => Table[5];
    internal static string CommentElementName => Table[6];
    internal static string CommentsPartPath => Table[7];
    /// <summary>
    /// A finding code is followed by its message in the next slot: 8 and 9, 33 and 34, 36 and 37,
    /// 39 and 40, 43 and 44.
    /// </summary>
    internal static string CouldNotOpenDocxPackageCode => Table[8];
    internal static string CouldNotOpenDocxPackageMessage => Table[9];
    internal static string DefaultListCounterKey => Table[10];
    internal static string DefaultReferenceType => Table[11];
    internal static string EndnoteElementName => Table[12];
    internal static string EndnoteLinePrefixSeparator => Table[13];
    internal static string EndnoteReferenceElementName => Table[14];
    internal static string EndnotesHeadingText => Table[15];
    internal static string EndnotesPartPath => Table[16];
    internal static string ExactLineRule => Table[17];
    internal static string FooterReferenceElementName => Table[18];
    internal static string FootnoteElementName => Table[19];
    internal static string FootnoteReferenceElementName => Table[20];
    internal static string FootnotesPartPath => Table[21];
    internal static string GutterAtTopElementName => Table[22];
    internal static string GutterTwipsAttributeName => Table[23];
    internal static string HeaderReferenceElementName => Table[24];
    internal static string HeightTwipsAttributeName => Table[25];
    internal static string IdAttributeName => Table[26];
    internal static string KeepLinesElementName => Table[27];
    internal static string KeepNextElementName => Table[28];
    internal static string LeftTwipsAttributeName => Table[29];
    internal static string LineAttributeName => Table[30];
    internal static string LineRuleAttributeName => Table[31];
    internal static string LineSeparator => Table[32];
    internal static string ListApproximatedCode => Table[33];
    internal static string ListApproximatedMessage => Table[34];
    internal static string MainDocumentPartPath => Table[35];
    internal static string MalformedMainDocumentXmlCode => Table[36];
    internal static string MalformedMainDocumentXmlMessage => Table[37];
    internal static string MathFontUnavailableMessage => Table[38];
    internal static string MirrorMarginsColumnOverlapCode => Table[39];
    internal static string MirrorMarginsColumnOverlapMessage => Table[40];
    internal static string MirrorMarginsElementName => Table[41];
    internal static string MissingMainDocumentBodyMessage => Table[42];
    internal static string MissingMainDocumentPartCode => Table[43];
    internal static string MissingMainDocumentPartMessage => Table[44];
    internal static string NumColumnsAttributeName => Table[45];
    internal static string NumberingIdElementName => Table[46];
    internal static string NumberingPropertiesElementName => Table[47];
    /// <summary>
    /// OfficeMathCode at 48 has no message slot after it. Slots 38, 42 and 67 hold messages with no
    /// code slot beside them.
    /// </summary>
    internal static string OfficeMathCode => Table[48];
    internal static string OfficeMathElementName => Table[49];
    internal static string OrderedListMarkerSuffix => Table[50];
    internal static string PageBreakBeforeElementName => Table[51];
    internal static string PageMarginElementName => Table[52];
    internal static string PageSizeElementName => Table[53];
    internal static string ParagraphElementName => Table[54];
    internal static string ParagraphPropertiesElementName => Table[55];
    internal static string ParagraphStyleElementName => Table[56];
    internal static string RightTwipsAttributeName => Table[57];
    internal static string SectionPropertiesElementName => Table[58];
    internal static string SeparatorSpacingTwipsAttributeName => Table[59];
    internal static string SettingsPartPath => Table[60];
    internal static string SpacingElementName => Table[61];
    internal static string TableElementName => Table[62];
    internal static string TextElementName => Table[63];
    internal static string TopTwipsAttributeName => Table[64];
    internal static string TypeAttributeName => Table[65];
    internal static string UnknownCommentAuthor => Table[66];
    internal static string UntranslatableMathMessage => Table[67];
    internal static string ValAttributeName => Table[68];
    internal static string WidthTwipsAttributeName => Table[69];
    /// <summary>
    /// This is the last slot, index 70. Table.Length must be at least 71 for every property here to
    /// read without an exception.
    /// </summary>
    internal static string WordFolderPrefix => Table[70];
}
