using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>Der gelesene Kopf eines 7z-Archivs.</summary>
internal sealed class SevenZipKopf
{
    /// <summary>Der Strom- und Ordner-Abschnitt (MainStreamsInfo), falls vorhanden.</summary>
    public SevenZipStroemeInfo? Stroeme { get; set; }

    /// <summary>Das Dateiverzeichnis (FilesInfo).</summary>
    public IReadOnlyList<SevenZipKopfDatei> Dateien { get; set; } = [];
}

/// <summary>Der Strom- und Ordner-Abschnitt eines 7z-Kopfs.</summary>
internal sealed class SevenZipStroemeInfo
{
    /// <summary>Lage des ersten Packstroms hinter dem Startkopf.</summary>
    public long PackStelle { get; set; }

    /// <summary>Die Größen der Packströme.</summary>
    public long[] PackGroessen { get; set; } = [];

    /// <summary>Die Ordner.</summary>
    public IReadOnlyList<SevenZipOrdner> Ordner { get; set; } = [];

    /// <summary>Die Zahl der Teilströme je Ordner.</summary>
    public int[] TeilstromAnzahl { get; set; } = [];

    /// <summary>Die Größe jedes Teilstroms, über alle Ordner fortlaufend.</summary>
    public long[] TeilstromGroessen { get; set; } = [];

    /// <summary>Die Prüfsumme jedes Teilstroms, falls bekannt.</summary>
    public uint?[] TeilstromPruefsummen { get; set; } = [];
}

/// <summary>Ein Ordner: eine Verfahrenskette mit ihren Bindungen und Packströmen.</summary>
internal sealed class SevenZipOrdner
{
    /// <summary>Die Verfahren in Ordnerfolge.</summary>
    public required IReadOnlyList<SevenZipKodierer> Kodierer { get; init; }

    /// <summary>Die Bindepaare (Eingang eines Verfahrens ← Ausgang eines anderen).</summary>
    public required IReadOnlyList<SevenZipBindepaar> Bindepaare { get; init; }

    /// <summary>Die Eingänge, die aus Packströmen gespeist werden, in Packstromfolge.</summary>
    public required IReadOnlyList<int> GepackteEingaenge { get; init; }

    /// <summary>Die Ausgabegröße jeder Verfahrensausgabe.</summary>
    public long[] AusgangsGroessen { get; set; } = [];

    /// <summary>Die Prüfsumme der entpackten Daten, falls angegeben.</summary>
    public uint? Pruefsumme { get; set; }

    /// <summary>Nummer des ersten Packstroms dieses Ordners.</summary>
    public int ErsterPackStrom { get; set; }

    /// <summary>Die Zahl aller Eingänge aller Verfahren.</summary>
    public int EingaengeGesamt => Kodierer.Sum(k => k.EingangsStroeme);

    /// <summary>Die Zahl aller Ausgänge aller Verfahren.</summary>
    public int AusgaengeGesamt => Kodierer.Sum(k => k.AusgangsStroeme);

    /// <summary>Der Ausgang, den kein Bindepaar weiterreicht — die Ausgabe des Ordners.</summary>
    public int EndAusgang()
    {
        for (int a = 0; a < AusgaengeGesamt; a++) {
            if (!Bindepaare.Any(p => p.AusgangsIndex == a)) {
                return a;
            }
        }
        throw new System.IO.InvalidDataException("7z: jeder Ausgang des Ordners ist gebunden.");
    }

    /// <summary>Die Größe der Ordnerausgabe, -1 wenn der Kopf keine nennt.</summary>
    public long EndGroesse()
    {
        int ende = EndAusgang();
        return ende < AusgangsGroessen.Length ? AusgangsGroessen[ende] : -1L;
    }
}

/// <summary>Ein Verfahren (Coder) eines Ordners.</summary>
internal sealed class SevenZipKodierer
{
    /// <summary>Die Verfahrenskennung.</summary>
    public required byte[] Kennung { get; init; }

    /// <summary>Die Zahl der Eingänge.</summary>
    public int EingangsStroeme { get; init; } = 1;

    /// <summary>Die Zahl der Ausgänge.</summary>
    public int AusgangsStroeme { get; init; } = 1;

    /// <summary>Die Eigenschaften des Verfahrens.</summary>
    public byte[] Eigenschaften { get; init; } = [];
}

/// <summary>Ein Bindepaar: der Eingang, der den Ausgang eines anderen Verfahrens liest.</summary>
internal readonly record struct SevenZipBindepaar(int EingangsIndex, int AusgangsIndex);

/// <summary>Ein Eintrag des Dateiverzeichnisses im 7z-Kopf.</summary>
internal sealed class SevenZipKopfDatei
{
    /// <summary>Der Pfad, mit Schrägstrich getrennt.</summary>
    public string Name { get; set; } = "";

    /// <summary>Ob der Eintrag einen Datenstrom trägt.</summary>
    public bool HatStrom { get; set; }

    /// <summary>Ob ein Eintrag ohne Datenstrom eine leere Datei ist.</summary>
    public bool IstLeereDatei { get; set; }

    /// <summary>Ob der Eintrag eine Löschmarke (Anti) ist.</summary>
    public bool IstLoeschmarke { get; set; }

    /// <summary>Erzeugt, FILETIME-Einheiten.</summary>
    public long? ErzeugtAm { get; set; }

    /// <summary>Zuletzt zugegriffen, FILETIME-Einheiten.</summary>
    public long? ZugegriffenAm { get; set; }

    /// <summary>Zuletzt geändert, FILETIME-Einheiten.</summary>
    public long? GeaendertAm { get; set; }

    /// <summary>Die Dateiattribute.</summary>
    public uint? Attribute { get; set; }
}
