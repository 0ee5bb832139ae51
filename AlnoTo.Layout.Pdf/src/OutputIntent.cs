using System;
using System.Collections.Generic;
using AlnoTo.Imaging.Farbe;
using AlnoTo.Pdf.Colors;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// An Output Intent as PDF/X wants one: a declaration of what the colours are meant to print as, made
/// by the document and not left to a reader's guess.
/// </summary>
/// <remarks>
/// <para>
/// PDF/X-3:2002 §6.1.2 and PDF/X-4 require the document's <c>OutputIntents</c> array to contain an
/// entry with <c>S /GTS_PDFX</c> — a <c>/DestOutputProfile</c> naming the ICC profile of the press
/// the work is being made for, plus the <c>/OutputConditionIdentifier</c>. Without that entry the
/// file's colours are not defined for the output device — the conformance checker refuses it and a
/// print house will not accept it.
/// </para>
/// </remarks>
public sealed class OutputIntent {
    /// <summary>The registrar the standard condition names are filed under.</summary>
    public const string IccRegistryName = "http://www.color.org";

    private readonly string conditionIdentifierField;
    private string? conditionField;
    private string? registryNameField;
    private string? infoField;
    private byte[]? iccProfileField;
    /// <summary>
    /// Nullable so that "not stated" is kept apart from any number; Validate and IsCmykCondition
    /// both branch on the null.
    /// </summary>
    private int? iccComponentsField;
    private OutputProfileReference? externalProfileReferenceField;

    /// <summary>Initialises an intent under the given condition identifier.</summary>
    public OutputIntent(string conditionIdentifier) {
        // A null argument throws ArgumentNullException. Empty or whitespace-only text throws
        // ArgumentException below.
        ArgumentNullException.ThrowIfNull(conditionIdentifier, nameof(conditionIdentifier));
        if (string.IsNullOrWhiteSpace(conditionIdentifier)) {
            throw new ArgumentException("Must not be empty.", nameof(conditionIdentifier));
        }
        // Stored trimmed, so " FOGRA39 " becomes "FOGRA39" and the registry lookup sees the bare
        // name.
        conditionIdentifierField = conditionIdentifier.Trim();
    }

    /// <summary>The condition identifier (for example <c>FOGRA39</c>).</summary>
    public string ConditionIdentifier => conditionIdentifierField;

    /// <summary>The human-readable name of the output condition.</summary>
    public string? Condition { get => conditionField; set => conditionField = value; }

    /// <summary>The registry the condition is filed under.</summary>
    public string? RegistryName { get => registryNameField; set => registryNameField = value; }

    /// <summary>The <c>/Info</c> entry of the output intent.</summary>
    public string? Info { get => infoField; set => infoField = value; }

    /// <summary>The destination ICC profile, when supplied; copied on every get and set.</summary>
    public byte[]? IccProfile {
        // Every get returns a fresh copy, so a caller that edits the result never changes the
        // stored profile.
        get => iccProfileField is { } profile ? (byte[])profile.Clone() : null;
        // Copying on set keeps the intent from sharing the caller's array. Null clears the
        // profile.
        set => iccProfileField = value is null ? null : (byte[])value.Clone();
    }

    /// <summary>
    /// Gets the caller-supplied ICC profile bytes without cloning. Callers that may modify the
    /// bytes should use <see cref="IccProfile"/>, which returns a defensive copy.
    /// </summary>
    public byte[]? IccProfileBytes => iccProfileField;

    /// <summary>The channel count of <see cref="IccProfile"/> — 1, 3 or 4.</summary>
    public int? IccComponents { get => iccComponentsField; set => iccComponentsField = value; }

    /// <summary>
    /// The ICC profile carried by reference — a URL with the MD5 that says what should be there.
    /// </summary>
    /// <remarks>
    /// When set, <see cref="Validate"/> accepts the intent without an embedded profile.
    /// </remarks>
    public OutputProfileReference? ExternalProfileReference {
        get => externalProfileReferenceField;
        set => externalProfileReferenceField = value;
    }

    /// <summary>Builds an intent whose profile is carried by URL and check-sum rather than in the document.</summary>
    /// <param name="conditionIdentifier">The condition identifier.</param>
    /// <param name="url">Where the profile lives.</param>
    /// <param name="checksum">The profile's MD5 — sixteen bytes.</param>
    /// <param name="iccComponents">The profile's channel count — 1, 3 or 4.</param>
    /// <param name="profileName">The profile's name.</param>
    public static OutputIntent ExternalReference(string conditionIdentifier, string url,
                                                 byte[] checksum, int iccComponents, string profileName) {
        ArgumentNullException.ThrowIfNull(url, nameof(url));
        ArgumentNullException.ThrowIfNull(checksum, nameof(checksum));
        // Null checks come before the blank-URL test, so a null argument surfaces as
        // ArgumentNullException rather than ArgumentException.
        ArgumentNullException.ThrowIfNull(profileName, "ProfileName");
        if (string.IsNullOrWhiteSpace(url)) {
            throw new ArgumentException("URL must not be empty.", nameof(url));
        }
        // Only the length is checked, and any sixteen bytes are accepted as the digest.
        if (checksum.Length != 16) {
            throw new ArgumentException("CheckSum must be a 16 byte MD5 identifier.", nameof(checksum));
        }
        // This is the same component rule that Custom, FromProfile and Validate apply.
        if (!IccProfileStream.IsValidComponentCount(iccComponents)) {
            throw new ArgumentException(
                $"ICC profile component count must be 1, 3 or 4, got {iccComponents}).",
                "components");
        }
        // The constructor still rejects a null or blank identifier. The checksum is cloned and the
        // URL trimmed, so the stored reference does not share the caller's array.
        return new OutputIntent(conditionIdentifier) {
            IccComponents = iccComponents,
            ExternalProfileReference = new OutputProfileReference(
                url.Trim(), (byte[])checksum.Clone(), iccComponents, profileName),
        };
    }

    /// <summary>
    /// The closed-registry condition for a coated sheet on offset — the figure most colour
    /// pipelines map to when a job brief just says '<c>coated</c>'.
    /// </summary>
    public static OutputIntent CoatedFogra39() => new("CGATS21_CRPC8") {
        Condition = Strings.StringTable.ao(),
        RegistryName = IccRegistryName,
    };

    /// <summary>The closed-registry condition for an uncoated sheet — newsprint-class stock or plain paper.</summary>
    public static OutputIntent UncoatedFogra47() => new("Color_Conventional_CF64_Plus_TVI") {
        Condition = Strings.StringTable.aQ(),
        RegistryName = IccRegistryName,
    };

    /// <summary>The closed-registry condition for ISO 12647-3 newspaper printing on newsprint.</summary>
    public static OutputIntent IsoNewspaper() => new("Coated_GRACoL_2006") {
        Condition = "Coated_GRACoL_2006",
        RegistryName = IccRegistryName,
    };

    /// <summary>The closed-registry condition for gravure-class coated publication stock.</summary>
    public static OutputIntent GracolCoated() => new("Coated_OffsetL_CRPC3") {
        Condition = Strings.StringTable.ar(),
        RegistryName = IccRegistryName,
    };

    /// <summary>The closed-registry condition for coated web offset printing — SWOP v2.</summary>
    public static OutputIntent SwopCoated() => new("Coated_Gracol2013_CRPC6") {
        Condition = Strings.StringTable.@as(),
        RegistryName = IccRegistryName,
    };

    /// <summary>
    /// The registry condition with the given short name, or <see langword="null"/>.
    /// </summary>
    /// <param name="name">The case-insensitive short name.</param>
    public static OutputIntent? NamedCondition(string name) => name?.Trim().ToLowerInvariant() switch {
        "fogra39" => CoatedFogra39(),
        var s when s == Strings.StringTable.at() => UncoatedFogra47(),
        var s when s == Strings.StringTable.aU() => IsoNewspaper(),
        var s when s == Strings.StringTable.au() => GracolCoated(),
        var s when s == Strings.StringTable.aV() => SwopCoated(),
        _ => null,
    };

    /// <summary>The short name of a registry condition.</summary>
    public string? ShortConditionName => ConditionIdentifier switch {
        "CGATS21_CRPC8" => "fogra39",
        "Color_Conventional_CF64_Plus_TVI" => Strings.StringTable.aW(),
        "Coated_GRACoL_2006" => "openPrinting",
        "Coated_OffsetL_CRPC3" => Strings.StringTable.aX(),
        "Coated_Gracol2013_CRPC6" => "swop",
        _ => null,
    };

    /// <summary>Builds an intent from an explicit ICC profile and component count.</summary>
    public static OutputIntent Custom(string conditionIdentifier, byte[] iccProfile, int iccComponents) {
        // The bytes are not parsed here, so the declared count is taken on trust.
        // ProfileChannelMismatch can report any disagreement later.
        ArgumentNullException.ThrowIfNull(iccProfile, nameof(iccProfile));
        if (iccProfile.Length == 0) {
            throw new ArgumentException("ICC profile data must not be empty.", nameof(iccProfile));
        }
        if (!IccProfileStream.IsValidComponentCount(iccComponents)) {
            throw new ArgumentException(
                $"ICC profile component count must be 1, 3 or 4, got {iccComponents}).",
                "components");
        }
        // The IccProfile setter clones the array, so later edits to the caller's array do not
        // reach the intent.
        return new OutputIntent(conditionIdentifier) {
            IccProfile = iccProfile,
            IccComponents = iccComponents,
        };
    }

    /// <summary>
    /// Builds an intent whose component count is <em>read from the profile itself</em> rather than
    /// supplied beside it. This is the constructor to use when the caller holds the ICC bytes: the
    /// profile declares its own channel count, and deriving it here removes the one failure the
    /// two-argument form invites — a CMYK profile advertised as RGB.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="iccProfile"/> is not a usable ICC profile, or its colour space carries a
    /// component count PDF/X does not accept.
    /// </exception>
    public static OutputIntent FromProfile(string conditionIdentifier, byte[] iccProfile) {
        ArgumentNullException.ThrowIfNull(iccProfile, nameof(iccProfile));
        if (iccProfile.Length == 0) {
            throw new ArgumentException("ICC profile data must not be empty.", nameof(iccProfile));
        }
        // The type is fully qualified because the IccProfile property on this class hides the type
        // name.
        if (!AlnoTo.Imaging.Farbe.IccProfile.TryParse(iccProfile, out var profile)) {
            throw new ArgumentException("The bytes are not a usable ICC profile.", nameof(iccProfile));
        }
        // The count comes from the profile's own colour space, so it cannot disagree with the
        // bytes the way a count supplied by the caller can.
        var components = profile.ChannelCount;
        if (!IccProfileStream.IsValidComponentCount(components)) {
            throw new ArgumentException(
                $"The ICC profile's data colour space '{profile.DataColorSpace}' carries {components} components, not the 1, 3 or 4 PDF/X allows." + Strings.StringTable.BB(),
                nameof(iccProfile));
        }
        return new OutputIntent(conditionIdentifier) {
            IccProfile = iccProfile,
            IccComponents = components,
        };
    }

    /// <summary>
    /// Returns the channel count the carried profile <em>actually</em> has when it disagrees with
    /// <see cref="IccComponents"/>; <c>-1</c> when the profile cannot be parsed; or
    /// <see langword="null"/> when the two agree, or when no profile or no component count is set.
    /// </summary>
    public int? ProfileChannelMismatch() {
        // Reads the stored array without copying, because it is only parsed here and never handed
        // out.
        var bytes = IccProfileBytes;
        // Nothing to compare yields null. An empty array counts as no profile, matching the rule
        // in Validate.
        if (bytes is null || bytes.Length == 0 || iccComponentsField is not { } declared) {
            return null;
        }
        if (!AlnoTo.Imaging.Farbe.IccProfile.TryParse(bytes, out var profile)) {
            // -1 keeps "cannot parse" apart from agreement (null) and from a real channel count.
            return -1;
        }
        // For example, a declared count of 3 on a CMYK profile returns 4, and a declared 4 on that
        // profile returns null.
        return profile.ChannelCount == declared ? null : profile.ChannelCount;
    }

    /// <summary>
    /// Whether <see cref="ConditionIdentifier"/> names a condition in the closed registry list.
    /// Such a condition is defined purely by name, so the intent may omit the profile.
    /// </summary>
    public bool IsKnownRegistryCondition =>
        KnownRegistryConditions.Contains(ConditionIdentifier.Trim());

    /// <summary>
    /// Whether the carried profile is a CMYK profile — the overwhelming case for PDF/X. Falls back
    /// to the registry identifier when the component count was not stated.
    /// </summary>
    public bool IsCmykCondition => IccComponents is { } components ? components == 4 : IsKnownRegistryCondition;

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when a profiled intent declares no component
    /// count or one PDF/X does not accept, or when an intent without a profile names no known
    /// registry condition.
    /// </summary>
    public void Validate() {
        // Any external reference ends validation here, so embedded bytes or a component count set
        // beside it are not checked by this method.
        if (externalProfileReferenceField is not null) {
            return;
        }
        var bytes = IccProfileBytes;
        // Only a non-empty profile counts as embedded. An empty array falls through to the
        // registry check, just like null.
        if (bytes is { Length: > 0 }) {
            // A profile with no stated count is rejected rather than guessed at, because the count
            // has to be written out alongside the profile.
            if (IccComponents is not { } components) {
                throw new InvalidOperationException(
                    $"Output intent '{ConditionIdentifier}" + Strings.StringTable.BC());
            }
            // The public setter accepts any integer, so a count that bypassed the factories is
            // checked again here.
            if (!IccProfileStream.IsValidComponentCount(components)) {
                throw new InvalidOperationException(
                    $"Output intent '{ConditionIdentifier}' declares {components}{Strings.StringTable.BD()}" + " Output intents take 1, 3 or 4.");
            }
            // Registry membership is not required once a profile is embedded. A custom identifier
            // with its own profile is valid.
            return;
        }
        // With neither a profile nor a reference, the identifier alone has to define the
        // condition, so it must appear in the registry set.
        if (!IsKnownRegistryCondition) {
            throw new InvalidOperationException(
                $"Output intent '{ConditionIdentifier}' has no ICC profile and is not a known registry condition.");
        }
    }

    /// <summary>
    /// The comparison is case-insensitive, so "cgats21_crpc8" matches "CGATS21_CRPC8", and a
    /// duplicate entry differing only in case would collapse to one.
    /// </summary>
    private static readonly HashSet<string> KnownRegistryConditions = new(StringComparer.OrdinalIgnoreCase) {
        "CGATS21_CRPC4",
        "CGATS21_CRPC5",
        "CGATS21_CRPC6",
        "CGATS21_CRPC7",
        "CGATS21_CRPC8",
        "CGATS21_CRPC9",
        "CGATS21_CRPC10",
        "Color_Conventional_CF64_Plus_TVI",
        "Coated_Fogra39L_VIGC_300",
        "Coated_Gracol_2007",
        "Coated_GRACoL_2006",
        "Coated_Gracol2013_CRPC6",
        "Coated_Japan_Color_2001",
        "Coated_Japan_Color_2003_CRPC7",
        "Coated_OffsetL_CRPC3",
        "Coated_PSO_LWC_Improved_CRPC8",
        "Uncoated_FOGRA29L_ISO12647",
    };
}
