using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Ergebnis eines PDF/X-Konformitaets-Preflights: die zu belegenden Verstoesse, die zugehoerigen
/// Hinweise und ein Kurzbericht.
/// </summary>
/// <remarks>
/// <para>Arbeitet <b>nie am Dokument</b>: die Pruefung liest nur die Angaben aus
/// <see cref="PdfXConformanceInput"/>. Die Bibliothek wandelt keine Farben um, verflacht keine
/// Transparenz und nimmt keine Objekte heraus.
/// </para>
/// </remarks>
public sealed class PdfXConformanceReport
{
    /// <summary>
    /// Only From creates instances. The lists are stored as passed in, and From no longer holds
    /// them after returning.
    /// </summary>
    private PdfXConformanceReport(PdfXVersion version, IReadOnlyList<PdfXViolation> violations, IReadOnlyList<PdfXHint> hints)
    {
        Version = version;
        Violations = violations;
        Hints = hints;
    }

    /// <summary>Die gepruefte Fassung.</summary>
    public PdfXVersion Version { get; }

    /// <summary>Die gefundenen Verstoesse gegen die geprueften Fassung.</summary>
    public IReadOnlyList<PdfXViolation> Violations { get; }

    /// <summary>Hinweise auf Umstaende, die NICHT belegte Verstoesse sind.</summary>
    public IReadOnlyList<PdfXHint> Hints { get; }

    /// <summary>
    /// <c>true</c>, wenn dieser Preflight keinen Verstoss fand — die Aussage reicht nur so weit wie
    /// die Angaben in <see cref="PdfXConformanceInput"/>.
    /// </summary>
    public bool IsConformant => Violations.Count == 0;

    /// <summary>Die Kennung der geprueften Fassung.</summary>
    public string VersionIdentifier => IdentifierFor(Version);

    /// <summary>Rendert die vom Dokument gesetzte Kennung für eine Fassung.</summary>
    public static string IdentifierFor(PdfXVersion version) => version switch
    {
        PdfXVersion.X4 => "PDF/X-4",
        PdfXVersion.X6 => "PDF/X-6",
        PdfXVersion.X5g => "PDF/X-5g",
        PdfXVersion.X5n => "PDF/X-5n",
        PdfXVersion.X5pg => "PDF/X-5pg",
        PdfXVersion.X1a => "PDF/X-1a:2003",
        PdfXVersion.X3 => "PDF/X-3:2003",
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, "Unbekannte PDF/X-Fassung.")
    };

    /// <summary>
    /// Der Wert von <c>pdfxid:GTS_PDFXConformance</c> — <b>null</b> fuer die X-4-Familie
    /// (X-4/X-6/X-5*).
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
        _ => throw new ArgumentOutOfRangeException(nameof(version), version, "Unbekannte PDF/X-Fassung.")
    };

    /// <summary>Kurzbericht: die Kennung und je Verstoss / Hinweis eine Zeile.</summary>
    public string Summary
    {
        get
        {
            // Built anew on each access. Lines are joined with '\n' on every platform, and numbers
            // use the invariant culture, so the text is the same everywhere.
            StringBuilder sb = new StringBuilder();
            sb.Append(CultureInfo.InvariantCulture, $"PDF/X-Konformitaet ({VersionIdentifier}): ");
            sb.Append(IsConformant ? "konform — keine Verstoesse." : $"NICHT konform — {Violations.Count} Verstoss/Verstoesse.");

            // Violations come before hints, each in list order; with no entries the report is just
            // the header line.
            foreach (PdfXViolation violation in Violations)
            {
                sb.Append('\n');
                sb.Append(CultureInfo.InvariantCulture, $"[VERSTOSS] {violation.Code}: {violation.Message}");
            }

            foreach (PdfXHint hint in Hints)
            {
                sb.Append('\n');
                sb.Append(CultureInfo.InvariantCulture, $"[HINWEIS] {hint.Code}: {hint.Message}");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Fuehrt den PDF/X-Konformitaets-Preflight gegen eine explizite Angabenstruktur aus.
    /// Unveraenderlich; erzeugt nichts.
    /// </summary>
    public static PdfXConformanceReport From(PdfXConformanceInput input)
    {
        List<PdfXViolation> violations = new List<PdfXViolation>();
        List<PdfXHint> hints = new List<PdfXHint>();

        // Keine Verschluesselung — jede PDF/X-Fassung.
        if (input.IsEncrypted)
        {
            // Applies to every version, independent of all other checks.
            violations.Add(new PdfXViolation(
                "PDFX_ENCRYPTED",
                "Das Dokument ist verschluesselt (Encrypt wurde gerufen). PDF/X untersagt jede Verschluesselung — eine Druckerei muss den Inhalt ohne Passwort verarbeiten koennen. Entferne den Encrypt-Aufruf."));
        }

        // Eine Druckbedingung mit eingebettetem Profil — jede PDF/X-Fassung.
        if (input.OutputIntent is null)
        {
            violations.Add(new PdfXViolation(
                "PDFX_NO_OUTPUT_INTENT",
                "Das Dokument hat keine Druckbedingung (/OutputIntent). Fuer PDF/X ist sie Pflicht: ohne sie sind die Farbzahlen der Datei nicht interpretierbar. Setze PdfDocumentBuilder.OutputIntent."));
        }
        else if ((input.OutputIntent.IccProfileBytes is null or { Length: 0 })
                 && !(input.OutputIntent.ExternalProfileReference is not null
                      && input.Version is PdfXVersion.X5n or PdfXVersion.X5pg))
        {
            // An empty profile array counts as missing, just like null. The only exemption is an
            // external profile reference together with version X-5n or X-5pg. The pattern "is X5n
            // or X5pg" binds before the &&, so both conditions must hold.
            violations.Add(new PdfXViolation(
                "PDFX_OUTPUT_INTENT_PROFILE_MISSING",
                string.Format(CultureInfo.InvariantCulture, "Die Druckbedingung '{0}' nennt nur eine Kennung und bettet kein ICC-Profil ein (/DestOutputProfile). Fuer den normalen Betrieb genuegt die Registry-Kennung — PDF/X-4 (ISO 15930-7) verlangt jedoch das EINGEBETTETE Ausgabeprofil. Uebergib die Profilbytes (OutputIntent.IccProfile + IccComponents, oder OutputIntent.Custom(...)). Fuer eine EXTERNE Ausgabeabsicht (PDF/X-5n/pg) nutze OutputIntent.ExternalReference(...).",
                    input.OutputIntent.ConditionIdentifier)));
        }

        // Die externe Ausgabeabsicht ist das, was X-5n und X-5pg ueberhaupt ausmacht.
        if (input.Version is PdfXVersion.X5n or PdfXVersion.X5pg && input.OutputIntent is not null
            && input.OutputIntent.ExternalProfileReference is null)
        {
            // Fires only when an output intent exists; a missing intent has already produced
            // PDFX_NO_OUTPUT_INTENT, so the same cause is not reported twice.
            violations.Add(new PdfXViolation(
                "PDFX_NO_EXTERNAL_OUTPUT_INTENT",
                "Das Dokument beansprucht PDF/X-5n bzw. X-5pg, referenziert aber keine externe Ausgabeabsicht (/DestOutputProfileRef). Genau die ist der Kern dieser Fassung. Setze OutputIntent.ExternalReference(kennung, url, pruefsumme, kanaele, profilname), oder beanspruche eine andere PDF/X-Fassung."));
        }

        // Jede benutzte Schrift eingebettet — jede PDF/X-Fassung.
        foreach (string notEmbedded in input.NotEmbeddedFonts)
        {
            // One violation per list entry. Duplicate names therefore give duplicate violations,
            // and the font name is also passed as the object of the violation.
            violations.Add(new PdfXViolation(
                "PDFX_FONT_NOT_EMBEDDED",
                string.Format(CultureInfo.InvariantCulture, "Die benutzte Schrift '{0}' ist nicht eingebettet (Standard-14). PDF/X verlangt die Einbettung JEDER benutzten Schrift — sonst ersetzt der RIP sie durch eine andere. Nutze eine eingebettete Schrift (EmbedFont / FontLibrary).",
                    notEmbedded),
                notEmbedded));
        }

        // PDF/X verlangt einen Titel im XMP-Paket.
        if (string.IsNullOrWhiteSpace(input.Title))
        {
            // A title that is empty or only whitespace counts as missing.
            violations.Add(new PdfXViolation(
                "PDFX_TITLE_MISSING",
                "Das Dokument hat keinen Titel. PDF/X-4 verlangt einen Titel im XMP-Paket (dc:title). Setze PdfDocumentBuilder.Title."));
        }

        // Ein rohes XMP-Paket laesst die Bibliothek die PDF/X-Kennung im XMP nicht garantieren.
        if (input.HasRawXmpOverride && input.Version is PdfXVersion.X4 or PdfXVersion.X6 or PdfXVersion.X5g or PdfXVersion.X5n or PdfXVersion.X5pg)
        {
            // Checked only for and the X-5 versions; for X-1a and X-3 a raw XMP package
            // produces no entry.
            violations.Add(new PdfXViolation(
                "PDFX_XMP_OVERRIDE",
                "Es ist ein rohes XMP-Paket gesetzt (XmpMetadata). Dann kann die Bibliothek die PDF/X-Kennung im XMP nicht garantieren — und ein XMP ohne oder mit abweichender Kennung neben dem /GTS_PDFXVersion im /Info ist genau der stille Widerspruch, den PDF/X-Pruefer bemaengeln. Fremdes XML wird NICHT redigiert; nutze stattdessen IncludeXmpMetadata, dann baut die Bibliothek das Paket samt Kennung selbst."));
        }

        // Fremde PDF-Seiten kommen als fertiger Objektgraph herein und sind hier nicht prueffaehig.
        if (input.PlacedForeignPageCount > 0)
        {
            // Any count above zero is a violation; the count itself appears only in the message.
            violations.Add(new PdfXViolation(
                "PDFX_PLACED_PAGE_NOT_AUDITABLE",
                string.Format(CultureInfo.InvariantCulture, "Das Dokument platziert {0} fremde PDF-Seite(n). Deren Schriften, Farbraeume und Annotationen kommen als fertiger Objektgraph herein und laufen an JEDER Pruefung vorbei — ob sie PDF/X-konform sind, ist hier unbekannt. Unbekanntes wird nicht zugesichert: pruefe die Quelldateien separat und erzeuge das Dokument ohne Fremdplatzierung, oder verzichte auf die PDF/X-Kennung.",
                    input.PlacedForeignPageCount)));
        }

        // ---------------- Geraetefarbe gegen die Ausgabebedingung ----------------

        // Bild in einem Geraetefarbraum, der nicht zum Ausgabefarbraum gehoert — jede PDF/X-Fassung.
        if (input.OutputIntent?.IccComponents is int outputComponents)
        {
            // Only entries whose colour space does not fit the output are reported, sorted by key
            // with ordinal comparison so the order of the violations does not depend on the order
            // of the dictionary. The whole check is skipped when the output intent gives no
            // IccComponents, so without a channel count no image is ever reported.
            foreach (KeyValuePair<string, PreflightImageColorSpace> entry in input.ImageColorSpaces.Where((KeyValuePair<string, PreflightImageColorSpace> entry) => !IsCompatibleWithOutput(entry.Value, outputComponents)).OrderBy((KeyValuePair<string, PreflightImageColorSpace> entry) => entry.Key, StringComparer.Ordinal))
            {
                violations.Add(new PdfXViolation(
                        "PDFX_IMAGE_COLORSPACE_MISMATCH",
                        string.Format(CultureInfo.InvariantCulture, "Das Bild '{0}' liegt in {1} vor, die Druckbedingung '{2}' beschreibt aber einen {3}-Ausgabefarbraum. PDF/X laesst Geraetefarbe nur zu, wenn sie zum Ausgabefarbraum gehoert — ein /OutputIntent konvertiert nichts. Konvertiere das Bild in den Ausgabefarbraum, oder waehle eine passende Druckbedingung.",
                            entry.Key,
                            DescribeImageSpace(entry.Value),
                            input.OutputIntent.ConditionIdentifier,
                            DescribeOutputSpace(outputComponents)),
                        entry.Key));
            }
        }

        // ---------------- PDF/X-4-Einzelverstoesse ----------------
        if (input.LinkCount > 0)
        {
            violations.Add(new PdfXViolation(
                "PDFX_ACTION_PRESENT",
                $"Das Dokument enthaelt {input.LinkCount} Verknuepfung(en) (AddLink). Jede erzeugt eine /Link-Annotation mit einem /A-Aktionsdictionary, und PDF/X-4 erlaubt KEINE Aktionen (erst PDF/X-6 tut das eingeschraenkt). Lass die Verknuepfungen weg, oder verzichte auf die PDF/X-Kennung."));
        }

        if (input.HasOpenActionAsAction)
        {
            // Uses the same code as the link check, so PDFX_ACTION_PRESENT can appear twice in one
            // report; the code alone does not identify the cause.
            violations.Add(new PdfXViolation(
                "PDFX_ACTION_PRESENT",
                "Das Dokument setzt eine /OpenAction in Aktionsform (OpenAtNamedDestination erzeugt << /S /GoTo … >>). PDF/X-4 erlaubt keine Aktionen. Nutze stattdessen OpenAt(seite, x, y) — das schreibt ein Zielarray statt einer Aktion und ist unbedenklich."));
        }

        // Interaktive Formulare sind unter PDF/X-4 nicht erlaubt
        if (input.FormFieldCount > 0)
        {
            violations.Add(new PdfXViolation(
                "PDFX_INTERACTIVE_FORM",
                $"Das Dokument enthaelt {input.FormFieldCount} interaktive(s) Formularfeld(er) (AddTextField und Verwandte). Sie erzeugen /AcroForm und Widget-Annotationen; PDF/X-4 erlaubt weder interaktive Formulare noch Signaturen. Zeichne die Werte fest ein, oder verzichte auf die PDF/X-Kennung."));
        }

        // ---------------- PDF/X-4-Hinweise (belegen keinen Verstoss) ----------------

        // Eingebettete Dateien: kein belegter Verstoss, nur ein Hinweis.
        if (input.EmbeddedFileCount > 0)
        {
            // Attached files only ever produce a hint, so they never affect IsConformant.
            hints.Add(new PdfXHint(
                "PDFX_HINT_EMBEDDED_FILE",
                string.Format(CultureInfo.InvariantCulture, "Das Dokument haengt {0} Datei(en) an (AttachFile). Das ist KEIN belegter PDF/X-4-Verstoss — keine gefundene Quelle verbietet Anhaenge in X-4. Der Inhalt des Anhangs laeuft aber an jeder Pruefung dieser Bibliothek vorbei; kaufe ihn beim Empfaenger nicht ungesehen ein.",
                    input.EmbeddedFileCount)));
        }

        // Blending-Farbraum der Seitengruppe — Branchenempfehlung, nicht ISO 15930-7
        int? blendComponents = input.TransparencyBlendComponents;

        if (blendComponents is not null)
        {
            int blend = blendComponents.Value;
            // A null value produces no entry. Only a blending space with a channel count other
            // than 4 gives the hint, for example 3 → "RGB".
            if (blend != 4)
            {
                hints.Add(new PdfXHint(
                    "PDFX_HINT_NON_CMYK_BLEND_SPACE",
                    string.Format(CultureInfo.InvariantCulture, "Mindestens eine Seite benutzt Transparenz, und der Blending-Farbraum der Seitengruppe ist {0} (er folgt der Druckbedingung). Das ist normkonform. Die Ghent Workgroup und Esko raten dennoch zu DeviceCMYK, weil andere Blending-Raeume auf den Systemen am Markt uneinheitlich verarbeitet werden — das ist Branchenempfehlung, nicht ISO 15930-7.",
                        DescribeOutputSpace(blend))));
            }
        }

        // ---------------- Ausgabeabsicht-Einbettung ----------------

        // Die Druckbedingung nennt eine andere Kanalzahl als ihr Profil, oder das Profil ist nicht lesbar.
        {
            // The code treats -1 as an unreadable profile and reports it only as a hint. Any other
            // non-null value is taken as the channel count read from the profile and becomes a
            // violation; null means no finding. The braces keep mismatch and decoded local to this
            // check.
            int? mismatch = input.OutputIntent?.ProfileChannelMismatch();
            if (mismatch is not null)
            {
                int decoded = mismatch.Value;
                if (decoded == -1)
                {
                    hints.Add(new PdfXHint(
                        "PDFX_HINT_OUTPUT_INTENT_UNREADABLE",
                        "Das eingebettete Ausgabeprofil laesst sich von dieser Bibliothek nicht lesen; seine Kanalzahl bleibt damit die unbelegte Angabe des Aufrufers. Das ist KEIN belegter Verstoss — unser Leser deckt nicht jede Profil-Bauform ab —, aber die Farbraumpruefungen stehen dann auf einer Behauptung."));
                }
                else
                {
                    violations.Add(new PdfXViolation(
                        "PDFX_OUTPUT_INTENT_PROFILE_MISMATCH",
                        string.Format(CultureInfo.InvariantCulture, "Die Druckbedingung gibt {0} Farbkanaele an, das eingebettete ICC-Profil beschreibt aber {1}. Damit stuende die gesamte Farbraumpruefung dieser Fassung auf einer falschen Zahl. Nimm OutputIntent.FromProfile.",
                            input.OutputIntent.IccComponents, decoded)));
                }
            }
        }

        // ---------------- PDF/X-5g — externe Grafik-Referenzen ----------------

        // Nur PDF/X-5g und X-5pg erlauben externe Grafik-Referenzen.
        bool isX5gFamily = input.Version == PdfXVersion.X5g || input.Version == PdfXVersion.X5pg;

        // External references count as a violation for every version except X-5g and X-5pg. The
        // "no reference" hint is given only for X-5g; X-5pg with zero references stays silent.
        if (input.ReferenceXObjectCount > 0 && !isX5gFamily)
        {
            violations.Add(new PdfXViolation(
                "PDFX_EXTERNAL_REFERENCE",
                string.Format(CultureInfo.InvariantCulture, "Das Dokument enthaelt {0} extern referenzierte(s) Grafik-XObject(s) (DrawReferenceXObject, /Ref). Nur PDF/X-5g/pg erlaubt externe Grafik-Referenzen — {1} verbietet sie, weil der Inhalt der externen Datei an jeder Pruefung vorbeilaeuft. Bette die Grafik ein (DrawPdfPage/DrawImage), oder beanspruche PDF/X-5g bzw. X-5pg.",
                    input.ReferenceXObjectCount,
                    IdentifierFor(input.Version))));
        }
        else if (input.Version == PdfXVersion.X5g && input.ReferenceXObjectCount == 0)
        {
            hints.Add(new PdfXHint(
                "PDFX_HINT_NO_EXTERNAL_REFERENCE",
                "Das Dokument beansprucht PDF/X-5g, enthaelt aber keine externe Referenz (DrawReferenceXObject). Inhaltlich ist es damit ein PDF/X-4 — pruefe, ob du X-4 meinst, oder binde die externe Grafik ein."));
        }

        // The X-1a/X-3 checks come after all general checks, so their violations always sit at the
        // end of the list, and therefore at the end of Summary.
        AddPreTransparencyViolations(input, violations);

        // IsConformant is derived from the violations alone; hints, however many, leave a report
        // conformant.
        return new PdfXConformanceReport(input.Version, violations, hints);
    }

    /// <summary>
    /// PDF/X-1a und PDF/X-3 — die Fassungen ohne Transparenz: Geraetefarbe, Transparenz, Ebenen
    /// und eine Prozessfarb-Druckbedingung.
    /// </summary>
    private static void AddPreTransparencyViolations(PdfXConformanceInput input, List<PdfXViolation> violations)
    {
        // Every version other than X-1a and X-3 leaves without a check.
        if (input.Version is not (PdfXVersion.X1a or PdfXVersion.X3))
        {
            return;
        }

        // Any set flag other than Gray and Cmyk triggers this, for example DeviceRGB. Code and
        // message depend on the version: X-1a gets PDFX_DEVICE_COLOR_REQUIRED, X-3 gets
        // PDFX_UNCALIBRATED_RGB.
        if ((input.DeviceColorSpaces & ~(DeviceColorSpaces.Gray | DeviceColorSpaces.Cmyk)) != 0)
        {
            violations.Add(input.Version == PdfXVersion.X1a
                ? new PdfXViolation(
                    "PDFX_DEVICE_COLOR_REQUIRED",
                    "Vektorflaechen oder Text setzen DeviceRGB. PDF/X-1a verlangt, dass saemtliche Farbe geraetabhaengig ist — DeviceCMYK, DeviceGray oder eine Sonderfarbe; RGB gibt es dort nicht. Rechne die Farben selbst in CMYK um (die Bibliothek konvertiert bewusst nie) oder waehle PDF/X-4.")
                : new PdfXViolation(
                    "PDFX_UNCALIBRATED_RGB",
                    "Vektorflaechen oder Text setzen unkalibriertes DeviceRGB (rg-Operator). PDF/X-3 erlaubt geraeteunabhaengige Farbe (ICC-getaggt, Lab, CalRGB) UND CMYK/Grau/Sonderfarbe, aber KEIN unkalibriertes DeviceRGB. Rechne in CMYK um (die Bibliothek konvertiert bewusst nie), setze einen kalibrierten Farbraum ueber SetFillColor(PdfColorSpace, …), oder waehle PDF/X-4."));
        }

        if (input.UsesTransparency)
        {
            violations.Add(new PdfXViolation(
                "PDFX_TRANSPARENCY_PRESENT",
                "Mindestens eine Seite benutzt Transparenz (SetOpacity unter 1 oder ein Bild mit Alphakanal). PDF/X-1a und PDF/X-3 setzen auf PDF 1.4 ohne Transparenz auf und untersagen sie; sie muesste vor der Ausgabe verflacht werden — das tut diese Bibliothek nicht. Verzichte auf Transparenz oder waehle PDF/X-4."));
        }

        // Ebenen erst ab PDF/X-4
        if (input.LayerCount > 0)
        {
            violations.Add(new PdfXViolation(
                "PDFX_OPTIONAL_CONTENT_PRESENT",
                string.Format(CultureInfo.InvariantCulture, "Das Dokument enthaelt {0} Ebene(n) (AddLayer/BeginLayer). PDF/X-1a und PDF/X-3 untersagen optionalen Inhalt: was sich abschalten laesst, macht mehrdeutig, was gedruckt wird. Zeichne den Inhalt fest ein oder waehle PDF/X-4.",
                    input.LayerCount)));
        }

        // Die Druckbedingung muss Prozessfarbe beschreiben: CMYK oder Graustufen.
        if (input.OutputIntent?.IccComponents is int components && components is not (1 or 4))
        {
            // Only 1 and 4 channels pass. With 3 channels the message reads "3 Kanaele (RGB)".
            violations.Add(new PdfXViolation(
                "PDFX_OUTPUT_INTENT_NOT_DEVICE",
                string.Format(CultureInfo.InvariantCulture, "Die Druckbedingung hat {0} Kanaele ({1}). PDF/X-1a und PDF/X-3 verlangen eine Prozessfarb-Bedingung — CMYK oder Graustufen. Eine geraeteunabhaengige Ausgabebedingung widerspricht der Fassung.",
                    components, DescribeOutputSpace(components))));
        }
    }

    /// <summary>
    /// Ob ein Bildfarbraum zum Ausgabefarbraum mit der angegebenen Kanalzahl passt; Graustufen passen immer.
    /// </summary>
    private static bool IsCompatibleWithOutput(PreflightImageColorSpace image, int outputComponents) => image switch
    {
        PreflightImageColorSpace.Gray => true,
        PreflightImageColorSpace.Rgb => outputComponents == 3,
        PreflightImageColorSpace.Cmyk => outputComponents == 4,
        _ => false
    };

    private static string DescribeImageSpace(PreflightImageColorSpace space) => space switch
    {
        PreflightImageColorSpace.Gray => "Graustufen",
        PreflightImageColorSpace.Cmyk => "CMYK",
        _ => "RGB"
    };

    /// <summary>
    /// Only 1 and 3 get their own name; every other value, including 4, is described as "CMYK".
    /// </summary>
    private static string DescribeOutputSpace(int components) => components switch
    {
        1 => "Graustufen",
        3 => "RGB",
        _ => "CMYK"
    };
}
