namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Erweiterung, die beim Schreiben, Lesen und Umwandeln eines KDOC-Dokuments mitwirkt.
/// </summary>
public abstract class KdocDokumentErweiterung {

    /// <summary>Schreibt den Inhalt der Erweiterung fuer die Stelle in den Writer.</summary>
    public abstract void Schreibe(System.Text.Json.Utf8JsonWriter writer, KdocDocumentPart teil, KdocDokumentStelle stelle);

    /// <summary>Liest den Inhalt der Erweiterung aus dem JSON-Knoten.</summary>
    public abstract void Lies(KdocJson knoten, KdocDocumentPart teil, KdocDokumentStelle stelle);

    /// <summary>Uebertraegt Layout-Inhalte in den Teil.</summary>
    public abstract void AusLayout(LayoutDocument quelle, KdocDocumentPart teil, KdocValidationReport report);

    /// <summary>Uebertraegt den Teil in das Ziel-Layout.</summary>
    public abstract void ZuLayout(KdocDocumentPart teil, LayoutDocument ziel, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report);
    /// <summary>
    /// Wird vor dem Wiederaufbau der Inhalte aufgerufen. Standardmaessig ohne Wirkung.
    /// </summary>
    public virtual void ZuLayoutVorInhalt(KdocDocumentPart teil, LayoutDocument ziel) { }

    /// <summary>Liefert die zum Wiederaufbau des Layouts noetigen Ressourcen (Objekt-Id, Inhalt).</summary>
    public virtual IEnumerable<(string ObjektId, ReadOnlyMemory<byte> Inhalt)> Ressourcen(LayoutDocument quelle) => Array.Empty<(string, ReadOnlyMemory<byte>)>();

    /// <summary>Liefert den Inhalt eines Anordnungsmusters. Null, wenn die Erweiterung ihn nicht kennt.</summary>
    public virtual byte[]? MusterInhalt(TilingPattern muster) => null;
}

/// <summary>
/// Verwaltet die gemeldeten Erweiterungen und ruft sie der Reihe nach auf.
/// </summary>
public static class KdocDokumentErweiterungen {

    /// <summary>Meldet eine Erweiterung an.</summary>
    public static void Melde(KdocDokumentErweiterung erweiterung) {
        if (erweiterung == null) { throw new ArgumentNullException(nameof(erweiterung)); }
        // Copy-on-write: each registration publishes a new array, so the loops below can iterate
        // without the lock. A loop already running keeps the array it started with and does not
        // see a late registration.
        lock (Schloss) {
            // Registering the same extension again is ignored. Call order decides the order in
            // which all loops below invoke the extensions.
            if (!Erweiterungen.Contains(erweiterung)) {
                KdocDokumentErweiterung[] neu = new KdocDokumentErweiterung[Erweiterungen.Length + 1];
                Array.Copy(Erweiterungen, neu, Erweiterungen.Length);
                neu[Erweiterungen.Length] = erweiterung;
                Erweiterungen = neu;
            }
        }
    }

    /// <summary>Schreibt den Inhalt aller gemeldeten Erweiterungen fuer die Stelle in den Writer.</summary>
    public static void Schreibe(System.Text.Json.Utf8JsonWriter writer, KdocDocumentPart teil, KdocDokumentStelle stelle) {
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) { erweiterung.Schreibe(writer, teil, stelle); }
    }

    /// <summary>Liest den Inhalt der gemeldeten Erweiterungen aus dem JSON-Knoten.</summary>
    public static void Lies(KdocJson knoten, KdocDocumentPart teil, KdocDokumentStelle stelle) {
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) { erweiterung.Lies(knoten, teil, stelle); }
    }

    /// <summary>Meldet allen gemeldeten Erweiterungen die Inhalte des Layouts.</summary>
    public static void AusLayout(LayoutDocument quelle, KdocDocumentPart teil, KdocValidationReport report) {
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) { erweiterung.AusLayout(quelle, teil, report); }
    }

    /// <summary>Uebergibt allen gemeldeten Erweiterungen den Teil zur Vorverarbeitung.</summary>
    public static void ZuLayoutVorInhalt(KdocDocumentPart teil, LayoutDocument ziel) {
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) { erweiterung.ZuLayoutVorInhalt(teil, ziel); }
    }

    /// <summary>Uebergibt allen gemeldeten Erweiterungen den Teil zum Wiederaufbau.</summary>
    public static void ZuLayout(KdocDocumentPart teil, LayoutDocument ziel, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report) {
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) { erweiterung.ZuLayout(teil, ziel, resources, report); }
    }

    /// <summary>Liefert alle Ressourcen der gemeldeten Erweiterungen.</summary>
    public static IEnumerable<(string ObjektId, ReadOnlyMemory<byte> Inhalt)> Ressourcen(LayoutDocument quelle) {
        // The array is read when Ressourcen is called, but each extension's Ressourcen only runs
        // when the result is enumerated.
        return Erweiterungen.SelectMany(e => e.Ressourcen(quelle));
    }

    /// <summary>Sucht in den gemeldeten Erweiterungen den Inhalt eines Musters.</summary>
    public static byte[] MusterInhalt(TilingPattern muster) {
        // The first extension in registration order that returns non-null wins, and later ones are
        // not asked.
        foreach (KdocDokumentErweiterung erweiterung in Erweiterungen) {
            byte[]? inhalt = erweiterung.MusterInhalt(muster);
            if (inhalt != null) { return inhalt; }
        }
        // Never returns null: without a matching extension the foreign content is used, else an
        // empty array.
        return muster.ForeignContent ?? Array.Empty<byte>();
    }

    private static readonly System.Threading.Lock Schloss = new System.Threading.Lock();
    private static KdocDokumentErweiterung[] Erweiterungen = Array.Empty<KdocDokumentErweiterung>();
}
