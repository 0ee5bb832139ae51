using System.Text.RegularExpressions;

namespace AlnoTo.Licensing;

/// <summary>
/// The identifier scheme for licensable features.
/// </summary>
/// <remarks>
/// <para>
/// A feature identifier is a small, namespaced, dot-path string such as <c>excel.write</c>,
/// <c>excel.*</c>, <c>convert.*</c> or <c>*</c>. The scheme names everything licensable,
/// and changing its shape is a breaking change to every signed licence.
/// </para>
/// <para>
/// A product is written with a <c>product:</c> qualifier (<c>excel:write</c>); when that qualifier
/// is omitted, the default <c>wellavik:</c> prefix is added — <c>excel.write</c> is taken
/// to be <c>wellavik:excel.write</c>. <c>*</c> means every feature of <em>every</em> product. A grant covers
/// a feature when it is <c>*</c>, when it equals the feature, when it is a wildcard (<c>excel.*</c>)
/// over a prefix the feature falls under, or when the feature lies beneath it — see <see cref="Covers"/>.
/// </para>
/// <para>
/// A legacy licence written for PDF Toolkit 1.0 grants the single identifier <c>pdftools</c>;
/// it covers every feature beneath <c>pdftools</c>.
/// </para>
/// </remarks>
public static partial class FeatureIds
{
    /// <summary>The legacy PDF Toolkit 1.0 grant; see <see cref="FeatureIds"/>.</summary>
    public const string LegacyProduct = "pdftools";

    /// <summary>
    /// The longest identifier <see cref="FeatureIds.IsValid"/> accepts. An identifier is a
    /// short, structured token; a licence carrying kilobytes of "identifiers" is abuse rather
    /// than a licence.
    /// </summary>
    public const int MaxLength = 128;

    /// <summary>
    /// An optional qualifier is a lowercase product name plus colon; the path is dot-separated
    /// segments, optionally ending in `.*`, or a lone `*`, so `excel:*` is valid but a mid-path `*`
    /// is not.
    /// </summary>
    [GeneratedRegex(@"^(\*|([a-z][a-z0-9]*:)?([A-Za-z0-9_\-]+(\.[A-Za-z0-9_\-]+)*(\.\*)?|\*))$")]
    private static partial Regex Grammar();

    /// <summary>
    /// Whether <paramref name="id"/> is a valid feature grant entry: <c>*</c>, a bare identifier
    /// (<c>excel.write</c>), a qualified one (<c>excel:write</c>), or either with
    /// a <c>.*</c> wildcard. Case-sensitive; empty and <c>null</c> are not valid.
    /// </summary>
    public static bool IsValid(string? id)
    {
        // The length cap runs before the regex, so oversized input never reaches matching; zero
        // length rejects the empty string.
        if (id is null || id.Length is <= 0 or > MaxLength)
        {
            return false;
        }

        return Grammar().IsMatch(id);
    }

    /// <summary>
    /// <paramref name="id"/> in its qualified form: a bare identifier (one without a colon) gets
    /// the <c>wellavik:</c> prefix — <c>excel.write</c> is <c>wellavik:excel.write</c>; an
    /// already-qualified entry is unchanged. <c>*</c> is left as <c>*</c> — the every-product
    /// wildcard, product-less. Throws <see cref="ArgumentNullException"/> for <c>null</c>.
    /// </summary>
    public static string Normalize(string id)
    {
        ArgumentNullException.ThrowIfNull(id);

        // Any colon counts as qualified. `*` stays product-less so ProductOf gives the empty
        // string for it.
        if (id == "*" || id.Contains(':'))
        {
            return id;
        }

        // `excel.write` becomes `wellavik:excel.write`, whose product is wellavik, not excel, so it
        // never equals or falls under `excel:write`.
        return "wellavik:" + id;
    }

    /// <summary>
    /// The product an identifier belongs to — the part before the colon of its normalised form —
    /// or the empty string for <c>*</c>, which belongs to every product.
    /// </summary>
    public static string ProductOf(string id)
    {
        var normalized = Normalize(id);
        var separator = normalized.IndexOf(':', StringComparison.Ordinal);
        // `excel:write` gives `excel`; `*` has no colon and gives the empty string.
        return separator < 0 ? string.Empty : normalized[..separator];
    }

    /// <summary>
    /// Whether a licence carrying <paramref name="grant"/> gives access to
    /// <paramref name="feature"/>. Both sides are normalised first, so grants work whichever form
    /// they are written in: <c>*</c> covers everything; a grant equal to the
    /// feature covers it; a grant ending in <c>*</c> (<c>excel.*</c>, <c>excel:*</c>) covers any
    /// feature starting with what precedes the <c>*</c>; and any other grant covers the features
    /// one or more dot segments beneath it. Throws <see cref="ArgumentNullException"/> for <c>null</c>.
    /// </summary>
    public static bool Covers(string grant, string feature)
    {
        // Checked here so the exception names grant or feature rather than Normalize's parameter.
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(feature);

        var normalizedGrant = Normalize(grant);
        // Legacy `pdftools` becomes `wellavik:pdftools` and covers `pdftools.merge` through the
        // beneath rule below, but not `pdftools:merge`.
        var normalizedFeature = Normalize(feature);

        if (normalizedGrant == "*" || normalizedGrant == normalizedFeature)
        {
            return true;
        }

        // `excel.*` → prefix `excel.` ; `excel:*` → prefix `excel:`.
        if (normalizedGrant.EndsWith(".*", StringComparison.Ordinal) || normalizedGrant.EndsWith("*", StringComparison.Ordinal))
        {
            // Only the `*` is dropped: `wellavik:excel.*` keeps its dot, covering
            // `wellavik:excel.write` and deeper paths but not `wellavik:excel` or `wellavik:excelx`.
            var prefix = normalizedGrant[..^1];
            return normalizedFeature.StartsWith(prefix, StringComparison.Ordinal);
        }

        // a feature beneath the grant — exact match already returned above
        return normalizedFeature.Length > normalizedGrant.Length
            && normalizedFeature[normalizedGrant.Length] == '.'
            && normalizedFeature.StartsWith(normalizedGrant, StringComparison.Ordinal);
    }
}
