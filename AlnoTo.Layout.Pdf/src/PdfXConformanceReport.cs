/*
 * Turns a precomputed PDF/X check set into an immutable report without reading any PDF bytes. From
 * runs the checks in a fixed order and appends each finding to either a violation list or a hint
 * list, and that order is the order the report shows. The general checks run first, and the family
 * checks for PDF/X-1a and PDF/X-3 in Abschattet run last. IsConformant depends only on the
 * violation list, so hints never make a report fail. Summary renders both lists as
 * invariant-culture text, with violations listed before hints.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Ergebnis der PDF/X-Konformitätsprüfung — ein frei lesbarer Verstoß- und Hinweis-Bericht.
/// </summary>
/// <remarks>
/// <para>
/// <b>Verstöße</b> (<see cref="Violations"/>) sind genau die Normbedingungen, deren Verletzung das
/// Dokument nicht mehr konform zur geprüften Variante macht — etwa die fehlende Ausgabebedingung
/// oder die nicht eingebettete Schrift. <b>Hinweise</b> (<see cref="Hints"/>) sind Planungsmerkmale,
/// die den PDF/X-Konformitätszustand selbst <i>nicht</i> verletzen. Der Konformitäts-Flag
/// <see cref="IsConformant"/> hängt ausschließlich an <see cref="Violations"/> — ein Hinweis
/// beeinflusst ihn nicht.
/// </para>
/// </remarks>
public sealed class PdfXConformanceReport
{
    /// <summary>
    /// The version that was checked; IdentifierFor derives the identifier text from it, and that
    /// throws for values outside the known set.
    /// </summary>
    private readonly PdfXVersion _version;
    /// <summary>
    /// The list is filled by From in check order and handed over without a copy; callers only see
    /// it through IReadOnlyList.
    /// </summary>
    private readonly IReadOnlyList<PdfXViolation> _violations;
    /// <summary>
    /// Filled independently of the violations; an entry here never affects IsConformant.
    /// </summary>
    private readonly IReadOnlyList<PdfXHint> _hints;

    /// <summary>
    /// Private, so From is the only way to get a report and every report carries its findings in
    /// the documented check order.
    /// </summary>
    private PdfXConformanceReport(PdfXVersion version, IReadOnlyList<PdfXViolation> violations,
        IReadOnlyList<PdfXHint> hints)
    {
        _version = version;
        _violations = violations;
        _hints = hints;
    }

    /// <summary>Die geprüfte PDF/X-Variante.</summary>
    public PdfXVersion Version => _version;

    /// <summary>
    /// Alle ermittelten Verstöße gegen die PDF/X-Prüfmenge, in einer lesefreundlichen Reihenfolge:
    /// erst die Norm-Voraussetzungen (Verschlüsselung → Ausgabebedingung → eingebettete Schriften),
    /// anschließend die Familien-Verstöße (nur PDF/X-1a bzw. PDF/X-3). Der Flag
    /// <see cref="IsConformant"/> wird ausschließlich aus diesem Feld abgeleitet —
    /// Hinweise fließen absichtlich in <see cref="Hints"/>, nie hierher.
    /// </summary>
    public IReadOnlyList<PdfXViolation> Violations => _violations;

    /// <summary>
    /// Planungsmerkmale, die PDF/X <i>nicht</i> als Verstoß meldet — etwa eingebettete Dateien,
    /// ein abweichender Blend-Farbraum einer Transparenzgruppe, ein Ausgabeprofil mit unlesbarem Header
    /// oder eine PDF/X-5g-Prüfung ohne Reference-XObject. Diese Liste ist getrennt von
    /// <see cref="Violations"/> gehalten.
    /// </summary>
    public IReadOnlyList<PdfXHint> Hints => _hints;

    /// <summary>
    /// <see langword="true"/>, wenn der Bericht <b>keinen Verstoß</b> feststellt — Hinweise
    /// (<see cref="Hints"/>) lassen ihn nicht scheitern.
    /// </summary>
    public bool IsConformant => Violations.Count == 0;

    /// <summary>
    /// Die PDF/X-Kennung der geprüften Variante (siehe <see cref="IdentifierFor(PdfXVersion)"/>),
    /// nicht der Konfigurationsbezeichner in <see cref="ConformanceIdentifierFor"/>.
    /// </summary>
    public string VersionIdentifier => IdentifierFor(Version);

    /// <summary>
    /// Die PDF/X-Kennung einer Variante ("PDF/X-4", "PDF/X-6" usw.).
    /// </summary>
    public static string IdentifierFor(PdfXVersion version) => version switch
    {
        PdfXVersion.X4 => "PDF/X-4",
        PdfXVersion.X6 => "PDF/X-6",
        PdfXVersion.X5g => "PDF/X-5g",
        PdfXVersion.X5n => "PDF/X-5n",
        PdfXVersion.X5pg => "PDF/X-5pg",
        PdfXVersion.X1a => "PDF/X-1a:2003",
        PdfXVersion.X3 => "PDF/X-3:2003",
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, null),
    };

    /// <summary>
    /// Der PDF/X-<b>Konfigurationsbezeichner</b> ("PDF/X-1a:2003" bzw. "PDF/X-3:2003") der
    /// PDF/X-1a:2003-/PDF/X-3:2003-Varianten; für die
    /// PDF/X-4-/PDF/X-5g-/PDF/X-5n-/PDF/X-5pg-/PDF/X-6-Varianten ist dies
    /// <see langword="null"/>. Die PDF/X-Kennung ist <see cref="IdentifierFor(PdfXVersion)"/>.
    /// </summary>
    public static string? ConformanceIdentifierFor(PdfXVersion version) => version switch
    {
        PdfXVersion.X4 => null,
        PdfXVersion.X6 => null,
        PdfXVersion.X5g => null,
        PdfXVersion.X5n => null,
        PdfXVersion.X5pg => null,
        PdfXVersion.X1a => "PDF/X-1a:2003",
        PdfXVersion.X3 => "PDF/X-3:2003",
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, null),
    };

    /// <summary>
    /// Kurzfassung: Variante und Konformitätszustand (mit Anzahl der Verstöße),
    /// anschließend jede einzelne Verstoß-/Hinweiszeile mit <c>Code</c> und <c>Message</c>.
    /// </summary>
    public string Summary
    {
        // Builds the text fresh on each access; nothing is cached.
        get
        {
            var sb = new StringBuilder();
            // The invariant culture keeps numbers and text the same on every machine, so the
            // summary can be compared as a string.
            sb.Append(CultureInfo.InvariantCulture, $"PDF/X conformance ({VersionIdentifier}): ");
            // With two violations the header reads "PDF/X conformance (PDF/X-4): NOT conformant
            // (2)"; with none it reads "conformant", whatever the hints say.
            sb.Append(IsConformant
                ? "conformant"
                : string.Create(CultureInfo.InvariantCulture, $"NOT conformant ({Violations.Count})"));
            // Each line starts with '\n' instead of ending with one, so the result never ends in a
            // newline.
            foreach (var violation in Violations)
            {
                sb.Append('\n');
                sb.Append(CultureInfo.InvariantCulture, $" VIOLATION {violation.Code}: {violation.Message}");
            }

            // Hints follow all violations and are listed even for a conformant report.
            foreach (var hint in Hints)
            {
                sb.Append('\n');
                sb.Append(CultureInfo.InvariantCulture, $" hint {hint.Code}: {hint.Message}");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Prüft die <see cref="PdfXConformanceInput"/>-Prüfmenge gegen die <see cref="PdfXVersion"/> des
    /// Dokuments und liefert den Bericht; liest den PDF-Dateiinhalt selbst nicht.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Die Reihenfolge der Prüfungen ist zugleich die <i>Reihenfolge im Bericht</i>. Die
    /// Norm-Voraussetzungen (Verschlüsselung, Ausgabebedingung, eingebettete Schriften) kommen <i>vor</i>
    /// den Familien-Verstößen. Hinweise (<see cref="Hints"/>) werden unabhängig von den Verstößen
    /// gesammelt und beeinflussen <see cref="IsConformant"/> nicht.
    /// </para>
    /// </remarks>
    public static PdfXConformanceReport From(PdfXConformanceInput input)
    {
        // Both lists start empty; a clean input gives a conformant report with no hints.
        var violations = new List<PdfXViolation>();
        var hints = new List<PdfXHint>();

        // Encryption is checked first, which puts it at the top of any report.
        if (input.IsEncrypted)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.Encrypted,
                "PDF/X-Ausgaben sind unverschlüsselt — die Verschlüsselung darf nicht gesetzt sein."));
        }

        // The output intent is read once; a null intent is reported here, so the later
        // intent-based checks skip it through their null tests.
        var intent = input.OutputIntent;
        // When there is no intent at all, only MissingOutputIntent is reported; the else-if below
        // never runs, so no intent gets two findings here.
        if (intent is null)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.MissingOutputIntent,
                "PDF/X setzt eine GTS_PDFX-OutputIntent mit einem ICC-Profil voraus — keine gesetzt."));
        }
        else if (intent.IccProfileBytes is not { Length: > 0 }
                 && !(intent.ExternalProfileReference is not null
                      && input.Version is PdfXVersion.X5g or PdfXVersion.X5n))
        {
            // Reached when the profile bytes are null or empty, unless the version is X5g or X5n
            // and an external profile reference is set. Example: X5n with no bytes but a reference
            // gives no finding, while X4 in the same state gets this violation.
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.OutputIntentNoIcc,
                $"Die GTS_PDFX-OutputIntent mit der Bedingungskennung \"{intent.ConditionIdentifier}\" "
                    + "enthält kein ICC-Profil — OutputIntentColorProfileBytes wurde nicht gesetzt."));
        }

        // X5g and X5n also need the external reference. With no bytes and no reference, such a
        // document gets both OutputIntentNoIcc and this violation.
        if (input.Version is PdfXVersion.X5g or PdfXVersion.X5n)
        {
            var external = input.OutputIntent;
            // A null intent is skipped because MissingOutputIntent already covers it.
            if (external is not null && external.ExternalProfileReference is null)
            {
                violations.Add(new PdfXViolation(
                    PdfXConformanceCodes.OutputIntentNoExternalProfileReference,
                    "Die PDF/X-5g-/PDF/X-5n-GTS_PDFX-OutputIntent trägt keine RegistryName-/Kennungs-/"
                        + "URL-Angabe auf das externe DestOutputProfile — PDF/X-5g und PDF/X-5n "
                        + "verweisen ausschließlich auf eine externe ICC-Datei der Empfängerseite."));
            }
        }

        // One violation for each entry, in input order, with the font name passed as the third
        // argument; a name listed twice gives two violations.
        foreach (var font in input.NotEmbeddedFonts)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.FontNotEmbedded,
                $"Die Schriftart \"{font}\" ist nicht eingebettet — PDF/X setzt die Einbettung aller "
                    + "verwendeten Schriften voraus.",
                font));
        }

        // A null title, an empty title and a whitespace-only title all count as missing.
        if (string.IsNullOrWhiteSpace(input.Title))
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.TitleMissing,
                "PDF/X fordert einen nichtleeren Dokumenttitel (Info-/XMP-Titel)."));
        }

        // Only the X4, X6, X5g, X5n and X5pg versions are tested; an override under X1a or X3 adds
        // nothing here.
        if (input.HasRawXmpOverride && input.Version is PdfXVersion.X4 or PdfXVersion.X6
                                       or PdfXVersion.X5g or PdfXVersion.X5n or PdfXVersion.X5pg)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.RawXmpOverride,
                "Für PDF/X ist die normative PDF/X-Kennung nur die vom Adapter geschriebene "
                    + "pdfxid:GTS_PDFXVersion-Aussage (\"PDF/X-6\", \"PDF/X-5g\" bzw. \"PDF/X-5n\"). "
                    + "Ein benutzerdefiniertes XmpXml darf sie nicht ersetzen oder mehrdeutig machen."));
        }

        // Any positive count gives one violation, and the count is written into the message.
        if (input.PlacedForeignPageCount > 0)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.PlacedForeignPdf,
                string.Create(CultureInfo.InvariantCulture,
                    $"Es sind {input.PlacedForeignPageCount} "
                        + $"Seite(n) einer fremden PDF platziert — der FPDF-Baustein legt die "
                        + $"PageContents-Streams der Ursprungsdatei unverändert als Form-XObjects an, ohne deren "
                        + $"Dokument-übergreifende Ressourcen, Gruppen-Objekte, AcroForm, Tagged-PDF-Struktur oder "
                        + $"Optional Content einzuschließen; ein PDF/X-Dokument kann dadurch die geschützten "
                        + $"Objekte nicht fehlerfrei wieder auslösen. Diese Ausgabe ist kein prüfbar normkonformes "
                        + $"Inhabens-PDF/X-Dokument — seine Struktur bewahrt die Darstellung, nicht "
                        + $"Dokument-übergreifende fremde Ressourcen.")));
        }

        // Runs only when the intent states a channel count; without an intent or without a count,
        // image colour spaces are not checked.
        if (input.OutputIntent?.IccComponents is { } iccComponents)
        {
            // Each incompatible image gives one violation. Sorting by key with ordinal comparison
            // keeps the report order stable whatever order the dictionary yields. Example: with 4
            // channels, an RGB image is flagged and a Gray image is not.
            foreach (var entry in input.ImageColorSpaces
                         .Where(kv => !CompatibleWithIccComponentCount(kv.Value, iccComponents))
                         .OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                violations.Add(new PdfXViolation(
                    PdfXConformanceCodes.ImageColorSpace,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Das Bild \"{entry.Key}\" (Farbraum {Describe(entry.Value)}) passt nicht zum externen "
                            + $"Ausgabebedingungsprofil \"{input.OutputIntent.ConditionIdentifier}\" "
                            + $"(normativ {DescribeComponents(iccComponents)}) — die "
                            + $"Pixelwerte werden normativ ohne Umrechnung interpretiert."),
                    entry.Key));
            }
        }

        // Any positive link count gives one violation with the count in the message.
        if (input.LinkCount > 0)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.Link,
                string.Create(CultureInfo.InvariantCulture,
                    $"Dokument enthält {input.LinkCount} Link-Annotation(en) — PDF/X verbietet Annotationen auf manchen Ausgabeebenen.")));
        }

        // An automatic OpenAction is reported under the same Link code as link annotations, so the
        // code alone cannot tell the two apart.
        if (input.HasOpenActionAsAction)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.Link,
                "Eine eingebaute Bildanzeige (OpenActionEmbedded) ist als auto-ausgelöster Action-OpenAction "
                    + "gesetzt — eine veränderlich/prüfbar normkonforme PDF/X-Ausgabe öffnet automatisch "
                    + "nichts (Benutzeraktion √-markiert, ISO 15930-*, Preflight-Pin)."));
        }

        // Widget annotations get their own AcroForm code and carry the count in the message.
        if (input.FormFieldCount > 0)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.AcroForm,
                string.Create(CultureInfo.InvariantCulture,
                    $"Dokument enthält {input.FormFieldCount} interaktive Widget-Annotation(en) — PDF/X verbietet Annotationen; "
                        + $"Farbfelder erfordern die eingebaute Form-XObject-Variante (WidgetLayout.InlineFormXObject).")));
        }

        // Embedded files only ever add a hint, so they never affect IsConformant.
        if (input.EmbeddedFileCount > 0)
        {
            hints.Add(new PdfXHint(
                PdfXConformanceCodes.EmbeddedFiles,
                string.Create(CultureInfo.InvariantCulture,
                    $"Dokument bettet {input.EmbeddedFileCount} Datei(en) ein — als Anhang außerhalb der PDF/X-Prüfmenge.")));
        }

        // A hint is added only when a blend channel count is given and it is not 4. Example: 3 is
        // described as DeviceRGB in the message.
        if (input.TransparencyBlendComponents is { } blendComponents && blendComponents != 4)
        {
            hints.Add(new PdfXHint(
                PdfXConformanceCodes.TransparencyGroupBlendColorSpace,
                string.Create(CultureInfo.InvariantCulture,
                    $"Eine Transparenzgruppe wird in einem {DescribeComponents(blendComponents)}-Blend-Zwischenpufferraum verbunden — "
                        + $"ein Seitenfarbraum wie /DeviceRGB hat dafür keine eigene Entsprechung, "
                        + $"weshalb die Ausgabe mit /BlendXObjectsColorSpace=/{DescribeComponents(blendComponents)} diesen bewusst "
                        + $"hinterlässt — der Transparenz-FPDF-Baustein legt diesen Zwischenraum seit dem Rohr-PDF-Ausgabepfad fest, "
                        + $"statt durch ein gezeichnetes Überlagerung einen verbogenen Wert stillschweigend zu treffen.")));
        }

        // A null result means the intent has no finding. A value of -1 becomes a hint, and any
        // other value becomes a violation and is printed as the header's channel count.
        if (input.OutputIntent?.ProfileChannelMismatch() is { } profileChannelMismatch)
        {
            if (profileChannelMismatch == -1)
            {
                hints.Add(new PdfXHint(
                    PdfXConformanceCodes.IcclessOutputIntentCondition,
                    "Die GTS_PDFX-OutputIntent bettet ein Profil ein, dessen Header nicht lesbar ist — N ist für diesen "
                        + "Fall nach ISO 15930-1 Anhang B gleich \"nicht maßgeblich\" (2.32.3+N-Form; (4.3)); Preflight-SW "
                        + "verweist auf den Titel und bleibt deshalb eine Pflicht-Migration — dieser Header-Teil trägt aber "
                        + "keine erfüllte Norm-Anforderung."));
            }
            else
            {
                // Both the intent's channel count and the value returned by ProfileChannelMismatch
                // go into the message, so the two can be compared.
                violations.Add(new PdfXViolation(
                    PdfXConformanceCodes.OutputIntentProfileChannelMismatch,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Die OutputIntent-Kanalzahl {input.OutputIntent.IccComponents} weicht vom eingebetteten "
                            + $"ICC-Profil-Header {profileChannelMismatch} ab — PDF/X verlangt die OutputIntent so, "
                            + $"dass ihre Kanalzahl der des ICC-'Header'-Werts entspricht.")));
            }
        }

        // Reference XObjects are allowed only under X5g and X5pg; under any other version, one or
        // more of them gives a violation that names the checked version.
        if (input.ReferenceXObjectCount > 0 && input.Version is not PdfXVersion.X5g and not PdfXVersion.X5pg)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.ReferenceXObject,
                string.Create(CultureInfo.InvariantCulture,
                    $"Dokument enthält {input.ReferenceXObjectCount} Reference-XObject(s) — nur PDF/X-5g/PDF/X-5pg "
                        + $"(ISO 15930-8, § 3) erlaubt Reference-XObjects; Aufruf über eine "
                        + $"{IdentifierFor(input.Version)}-Ausgabe ist nicht statthaft.")));
        }
        else if (input.Version == PdfXVersion.X5g && input.ReferenceXObjectCount == 0)
        {
            // Only X5g without any Reference XObject gets this hint; X5pg in the same state gets
            // nothing.
            hints.Add(new PdfXHint(
                PdfXConformanceCodes.X5gNoReferenceXObject,
                "Eine PDF/X-5g-Prüfung ohne tatsächlich verwendete Reference-XObject-Ressource — "
                    + "ISO 15930-8 § 3 weist die PDF/X-5g-Kennung einem Reference-XObject-tragenden Dokument zu, "
                    + "nicht den allgemeinen Transparenz-/Blend-/ICC-Profil-Konformitätsbefund des PDF/X-4-Referenzvertrags."));
        }

        // The family checks run after everything else, so their violations always come last, as
        // the Violations documentation describes.
        Abschattet(input, violations);

        // The lists go to the report as they are, and the report keeps the input's version.
        return new PdfXConformanceReport(input.Version, violations, hints);
    }

    /// <summary>
    /// Adds violations only for X1a and X3 and leaves the hint list alone. It appends to the
    /// caller's list, so its findings follow the general ones.
    /// </summary>
    private static void Abschattet(PdfXConformanceInput input, List<PdfXViolation> violations)
    {
        // All other versions return at once; none of the checks below apply to them.
        if (input.Version is not PdfXVersion.X1a and not PdfXVersion.X3)
        {
            return;
        }

        // Masks out the Cmyk and Gray flags, so any other device colour space flag triggers this.
        // Example: Rgb set, alone or with Cmyk, gives a nonzero result; Gray alone passes.
        if ((input.DeviceColorSpaces & ~(PdfXDeviceColorSpaces.Cmyk
                                              | PdfXDeviceColorSpaces.Gray)) != 0)
        {
            // The same condition produces a different code and message depending on whether the
            // version is X1a or X3.
            violations.Add(input.Version == PdfXVersion.X1a
                ? new PdfXViolation(
                    PdfXConformanceCodes.X1aForbiddenColorSpace,
                    "PDF/X-1a:2003 erlaubt ausschließlich DeviceCMYK — ein anderer Geräte-Farbraum "
                        + "(etwa DeviceRGB oder DeviceGray) ist in der Ausgabe nicht enthalten.")
                : new PdfXViolation(
                    PdfXConformanceCodes.X3ForbiddenColorSpace,
                    "PDF/X-3 verlangt, dass jeder Farbwert über eine CMM in den Profil-Verbindungsfarbraum "
                        + "des ICC-OutputIntent übersetzbar ist — ein unmittelbarer Geräte-Seiten-Farbraum "
                        + "(etwa /DeviceRGB) ist in der Ausgabe nicht erlaubt; zulässig "
                        + "sind nur Farbwerte entweder unmittelbar in /DeviceCMYK oder in einem CalRGB/CalGray/Lab-ICC-Farbraum."));
        }

        // Any transparency is reported once, as a single violation.
        if (input.UsesTransparency)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.Transparency,
                "PDF/X-1a und PDF/X-3 erlauben keine Transparenz — das Dokument verwendet transparente Inhalte."));
        }

        // Any positive layer count gives one violation with the count in the message.
        if (input.LayerCount > 0)
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.OptionalContent,
                string.Create(CultureInfo.InvariantCulture,
                    $"Dokument enthält {input.LayerCount} Optional-Content-Schicht(en) — PDF/X-1a und "
                        + $"PDF/X-3 erlauben keine optionalen Inhalte.")));
        }

        // Only 1 or 4 channels pass; a null count is skipped. Example: 3 channels give a violation
        // whose message names DeviceRGB.
        if (input.OutputIntent?.IccComponents is { } iccComponents && iccComponents is not (1 or 4))
        {
            violations.Add(new PdfXViolation(
                PdfXConformanceCodes.OutputIntentComponents,
                string.Create(CultureInfo.InvariantCulture,
                    $"Die Ausgabebedingung hat {iccComponents} Kanäle ({DescribeComponents(iccComponents)}) — "
                        + $"PDF/X-1a und PDF/X-3 verlangen eine Graustufen- oder CMYK-Ausgabebedingung.")));
        }
    }

    /// <summary>
    /// Gray images are always compatible, RGB images need exactly 3 channels, and CMYK images need
    /// exactly 4. With a 1-channel intent, every RGB and CMYK image is flagged.
    /// </summary>
    private static bool CompatibleWithIccComponentCount(PreflightImageColorSpace colorSpace, int iccComponents) =>
        colorSpace == PreflightImageColorSpace.Gray
        || (colorSpace == PreflightImageColorSpace.Rgb && iccComponents == 3)
        || (colorSpace == PreflightImageColorSpace.Cmyk && iccComponents == 4);

    /// <summary>
    /// Any value other than Gray or Cmyk is described as DeviceRGB.
    /// </summary>
    private static string Describe(PreflightImageColorSpace colorSpace) => colorSpace switch
    {
        PreflightImageColorSpace.Gray => "DeviceGray",
        PreflightImageColorSpace.Cmyk => "DeviceCMYK",
        _ => "DeviceRGB",
    };

    /// <summary>
    /// Only 1 and 3 have their own names; every other count, including 4, is described as
    /// DeviceCMYK.
    /// </summary>
    private static string DescribeComponents(int components) => components switch
    {
        1 => "DeviceGray",
        3 => "DeviceRGB",
        _ => "DeviceCMYK",
    };
}
