/*
 * Classifies lowercase tag names through fixed sets and one map, all built with ordinal comparers,
 * so "DIV" and "div" are different keys and callers must lowercase names first, as
 * HtmlTokenizer.ReadTag does. The Is* helpers are thin membership tests over Void, Invisible and
 * Block. HeadingLevel parses the name itself instead of reading a set. HtmlTokenizer.ReadRawText
 * reads EscapableRawText to decide whether raw text is entity-decoded. Several sets share entries
 * (Invisible and HeadOnly overlap heavily, for example), so changing a tag's behavior may mean
 * editing more than one set.
 */
namespace AlnoTo.Html;

using System.Collections.Generic;
using App.Strings;

/// <summary>
/// HTML tag classification: which tags are void (never hold content), which hold uninterpreted raw text,
/// which close an open paragraph, and which are closed implicitly by others.
/// </summary>
public static class HtmlTags
{
    /// <summary>
    /// Returns whether <paramref name="name"/> is a void tag.
    /// </summary>
    /// <param name="name">The lowercase tag name.</param>
    /// <returns><see langword="true"/> when the tag is in <see cref="Void"/>.</returns>
    public static bool IsVoid(string name) => Void.Contains(name);

    /// <summary>
    /// Returns whether <paramref name="name"/> is a tag whose content is never rendered.
    /// </summary>
    /// <param name="name">The lowercase tag name.</param>
    /// <returns><see langword="true"/> when the tag is in <see cref="Invisible"/>.</returns>
    public static bool IsInvisible(string name) => Invisible.Contains(name);

    /// <summary>
    /// Returns whether <paramref name="name"/> is a block-level tag.
    /// </summary>
    /// <param name="name">The lowercase tag name.</param>
    /// <returns><see langword="true"/> when the tag is in <see cref="Block"/>.</returns>
    public static bool IsBlock(string name) => Block.Contains(name);

    /// <summary>
    /// Returns the level of a heading tag <c>h1</c> to <c>h6</c>.
    /// </summary>
    /// <param name="name">The lowercase tag name.</param>
    /// <returns>The heading level 1 to 6; 0 when the tag is not a heading.</returns>
    public static int HeadingLevel(string name)
    {
        // Only two-character names pass, with a lowercase 'h' followed by a digit from '1' to '6'.
        // For example, "h3" passes, while "h0", "h7", "H1" (uppercase) and "h10" (length 3) all
        // fail.
        if (name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6')
        {
            // The decimal digits are contiguous in UTF-16, so subtracting '0' turns the digit
            // character into its value; for "h3", '3' - '0' gives 3.
            return name[1] - '0';
        }

        // Zero marks any non-heading, so callers can test the result against 0 instead of checking
        // Headings separately.
        return 0;
    }

    /// <summary>Tags that are void (have no content).</summary>
    public static readonly HashSet<string> Void = new HashSet<string>(System.StringComparer.Ordinal)
    {
        StringTable.GetString42(), StringTable.GetString43(), StringTable.CachedString4450(), StringTable.CachedString4451(), StringTable.GetString44(),
        StringTable.GetString45(), StringTable.GetString46(), StringTable.CachedString4452(), StringTable.GetString47(), StringTable.GetString48(),
        StringTable.GetString49(), StringTable.CachedString4453(), StringTable.GetString50(), StringTable.GetString51(), StringTable.CachedString4454(),
        StringTable.GetString52(), StringTable.GetString53(), StringTable.GetString54()
    };

    /// <summary>Tags whose content is uninterpreted raw text: the tokenizer does not scan inside them.</summary>
    public static readonly HashSet<string> RawText = new HashSet<string>(System.StringComparer.Ordinal)
    {
        StringTable.GetString55(), StringTable.GetString38(), StringTable.CachedString4455(), StringTable.CachedString4456(), StringTable.CachedString4457(),
        StringTable.CachedString4458()
    };

    /// <summary>Raw-text elements whose contents are still entity-decoded.</summary>
    public static readonly HashSet<string> EscapableRawText = new HashSet<string>(System.StringComparer.Ordinal)
    {
        StringTable.CachedString4459(), StringTable.GetString4316()
    };

    /// <summary>Tags whose content is never rendered.</summary>
    public static readonly HashSet<string> Invisible = new HashSet<string>(System.StringComparer.Ordinal)
    {
        StringTable.GetString55(), StringTable.GetString38(), StringTable.GetString4317(), StringTable.GetString4316(), StringTable.GetString57(),
        StringTable.GetString56(), StringTable.GetString51(), StringTable.GetString50(), StringTable.GetString43()
    };

    /// <summary>Tags that belong in the document head.</summary>
    public static readonly HashSet<string> HeadOnly = new HashSet<string>(System.StringComparer.Ordinal)
    {
        StringTable.GetString43(), StringTable.CachedString4450(), StringTable.CachedString4451(), StringTable.GetString50(), StringTable.GetString51(),
        StringTable.GetString56(), StringTable.GetString55(), StringTable.GetString38(), StringTable.GetString57(), StringTable.GetString4316()
    };

    /// <summary>Tags whose start implicitly closes an open paragraph.</summary>
    public static readonly global::System.Collections.Generic.HashSet<string> ClosesParagraph = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal)
    {
        // This set resembles Block but is not a subset or superset of it. Block holds entries this
        // set lacks (GetString4347, GetString32, GetString45, GetString4395, GetString4394,
        // CachedString4464, GetString56), and this set holds entries Block lacks
        // (CachedString4461, CachedString4462, CachedString4463, CachedString4455). A tag's block
        // status and its paragraph-closing status must therefore be edited independently. It also
        // contains every entry of Headings and TableSections.
        StringTable.GetString4342(), StringTable.GetString4341(), StringTable.GetString4339(), StringTable.GetString4337(), StringTable.GetString206(),
        StringTable.CachedString4409(), StringTable.CachedString4410(), StringTable.CachedString4460(), StringTable.GetString4335(), StringTable.GetString4331(),
        StringTable.CachedString4411(), StringTable.GetString4338(), StringTable.GetString4345(), StringTable.GetString4344(), StringTable.GetString4381(),
        StringTable.GetString4323(), StringTable.GetString4324(), StringTable.GetString4325(), StringTable.GetString4326(), StringTable.GetString4327(),
        StringTable.GetString4328(), StringTable.GetString4343(), StringTable.CachedString4412(), StringTable.GetString47(), StringTable.CachedString4461(),
        StringTable.GetString4346(), StringTable.CachedString4413(), StringTable.GetString4336(), StringTable.GetString4321(), StringTable.GetString4334(),
        StringTable.CachedString4462(), StringTable.GetString220(), StringTable.CachedString4463(), StringTable.GetString4340(), StringTable.CachedString4414(),
        StringTable.GetString198(), StringTable.GetString4320(), StringTable.CachedString4455(), StringTable.GetString4329(), StringTable.GetString4333(),
        StringTable.GetString4332(), StringTable.GetString4330(), StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4378(),
        StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370()
    };

    /// <summary>The heading tags.</summary>
    public static readonly global::System.Collections.Generic.HashSet<string> Headings = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal)
    {
        // These are the same six StringTable entries listed in ClosesParagraph and Block.
        // HeadingLevel never reads this set, so editing it does not change what HeadingLevel
        // returns.
        StringTable.GetString4323(), StringTable.GetString4324(), StringTable.GetString4325(), StringTable.GetString4326(), StringTable.GetString4327(),
        StringTable.GetString4328()
    };

    /// <summary>The table section tags.</summary>
    public static readonly global::System.Collections.Generic.HashSet<string> TableSections = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal)
    {
        // Each of these three names is also a key in ImplicitlyCloses, and each of their closer
        // sets contains all three. Opening any table section therefore implicitly closes an open
        // one of any of the three kinds.
        StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379()
    };

    /// <summary>Tags that render as block-level boxes.</summary>
    public static readonly global::System.Collections.Generic.HashSet<string> Block = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal)
    {
        // IsBlock answers from this set alone. It also holds GetString4395 and GetString4394,
        // which are ImplicitlyCloses keys but not paragraph closers.
        StringTable.GetString4342(), StringTable.GetString4341(), StringTable.GetString4339(), StringTable.GetString4337(), StringTable.GetString206(),
        StringTable.GetString4333(), StringTable.CachedString4409(), StringTable.CachedString4410(), StringTable.CachedString4460(), StringTable.GetString4335(),
        StringTable.GetString4331(), StringTable.GetString4332(), StringTable.CachedString4411(), StringTable.GetString4338(), StringTable.GetString4345(),
        StringTable.GetString4344(), StringTable.GetString4381(), StringTable.GetString4323(), StringTable.GetString4324(), StringTable.GetString4325(),
        StringTable.GetString4326(), StringTable.GetString4327(), StringTable.GetString4328(), StringTable.GetString4343(), StringTable.CachedString4412(),
        StringTable.GetString47(), StringTable.GetString4329(), StringTable.GetString4346(), StringTable.CachedString4413(), StringTable.GetString4336(),
        StringTable.GetString4321(), StringTable.GetString4334(), StringTable.GetString220(), StringTable.GetString4340(), StringTable.CachedString4414(),
        StringTable.GetString198(), StringTable.GetString4320(), StringTable.GetString4347(), StringTable.GetString32(), StringTable.GetString4380(),
        StringTable.GetString4330(), StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4378(), StringTable.GetString4369(),
        StringTable.GetString4379(), StringTable.GetString4370(), StringTable.GetString45(), StringTable.GetString4395(), StringTable.GetString4394(),
        StringTable.CachedString4464(), StringTable.GetString56()
    };

    /// <summary>Opening element names that, arriving while the key element is open, implicitly close it first.</summary>
    public static readonly global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.HashSet<string>> ImplicitlyCloses = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.HashSet<string>>(global::System.StringComparer.Ordinal)
    {
        // The key is the element currently open, and its set lists incoming start-tag names that
        // close it first; an element that is not a key has no entry here. Where a key appears in
        // its own set, a repeated sibling closes the previous one. The relation is not symmetric.
        // For example, opening GetString4395 while GetString4394 is open closes it, because that
        // key's set holds both names, but opening GetString4394 while GetString4395 is open does
        // not, because GetString4395's set holds only itself. The five keys GetString4378, 4369,
        // 4379, 4380 and 4370 share an identical nine-name set.
        [StringTable.GetString4329()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4329(), StringTable.GetString4334() },
        [StringTable.GetString4332()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4332(), StringTable.GetString4333(), StringTable.GetString4334() },
        [StringTable.GetString4333()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4332(), StringTable.GetString4333(), StringTable.GetString4334() },
        [StringTable.GetString4395()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4395() },
        [StringTable.GetString4394()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4395(), StringTable.GetString4394() },
        [StringTable.GetString4330()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4334(), StringTable.GetString4380(), StringTable.GetString4370() },
        [StringTable.GetString4318()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4334(), StringTable.GetString4370() },
        [StringTable.GetString4319()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4334(), StringTable.GetString4370() },
        [StringTable.GetString4378()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370(), StringTable.GetString4334() },
        [StringTable.GetString4369()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370(), StringTable.GetString4334() },
        [StringTable.GetString4379()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370(), StringTable.GetString4334() },
        [StringTable.GetString4380()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370(), StringTable.GetString4334() },
        [StringTable.GetString4370()] = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4330(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4380(), StringTable.GetString4370(), StringTable.GetString4334() }
    };
}
