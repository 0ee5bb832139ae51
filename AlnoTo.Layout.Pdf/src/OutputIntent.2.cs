namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Zeiger auf ein extern liegendes <c>/DestOutputProfile</c>, statt es einzubetten.
/// </summary>
/// <param name="Url">Adresse des Profils.</param>
/// <param name="CheckSum">MD5-Pruefsumme des Profils (16 Byte).</param>
/// <param name="Components">Farbkanalzahl des Profils (<c>/N</c>).</param>
/// <param name="ProfileName">Anzeigename des Profils.</param>
public sealed record OutputProfileReference(string Url, byte[] CheckSum,
    int Components, string ProfileName);

/// <summary>
/// PDF-Kennung einer Druckbedingung (<c>/OutputConditionIdentifier</c>) — fuer eine CMYK-
/// PDF/X-Datei ist sie Pflicht; mit <see cref="IccProfile"/> kommt das
/// Ausgabeprofil (<c>/DestOutputProfile</c>) dazu.
/// </summary>
public sealed class OutputIntent
{
    /// <summary>
    /// Kennung des <c>/RegistryName</c>-Registers der OutputIntent-Bedingungen — fuer jede
    /// Druckbedingung der Registry fest dieselbe URL.
    /// </summary>
    public const string IccRegistryName = "http://www.color.org";

    /// <summary>
    /// This field is set only through the IccProfile setter, which stores a copy, so a caller's
    /// array is never held here.
    /// </summary>
    private byte[]? _iccProfile;

    public OutputIntent(string conditionIdentifier)
    {
        ArgumentNullException.ThrowIfNull(conditionIdentifier);
        if (string.IsNullOrWhiteSpace(conditionIdentifier))
            throw new ArgumentException(
                "Die Kennung der Druckbedingung (/OutputConditionIdentifier) ist ein Pflichteintrag " +
                "und darf nicht leer sein.", nameof(conditionIdentifier));
        // The identifier is stored trimmed, so " FOGRA39 " becomes "FOGRA39". ShortConditionName
        // compares it exactly and case-sensitively, while IsKnownRegistryCondition ignores case.
        // "fogra39" is therefore a registry condition but has no short name.
        ConditionIdentifier = conditionIdentifier.Trim();
    }

    /// <summary>
    /// Die Kennung der Druckbedingung — bei den Registry-Profilen eines der kanonischen Symbole
    /// aus <see cref="KnownRegistryConditions"/> (<c>FOGRA39</c>, <c>ISOnewspaper26v4</c>,
    /// <c>CGATS TR 006</c>, …).
    /// </summary>
    public string ConditionIdentifier { get; }

    /// <summary>
    /// Condition, RegistryName and Info are optional and are not checked by Validate.
    /// </summary>
    public string? Condition { get; set; }
    public string? RegistryName { get; set; }
    public string? Info { get; set; }

    /// <summary>
    /// Die eingebetteten Bytes des ICC-Profils. Eine Kopie geht hinein,
    /// lesend kommt eine neue zurueck.
    /// </summary>
    public byte[]? IccProfile
    {
        // Every read returns a fresh clone, so changing the returned array never alters the stored
        // profile.
        get => _iccProfile is null ? null : (byte[])_iccProfile.Clone();
        set => _iccProfile = value is null ? null : (byte[])value.Clone();
    }

    /// <summary>
    /// Die eingebetteten Profilbytes <b>ohne</b> Kopie — fuer Leser, die das Profil nur lesen.
    /// </summary>
    /// <remarks>
    /// <b>Vertrag:</b> nicht mutieren. Zum Aendern geht man ueber <see cref="IccProfile"/>.
    /// </remarks>
    public byte[]? IccProfileBytes => _iccProfile;

    /// <summary>Anzahl Farbkomponenten (<c>/N</c>) des eingebetteten Profils (4 für CMYK).</summary>
    public int? IccComponents { get; set; }

    /// <summary>
    /// Adresse eines <b>extern referenzierten</b> Ausgabeprofils (<c>/DestOutputProfileRef</c>);
    /// das Profil wird dann nicht eingebettet.
    /// </summary>
    public OutputProfileReference? ExternalProfileReference { get; set; }

    /// <summary>
    /// Baut eine Druckbedingung <b>ohne</b> eingebettetes Profil: die Referenz zeigt auf das
    /// Profil und traegt dessen Pruefsumme und Kanalzahl.
    /// </summary>
    public static OutputIntent ExternalReference(
        string conditionIdentifier, string url, byte[] checksum,
        int iccComponents, string profileName)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(checksum);
        ArgumentNullException.ThrowIfNull(profileName);
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("Die URL des externen Ausgabeprofils darf nicht leer sein.", nameof(url));
        // An MD5 digest is always 16 bytes; any other length cannot be that checksum.
        if (checksum.Length != 16)
            throw new ArgumentException(
                "Die MD5-Pruefsumme des externen Profils muss 16 Byte lang sein.", nameof(checksum));
        if (!AlnoTo.Pdf.Colors.IccProfileStream.IsValidComponentCount(iccComponents))
            throw new ArgumentException(
                $"Ein ICC-Ausgabeprofil hat 1, 3 oder 4 Farbkanaele (/N), angegeben wurde {iccComponents}.",
                nameof(iccComponents));
        // The constructor rejects a null or blank identifier. IccComponents is set to the same
        // count as the reference, so IsCmykCondition can decide from the channel count without an
        // embedded profile. The checksum is cloned, so later changes to the caller's array do not
        // reach the reference.
        return new OutputIntent(conditionIdentifier)
        {
            IccComponents = iccComponents,
            ExternalProfileReference = new OutputProfileReference(
                url.Trim(), (byte[])checksum.Clone(), iccComponents, profileName),
        };
    }

    /// <summary>Coated FOGRA39 (ISO 12647-2:2004).</summary>
    public static OutputIntent CoatedFogra39() => new("FOGRA39")
    {
        Condition = "Coated FOGRA39 (ISO 12647-2:2004)",
        RegistryName = IccRegistryName,
    };

    /// <summary>PSO Uncoated ISO12647 (ECI) — FOGRA47.</summary>
    public static OutputIntent UncoatedFogra47() => new("FOGRA47")
    {
        Condition = "PSO Uncoated ISO12647 (ECI)",
        RegistryName = IccRegistryName,
    };

    /// <summary>ISO News 26v4 — der Zeitungsdruck-Standard.</summary>
    public static OutputIntent IsoNewspaper() => new("ISOnewspaper26v4")
    {
        Condition = "ISOnewspaper26v4",
        RegistryName = IccRegistryName,
    };

    /// <summary>GRACoL 2006 Coated 1 v2 (TR 006) — gestrichenes Papier.</summary>
    public static OutputIntent GracolCoated() => new("CGATS TR 006")
    {
        Condition = "GRACoL2006_Coated1v2",
        RegistryName = IccRegistryName,
    };

    /// <summary>SWOP Coated v2 (TR 001) — der US-Standard.</summary>
    public static OutputIntent SwopCoated() => new("CGATS TR 001")
    {
        Condition = "U.S. Web Coated (SWOP) v2",
        RegistryName = IccRegistryName,
    };

    /// <summary>
    /// Name → Druckbedingung:
    /// <c>coatedFogra39</c> / <c>uncoatedFogra47</c> / <c>isoNewspaper</c> / <c>gracolCoated</c> /
    /// <c>swopCoated</c> (Schreibweise egal), sonst <c>null</c>.
    /// </summary>
    public static OutputIntent? NamedCondition(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "coatedfogra39" => CoatedFogra39(),
        "uncoatedfogra47" => UncoatedFogra47(),
        "isonewspaper" => IsoNewspaper(),
        "gracolcoated" => GracolCoated(),
        "swopcoated" => SwopCoated(),
        _ => null,
    };

    /// <summary>
    /// Der Kurzname der Druckbedingung, passend zu <see cref="NamedCondition"/>.
    /// Unbekannte Kennungen liefern <c>null</c>.
    /// </summary>
    public string? ShortConditionName => ConditionIdentifier switch
    {
        "FOGRA39" => "coatedFogra39",
        "FOGRA47" => "uncoatedFogra47",
        "ISOnewspaper26v4" => "isoNewspaper",
        "CGATS TR 006" => "gracolCoated",
        "CGATS TR 001" => "swopCoated",
        _ => null,
    };

    /// <summary>
    /// Eigene Druckbedingung aus Kennung + ICC-Profilbytes, <b>Kanalzahl</b> des Profils explizit
    /// (<c>1|3|4</c>). Wer das Profil schon als Bytes hat, nimmt <see cref="FromProfile"/> —
    /// sie liest die Kanalzahl selbst.
    /// </summary>
    public static OutputIntent Custom(string conditionIdentifier, byte[] iccProfile, int iccComponents)
    {
        ArgumentNullException.ThrowIfNull(iccProfile);
        // The bytes are never parsed here, so the stated channel count is not compared with the
        // profile. ProfileChannelMismatch can check that afterwards.
        if (iccProfile.Length == 0)
            throw new ArgumentException("Ein ICC-Profil darf nicht leer sein.", nameof(iccProfile));
        if (!AlnoTo.Pdf.Colors.IccProfileStream.IsValidComponentCount(iccComponents))
            throw new ArgumentException(
                $"Ein ICC-Ausgabeprofil hat 1, 3 oder 4 Farbkanaele (/N), angegeben wurde {iccComponents}.",
                nameof(iccComponents));
        // The IccProfile setter stores a copy of the bytes.
        return new OutputIntent(conditionIdentifier) { IccProfile = iccProfile, IccComponents = iccComponents };
    }

    /// <summary>
    /// Wie <see cref="Custom"/>, die Kanalzahl aber aus dem Profil selbst.
    /// </summary>
    public static OutputIntent FromProfile(string conditionIdentifier, byte[] iccProfile)
    {
        ArgumentNullException.ThrowIfNull(iccProfile);
        if (iccProfile.Length == 0)
            throw new ArgumentException("Ein ICC-Profil darf nicht leer sein.", nameof(iccProfile));
        // Unlike Custom, this method requires readable profile bytes, because the channel count
        // comes from the profile itself.
        if (!AlnoTo.Imaging.Farbe.IccProfile.TryParse(iccProfile, out var profile))
            throw new ArgumentException(
                "Die Bytes sind kein lesbares ICC-Profil — die Kanalzahl laesst sich daraus nicht bestimmen. " +
                "Wer die Zahl selbst kennt, nimmt OutputIntent.Custom; sie wird dann aber auch nicht geprueft.",
                nameof(iccProfile));
        var channels = profile.ChannelCount;
        // A readable profile can still declare a channel count outside 1, 3 or 4. Such a profile
        // is rejected even though it parsed.
        if (!AlnoTo.Pdf.Colors.IccProfileStream.IsValidComponentCount(channels))
            throw new ArgumentException(
                $"Das Profil beschreibt {profile.DataColorSpace} mit {channels} Kanaelen; ein PDF-Ausgabeprofil " +
                $"hat 1, 3 oder 4 (/N).", nameof(iccProfile));
        return new OutputIntent(conditionIdentifier) { IccProfile = iccProfile, IccComponents = channels };
    }

    /// <summary>
    /// Prueft das eingebettete Profil gegen <c>/N</c> (<see cref="IccComponents"/>).
    /// <c>null</c>: es fehlt Profil oder <c>/N</c>, oder beide stimmen ueberein. <c>-1</c>: das Profil ist
    /// nicht lesbar. Sonst die Kanalzahl, die das Profil tatsaechlich angibt.
    /// </summary>
    public int? ProfileChannelMismatch()
    {
        // The uncopied bytes are enough here because they are only read.
        var bytes = IccProfileBytes;
        // No profile or no /N yields null, the same result as a match. Callers cannot tell
        // "consistent" from "nothing to compare".
        if (bytes is not { Length: > 0 } || IccComponents is not { } claimed) return null;
        // -1 cannot be a channel count, so it marks an unreadable profile.
        if (!AlnoTo.Imaging.Farbe.IccProfile.TryParse(bytes, out var profile)) return -1;
        // For example, a claimed /N of 4 with a profile declaring 3 channels returns 3.
        return profile.ChannelCount != claimed ? profile.ChannelCount : null;
    }

    /// <summary>
    /// PDF-Kennungen der Bedingungen aus der ICC-Registry (<c>http://www.color.org</c>), die
    /// <b>ohne</b> eingebettetes Profil genuegen. Jede andere Bedingung verlangt das
    /// eingebettete Ausgabeprofil.
    /// </summary>
    private static readonly HashSet<string> KnownRegistryConditions = new(StringComparer.OrdinalIgnoreCase)
    {
        "FOGRA27", "FOGRA28", "FOGRA29", "FOGRA30", "FOGRA39", "FOGRA45",
        "FOGRA46", "FOGRA47", "FOGRA51", "FOGRA52", "ISOnewspaper26v4",
        "CGATS TR 001", "CGATS TR 003", "CGATS TR 005", "CGATS TR 006",
        "JC200103", "JC200104",
    };

    /// <summary>
    /// Ist <see cref="ConditionIdentifier"/> eine Bedingung aus der ICC-Registry?
    /// </summary>
    public bool IsKnownRegistryCondition =>
        KnownRegistryConditions.Contains(ConditionIdentifier.Trim());

    /// <summary>
    /// Beschreibt die Druckbedingung CMYK? Ist <see cref="IccComponents"/> gesetzt, entscheidet
    /// die Kanalzahl 4; sonst gilt eine bekannte Registry-Bedingung als CMYK.
    /// </summary>
    public bool IsCmykCondition =>
        IccComponents is { } channels ? channels == 4 : IsKnownRegistryCondition;

    /// <summary>
    /// Prueft die Druckbedingung: ein eingebettetes Profil braucht eine gueltige Kanalzahl
    /// (<c>/N</c> 1, 3 oder 4), ohne Profil muss es eine bekannte Registry-Bedingung sein.
    /// Externe Profilreferenzen werden nicht geprueft.
    /// </summary>
    public void Validate()
    {
        // With an external reference every check is skipped, including the registry check, even if
        // profile bytes are also set.
        if (ExternalProfileReference is not null)
            return; // Referenzprofil: das Profil wohnt extern, die Datei traegt nur den Zeiger
        // An embedded profile replaces the registry requirement; any identifier is accepted once
        // /N is valid.
        if (IccProfileBytes is { Length: > 0 })
        {
            // Embedded bytes without a channel count are rejected, because the count cannot be
            // taken from the bytes at this point.
            if (IccComponents is not { } channels)
                throw new InvalidOperationException(
                    $"Die Druckbedingung '{ConditionIdentifier}' bettet ein ICC-Profil ein, nennt aber " +
                    $"keine Kanalzahl. Setze OutputIntent.IccComponents (1, 3 oder 4 — bei einer " +
                    $"CMYK-Druckbedingung 4); ohne /N kann kein Ausgabesystem das Profil deuten.");
            if (!AlnoTo.Pdf.Colors.IccProfileStream.IsValidComponentCount(channels))
                throw new InvalidOperationException(
                    $"Die Druckbedingung '{ConditionIdentifier}' nennt {channels} Farbkanaele (/N). " +
                    $"Erlaubt sind nur 1, 3 oder 4 (ISO 32000-1 §8.6.5.5).");
            // The registry check below applies only when no profile is embedded.
            return;
        }
        // Without a profile or a reference, only identifiers in KnownRegistryConditions pass,
        // compared without regard to case.
        if (!IsKnownRegistryCondition)
            throw new InvalidOperationException(
                $"Die Druckbedingung '{ConditionIdentifier}' ist keine der bekannten Registry-Bedingungen " +
                $"(FOGRA39, FOGRA47, ISOnewspaper26v4, CGATS TR 001/006, …). Fuer eine eigene Bedingung " +
                $"MUSS das ICC-Ausgabeprofil eingebettet sein (/DestOutputProfile) — ohne Profil kann eine " +
                $"Druckerei die Farbwerte des Dokuments nicht interpretieren und weist die Datei zurueck. " +
                $"Uebergib die Profilbytes (OutputIntent.Custom(kennung, profil, kanaele)) oder nutze eine " +
                $"der vordefinierten Bedingungen.");
    }
}
