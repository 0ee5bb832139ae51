/*
 * Builds a small PST in memory with PstSchreiber and checks reading, in-place editing, compacting,
 * archiving, refusal of foreign or cut-off files, and the block encoding. NeuePst is the shared
 * fixture; P, Mail and Anhang also serve MailTests. Each test gets its own stream from NeuePst,
 * rewound to position 0, so edits in one test never touch another. Edits run through PstBearbeiter
 * inside a using block; the stream is then rewound and opened again with PstDatei to check what
 * was written.
 */
using System.Diagnostics;
using System.Text;
using AlnoTo.Office.Mail;
using AlnoTo.Office.Mail.Pst;

namespace AlnoTo.Office.Tests;

public class PstTests
{
    /// <summary>
    /// Shorthand for a property of id, type and value.
    /// </summary>
    internal static MapiProperty P(ushort id, ushort typ, object wert) => new(id, typ, wert);

    /// <summary>
    /// Message class, subject, body "Text zu " + subject, two time properties with the same value,
    /// 0x0E07 starting at 0, and one recipient with name, address and 0x0C15 set to 1.
    /// </summary>
    internal static MapiMessage Mail(string betreff, DateTime zeit, params MapiAttachment[] anhaenge) => new(
        [P(0x001A, MapiTyp.Unicode, "IPM.Note"), P(0x0037, MapiTyp.Unicode, betreff), P(0x1000, MapiTyp.Unicode, "Text zu " + betreff),
         P(0x0E06, MapiTyp.SysTime, zeit), P(0x0039, MapiTyp.SysTime, zeit), P(0x0E07, MapiTyp.Long, 0)],
        [[P(0x3001, MapiTyp.Unicode, "Otto"), P(0x3003, MapiTyp.Unicode, "otto@example.com"), P(0x0C15, MapiTyp.Long, 1)]],
        anhaenge);

    /// <summary>
    /// Attachment with name, 0x3705 set to 1, and the data under 0x3701.
    /// </summary>
    internal static MapiAttachment Anhang(string name, byte[] daten) =>
        new([P(0x3707, MapiTyp.Unicode, name), P(0x3705, MapiTyp.Long, 1), P(0x3701, MapiTyp.Binary, daten)]);

    /// <summary>A PST with the mailbox, a folder "Projekte" with one message and attachment, and a folder "Alt" with a message of 2019.</summary>
    internal static MemoryStream NeuePst()
    {
        var strom = new MemoryStream();
        // offenLassen keeps the stream open after the writer is disposed, so it can be rewound and
        // returned.
        using (var pst = PstSchreiber.Erzeuge(strom, "Test", offenLassen: true))
        {
            var projekte = pst.Ordner(pst.Postfach, "Projekte");
            var alt = pst.Ordner(pst.Postfach, "Alt");
            pst.Nachricht(pst.Postfach, Mail("Willkommen", new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc)));
            pst.Nachricht(projekte, Mail("Plan", new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc), Anhang("plan.txt", Encoding.UTF8.GetBytes("Schritt 1"))));
            pst.Nachricht(alt, Mail("Uralt", new DateTime(2019, 3, 4, 8, 0, 0, DateTimeKind.Utc)));
            // Abschliessen runs before disposal, inside the using block.
            pst.Abschliessen();
        }
        strom.Position = 0;
        return strom;
    }

    /// <summary>
    /// Single throws unless exactly one subfolder has that name.
    /// </summary>
    private static PstOrdner Unter(PstOrdner o, string name) => o.Unterordner.Single(u => u.Name == name);

    [Fact]
    public void WrittenPstReadsBackFoldersMessagesPropertiesAndAttachments()
    {
        using var pst = PstDatei.Oeffne(NeuePst());
        Assert.Equal("Test", pst.Name);
        Assert.Equal(PstFormat.Unicode, pst.Format);
        Assert.False(pst.IstOst);
        var postfach = pst.Postfach;
        // The mailbox lists only its own message, not those in its subfolders.
        Assert.Equal(["Willkommen"], postfach.Inhalt.Select(z => pst.Nachricht(z.Kennung).Betreff));
        var projekte = Unter(postfach, "Projekte");
        Assert.Equal(1, projekte.Anzahl);
        var plan = pst.Nachricht(projekte.Inhalt.Single().Kennung);
        Assert.Equal("Plan", plan.Betreff);
        Assert.Equal("Text zu Plan", plan.Text);
        Assert.Equal(new DateTime(2026, 11, 2, 10, 0, 0), PstWert.Zeit(plan.Properties, 0x0E06));
        Assert.Equal("otto@example.com", PstWert.Text(plan.Recipients.Single(), 0x3003));
        var anhang = plan.Attachments.Single();
        Assert.Equal("plan.txt", PstWert.Text(anhang.Properties, 0x3707));
        Assert.Equal("Schritt 1"u8.ToArray(), anhang.Properties.Single(p => p.PropertyId == 0x3701).Value);
        // The deleted items folder exists though NeuePst never creates it, so the writer adds it
        // on its own.
        Assert.NotNull(pst.GeloeschteElemente);
    }

    [Fact]
    public void ReadpstReadsTheWrittenPst()
    {
        // A missing tool fails the test instead of skipping it.
        if (!File.Exists("/usr/bin/readpst")) Assert.Fail("readpst (Debian pst-utils) is not installed");
        var ordner = Directory.CreateTempSubdirectory();
        try
        {
            var pfad = Path.Combine(ordner.FullName, "t.pst");
            File.WriteAllBytes(pfad, NeuePst().ToArray());
            var ziel = Directory.CreateDirectory(Path.Combine(ordner.FullName, "out"));
            using (var p = Process.Start(new ProcessStartInfo("readpst", ["-q", "-D", "-r", "-o", ziel.FullName, pfad]) { RedirectStandardOutput = true, RedirectStandardError = true })!)
            {
                p.WaitForExit();
                // Exit code 0 is required before any output is checked.
                Assert.Equal(0, p.ExitCode);
            }
            // One mbox file per folder directory, keyed by the directory name; the root folder
            // appears under the PST's name "Test".
            var mboxe = Directory.GetFiles(ziel.FullName, "mbox", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetFileName(Path.GetDirectoryName(f))!, File.ReadAllText);
            Assert.Contains("Subject: Willkommen", mboxe["Test"]);
            Assert.Contains("Subject: Plan", mboxe["Projekte"]);
            Assert.Contains("filename=\"plan.txt\"", mboxe["Projekte"]);
            // The attachment content appears Base64-encoded in the mbox.
            Assert.Contains(Convert.ToBase64String("Schritt 1"u8), mboxe["Projekte"]);
            Assert.Contains("Subject: Uralt", mboxe["Alt"]);
        }
        finally { ordner.Delete(true); }
    }

    [Fact]
    public void EditInPlaceAddsMovesDeletesRenamesAndMarksRead()
    {
        var strom = NeuePst();
        // Declared outside the block so the id is still usable after the editor is disposed.
        uint neu;
        using (var b = PstBearbeiter.Oeffne(strom, offenLassen: true))
        {
            var ordner = b.NeuerOrdner(b.Datei.Postfach.Nid, "Neu");
            neu = b.Hinzufuegen(ordner, Mail("Nachgereicht", new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc)));
            b.SetzeGelesen(neu, true);
            // Moves the mailbox's only message into the new folder.
            b.Verschiebe(b.Datei.Postfach.Inhalt.Single().Kennung, ordner);
            var alt = Unter(b.Datei.Postfach, "Alt");
            b.Loesche(alt.Inhalt.Single().Kennung);
            b.Umbenenne(alt.Nid, "Archiv");
        }
        // The stream is rewound only after the editor has been disposed.
        strom.Position = 0;
        using var pst = PstDatei.Oeffne(strom);
        var postfach = pst.Postfach;
        Assert.Empty(postfach.Inhalt);
        // Existing folders keep their order, the renamed folder keeps its place, and the new one
        // comes last.
        Assert.Equal(["Gelöschte Elemente", "Projekte", "Archiv", "Neu"], postfach.Unterordner.Select(o => o.Name));
        Assert.Empty(Unter(postfach, "Archiv").Inhalt);
        var neuOrdner = Unter(postfach, "Neu");
        // Order() is used because the test doesn't rely on the order of folder contents.
        Assert.Equal(["Nachgereicht", "Willkommen"], neuOrdner.Inhalt.Select(z => pst.Nachricht(z.Kennung).Betreff).Order());
        Assert.Equal(2, neuOrdner.Anzahl);
        // The moved message started at 0x0E07 = 0 and stays unread; the added one was marked read,
        // leaving one unread.
        Assert.Equal(1, neuOrdner.Ungelesen);
        // Bit 0 of 0x0E07 is what SetzeGelesen set.
        Assert.Equal(1, PstWert.Zahl(pst.Nachricht(neu).Properties, 0x0E07) & 1);
    }

    [Fact]
    public void CompactingRemovesTheSpaceOfADeletedLargeMessage()
    {
        var strom = NeuePst();
        // Length of the fresh PST, the target size after compacting.
        var leer = strom.Length;
        uint gross;
        using (var b = PstBearbeiter.Oeffne(strom, offenLassen: true))
            gross = b.Hinzufuegen(b.Datei.Postfach.Nid, Mail("Gross", DateTime.UtcNow, Anhang("gross.bin", new byte[600_000].Select((_, i) => (byte)(i * 7)).ToArray())));
        Assert.True(strom.Length > leer);
        long kleiner;
        using (var b = PstBearbeiter.Oeffne(strom, offenLassen: true))
        {
            b.Loesche(gross);
            // Komprimiere reports the bytes it removed.
            kleiner = b.Komprimiere();
        }
        Assert.True(kleiner > 0);
        // After deleting and compacting, the file is back to exactly its size before the large
        // message.
        Assert.Equal(leer, strom.Length);
        strom.Position = 0;
        using var pst = PstDatei.Oeffne(strom);
        Assert.Equal("Plan", pst.Nachricht(Unter(pst.Postfach, "Projekte").Inhalt.Single().Kennung).Betreff);
    }

    [Fact]
    public void ArchivingMovesOldMailIntoAnArchivePst()
    {
        var ordner = Directory.CreateTempSubdirectory();
        try
        {
            var strom = NeuePst();
            PstArchivErgebnis e;
            using (var b = PstBearbeiter.Oeffne(strom, offenLassen: true))
            using (var archiv = new PstArchivierer(ordner.FullName, "archiv"))
                e = archiv.Archiviere(b, new DateTime(2020, 1, 1));
            // Only the one older message falls before the cutoff.
            Assert.Equal(1, e.Archiviert);
            strom.Position = 0;
            using (var pst = PstDatei.Oeffne(strom))
                Assert.Empty(Unter(pst.Postfach, "Alt").Inhalt);
            using var archivPst = PstDatei.Oeffne(e.Datei);
            // The archive rebuilds the folder under the same name.
            var alt = Unter(archivPst.Postfach, "Alt");
            Assert.Equal("Uralt", archivPst.Nachricht(alt.Inhalt.Single().Kennung).Betreff);
        }
        finally { ordner.Delete(true); }
    }

    [Fact]
    public void ForeignOrTruncatedFilesAreRefused()
    {
        // 1000 zero bytes carry no valid header.
        Assert.Throws<InvalidDataException>(() => PstDatei.Oeffne(new MemoryStream(new byte[1000])));
        // The first 100 bytes are not enough for the header.
        Assert.Throws<InvalidDataException>(() => PstDatei.Oeffne(new MemoryStream(NeuePst().ToArray()[..100])));
        // Cut after the header: the trees lie behind the end.
        var abgeschnitten = NeuePst().ToArray()[..0x4400];
        // The whole chain runs inside the lambda, so the exception may come from opening or from
        // walking the root's subfolders.
        Assert.Throws<InvalidDataException>(() => PstDatei.Oeffne(new MemoryStream(abgeschnitten)).Wurzel.Unterordner.Count);
        Assert.False(PstDatei.IstPst("PK\x03\x04"u8));
        Assert.True(PstDatei.IstPst(NeuePst().ToArray()));
    }

    [Fact]
    public void AnAnsiPstCanOnlyBeRead()
    {
        var daten = NeuePst().ToArray();
        daten[10] = 14;
        // With the header byte changed, PstBearbeiter.Oeffne must refuse with
        // NotSupportedException rather than InvalidDataException.
        Assert.Throws<NotSupportedException>(() => PstBearbeiter.Oeffne(new MemoryStream(daten)));
    }

    [Fact]
    public void AnsiTextFollowsAUtf8MessageCodePage()
    {
        // Type 0x001E holds 8-bit text given here as UTF-8 bytes; 0x3FFD is 65001, the UTF-8 code
        // page, which PstWert.Text uses to decode the umlauts.
        var liste = new[] { P(0x0037, 0x001E, Encoding.UTF8.GetBytes("Grüße aus Köln")), P(0x3FFD, MapiTyp.Long, 65001) };
        Assert.Equal("Grüße aus Köln", PstWert.Text(liste, 0x0037));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void BlockEncodingRoundTripsAndHidesTheData(byte art)
    {
        var klar = Encoding.UTF8.GetBytes("Eine Zeile Text, die verschlüsselt wird.");
        var daten = klar.ToArray();
        // Encoding works in place on the array, with the same number given for encoding and
        // decoding.
        PstKodierung.Verschluessle(daten, art, 0x1234_5678_0024);
        // Only art 0 leaves the bytes as they were; 1 and 2 must change them.
        Assert.Equal(art == 0, daten.SequenceEqual(klar));
        PstKodierung.Entschluessle(daten, art, 0x1234_5678_0024);
        Assert.Equal(klar, daten);
    }
}
