using System.Text.Json;

namespace Wellavik.Studio.Protokoll;

// Die Parameter und Ergebnisse der RPC-Aufrufe zwischen Studio.IDE und dem Host.

/// <summary>Eine Erweiterung, die der Host laden soll: ihr Ordner und die Einstiegs-DLL darin.</summary>
public sealed record ZuLaden(string Id, string Ordner, string Einstieg);

/// <summary>host/laden: die bekannten Erweiterungen und der Arbeitsordner.</summary>
public sealed record LadenParameter(IReadOnlyList<ZuLaden> Erweiterungen, string? Arbeitsordner);

/// <summary>Das Ergebnis eines Aufrufs ohne weiteren Inhalt.</summary>
public sealed record Ergebnis(bool Ok, string? Fehler = null)
{
    /// <summary>Ein gelungener Aufruf.</summary>
    public static Ergebnis Gut { get; } = new(true);
}

/// <summary>host/aktivieren und aufgaben/geaendert: die Kennung einer Erweiterung.</summary>
public sealed record AktivierenParameter(string Id);

/// <summary>befehl/ausfuehren und ide/befehl: ein Befehl mit seinen Argumenten.</summary>
public sealed record BefehlParameter(string Befehl, IReadOnlyList<string>? Argumente);

/// <summary>baum/kinder: die Kinder eines Knotens einer Baumansicht (<c>null</c> für die Wurzel).</summary>
public sealed record KinderParameter(string Ansicht, string? Knoten);

/// <summary>Die Kinder eines Knotens.</summary>
public sealed record KinderErgebnis(IReadOnlyList<BaumKnoten> Kinder);

/// <summary>aufgaben/liste und startprofile/liste: nur die einer Erweiterung, <c>null</c> für alle.</summary>
public sealed record ListeParameter(string? Erweiterung);

/// <summary>Eine Aufgabe mit der Erweiterung, die sie liefert.</summary>
public sealed record AufgabenEintrag(string Erweiterung, Aufgabe Aufgabe);

/// <summary>Die Aufgaben aller Erweiterungen.</summary>
public sealed record AufgabenErgebnis(IReadOnlyList<AufgabenEintrag> Aufgaben);

/// <summary>Ein Startprofil mit der Erweiterung, die es liefert.</summary>
public sealed record StartprofilEintrag(string Erweiterung, Startprofil Profil);

/// <summary>Die Startprofile aller Erweiterungen.</summary>
public sealed record StartprofilErgebnis(IReadOnlyList<StartprofilEintrag> Profile);

/// <summary>debug/adapter: der Adapter einer Erweiterung für eine Debugger-Art und eine Startkonfiguration.</summary>
public sealed record DebugAdapterParameter(string Erweiterung, string Typ, DebugKonfiguration Konfiguration);

/// <summary>Der Start des Adapters, sonst der Fehler.</summary>
public sealed record DebugAdapterErgebnis(DebugAdapterStart? Start, string? Fehler);

/// <summary>ansicht/inhalt: eine KXAML-Ansicht für eine Instanz öffnen.</summary>
public sealed record InhaltParameter(string Ansicht, string Instanz, string? Argument);

/// <summary>Das Fensterstück einer Ansicht und ihre Daten.</summary>
public sealed record InhaltErgebnis(string Kxaml, JsonElement Daten);

/// <summary>ansicht/eingabe und ansicht/daten: ein Wert unter einem Pfad der Daten einer Instanz.</summary>
public sealed record DatenParameter(string Instanz, string Pfad, JsonElement Wert);

/// <summary>ansicht/ereignis: ein Ereignis an einem Element einer Instanz.</summary>
public sealed record EreignisParameter(string Instanz, string Handler, string Element);

/// <summary>ansicht/geschlossen: eine Instanz.</summary>
public sealed record InstanzParameter(string Instanz);

/// <summary>arbeitsbereich/geaendert: der neue Arbeitsordner.</summary>
public sealed record ArbeitsbereichParameter(string? Ordner);

/// <summary>sprache/melden und sprache/gemeldet: eine Meldung an einen oder von einem Sprachserver.</summary>
public sealed record SprachMeldungParameter(string Erweiterung, string Sprache, string Methode, JsonElement? Wert);

/// <summary>sprache/zustand: der Zustand des Sprachservers einer Sprache.</summary>
public sealed record SprachZustandParameter(string Sprache, string Zustand);

/// <summary>sprache/fragen: eine Anfrage an einen Sprachserver.</summary>
public sealed record SprachFrageParameter(string Erweiterung, string Sprache, string Methode, JsonElement? Wert);

/// <summary>sprache/starten: der Start eines Sprachservers.</summary>
public sealed record SprachStartParameter(string Erweiterung, string Sprache, string Programm, IReadOnlyList<string> Argumente,
    string? Arbeitsordner, IReadOnlyDictionary<string, string>? Umgebung, JsonElement? Optionen);

/// <summary>ausgabe/schreiben: ein Text in einen Ausgabekanal.</summary>
public sealed record AusgabeParameter(string Kanal, string Text);

/// <summary>meldung/zeigen: eine Meldung mit Knöpfen.</summary>
public sealed record MeldungParameter(MeldungsArt Art, string Text, IReadOnlyList<string> Knoepfe);

/// <summary>Eine Antwort als Text; <c>null</c> bei Abbruch.</summary>
public sealed record TextErgebnis(string? Text);

/// <summary>Eine Antwort als JSON.</summary>
public sealed record JsonErgebnis(JsonElement? Wert);

/// <summary>baum/geaendert: eine Baumansicht ab einem Knoten (<c>null</c>: ganz).</summary>
public sealed record BaumGeaendertParameter(string Ansicht, string? Knoten);

/// <summary>status/setzen: ein Statuseintrag; ein leerer Text hebt ihn auf.</summary>
public sealed record StatusParameter(string Id, string? Text);

/// <summary>eingabe/frage und ordner/waehlen: ein Titel und die Vorgabe.</summary>
public sealed record FrageParameter(string Titel, string Vorgabe);

/// <summary>ansicht/oeffnen: eine Ansicht als Dokument öffnen.</summary>
public sealed record OeffnenParameter(string Ansicht, string Titel, string? Argument);

/// <summary>kontext/setzen: ein Kontextwert der IDE.</summary>
public sealed record KontextParameter(string Schluessel, JsonElement Wert);

/// <summary>einstellung/lesen: der Schlüssel einer Einstellung.</summary>
public sealed record EinstellungParameter(string Schluessel);
