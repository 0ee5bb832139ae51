using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Wellavik.Studio.Protokoll;
using System.Text.Json;

namespace Wellavik.Studio.Erweiterung;

/// <summary>
/// Erklärt die Assembly zur IDE-Erweiterung: ihr Einrichter (<see cref="IErweiterung"/>) muss
/// einen öffentlichen parameterlosen Konstruktor haben.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class StudioErweiterungAttribute([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)] Type typ) : Attribute
{
    /// <summary>Der Einrichter der Erweiterung.</summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)]
    public Type Typ { get; } = typ;
}

/// <summary>
/// Der Einrichter einer IDE-Erweiterung. Die IDE erzeugt ihn und ruft
/// <see cref="AktiviereAsync"/>; dort richtet er Bäume, Befehle und
/// Einstellungen ein.
/// </summary>
public interface IErweiterung
{
    /// <summary>Beim Aktivieren; <see cref="ErweiterungsKontext"/> gilt von da an.</summary>
    Task AktiviereAsync(ErweiterungsKontext kontext);

    /// <summary>Beim Deaktivieren: Streams schließen, Temporäres aufräumen.</summary>
    Task DeaktiviereAsync() => Task.CompletedTask;
}

/// <summary>
/// Die Anschlüsse einer IDE-Erweiterung an die IDE.
/// </summary>
public abstract class ErweiterungsKontext
{
    /// <summary>Die Kennung der Erweiterung.</summary>
    public abstract string Id { get; }

    /// <summary>Der Ordner der Erweiterung.</summary>
    public abstract string Ordner { get; }

    /// <summary>Meldet einen Befehl der Erweiterung unter seiner Kennung an.</summary>
    /// <param name="id">Die Befehlskennung.</param>
    /// <param name="ausfuehren">Wird mit den Argumenten des Aufrufs ausgeführt.</param>
    public abstract void RegistriereBefehl(string id, Func<IReadOnlyList<string>, Task> ausfuehren);

    /// <summary>Meldet den Anbieter einer Baumansicht an.</summary>
    /// <param name="ansicht">Die Kennung der Ansicht.</param>
    /// <param name="anbieter">Der Anbieter der Ansicht.</param>
    public abstract void RegistriereBaum(string ansicht, IBaumAnbieter anbieter);

    /// <summary>Führt einen IDE-Befehl unter seiner Kennung aus.</summary>
    public abstract Task FuehreIdeBefehlAusAsync(string id, params string[] argumente);

    /// <summary>Schreibt einen Text in einen Ausgabekanal der Erweiterung.</summary>
    public abstract void Schreibe(string kanal, string text);

    /// <summary>Zeigt eine Meldung mit Knöpfen; liefert die geklickte Antwort,
    /// <c>null</c>, wenn keine gewählt wurde.</summary>
    public abstract Task<string?> ZeigeMeldungAsync(MeldungsArt art, string text, params string[] knoepfe);

    /// <summary>Meldet, dass sich eine Baumansicht geändert hat — ab einem Knoten oder ganz (<c>null</c>).</summary>
    public abstract void BaumGeaendert(string ansicht, string? knoten = null);

    /// <summary>Setzt einen Status der IDE;
    /// <c>null</c> hebt ihn auf.</summary>
    public abstract void SetzeStatus(string id, string? text);

    /// <summary>Lässt einen Ordner wählen;
    /// <c>null</c> bei Abbruch.</summary>
    public abstract Task<string?> WaehleOrdnerAsync(string titel);

    /// <summary>Fragt nach einem Text;
    /// <c>null</c> bei Abbruch.</summary>
    public abstract Task<string?> FrageAsync(string titel, string vorgabe = "");

    /// <summary>Meldet einen neuen Arbeitsordner.</summary>
    public abstract event Action<string>? ArbeitsordnerGeaendert;

    /// <summary>Meldet eine KXAML-Ansicht an; <paramref name="neu"/> erzeugt je Fenster einen Anbieter.</summary>
    public abstract void RegistriereKxaml(string ansicht, Func<IKxamlAnbieter> neu);

    /// <summary>Öffnet eine Ansicht als Dokument und liefert dessen Kennung.</summary>
    public abstract Task<string> OeffneDokumentAsync(string ansicht, string titel, string? argument = null);

    /// <summary>Setzt einen Kontextwert der IDE.</summary>
    public abstract void SetzeKontext(string schluessel, object? wert);

    /// <summary>
    /// Startet einen Sprachserver für eine Sprache.
    /// </summary>
    public abstract Task<string?> StarteSprachserverAsync(string sprache, SprachserverStart start);

    /// <summary>Schickt dem Sprachserver einer Sprache eine Meldung.</summary>
    public abstract void MeldeSprachserver(string sprache, string methode, object? wert);

    /// <summary>Meldet einen Behandler für eine Meldung des Sprachservers einer Sprache an.</summary>
    public abstract void BeiSprachserverMeldung(string sprache, string methode, Action<JsonElement?> behandler);

    /// <summary>Liest eine Einstellung der IDE.</summary>
    public abstract Task<string?> LiesEinstellungAsync(string schluessel);

    /// <summary>Meldet den Zustand eines Sprachservers.</summary>
    public abstract event Action<string, string>? SprachserverZustand;

    /// <summary>Meldet einen Anbieter von Aufgaben an.</summary>
    public abstract void RegistriereAufgaben(Func<CancellationToken, Task<IReadOnlyList<Aufgabe>>> anbieter);

    /// <summary>Meldet einen Anbieter von Startprofilen an.</summary>
    public abstract void RegistriereStartprofile(Func<CancellationToken, Task<IReadOnlyList<Startprofil>>> anbieter);

    /// <summary>Die Aufgaben haben sich geändert: Die IDE fragt sie neu an.</summary>
    public abstract void AufgabenGeaendert();

    /// <summary>Meldet einen Anbieter an, der für einen Debug-Adapter-Typ den Start liefert.</summary>
    public abstract void RegistriereDebugAdapter(string typ, Func<DebugKonfiguration, CancellationToken, Task<DebugAdapterStart>> anbieter);

    /// <summary>Der aktuelle Arbeitsordner; <c>null</c>, wenn es keinen gibt.</summary>
    public abstract string? Arbeitsordner { get; }

    /// <summary>Schickt dem Sprachserver einer Sprache eine Anfrage und liefert seine Antwort.</summary>
    public abstract Task<JsonElement?> FrageSprachserverAsync(string sprache, string methode, object? wert, CancellationToken abbruch = default);
}

/// <summary>
/// Der Start eines Sprachserver-Prozesses: Programm und Argumente.
/// </summary>
public sealed record SprachserverStart(string Programm, IReadOnlyList<string> Argumente)
{
    /// <summary>Der Arbeitsordner des Prozesses.</summary>
    public string? Arbeitsordner { get; init; }

    /// <summary>Umgebungsvariablen je Name.</summary>
    public IReadOnlyDictionary<string, string>? Umgebung { get; init; }

    /// <summary>
    /// Weitere Angaben zum Start.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Optionen { get; init; }
}

/// <summary>
/// Der Anbieter einer Baumansicht.
/// </summary>
public interface IBaumAnbieter
{
    /// <summary>Die Kinder eines Knotens; <c>null</c> steht für die Wurzel.</summary>
    Task<IReadOnlyList<BaumKnoten>> KinderAsync(string? knoten, CancellationToken abbruch);
}

/// <summary>Das Format einer Archivdatei.</summary>
public enum ArchivArt { Zip, TarGz }
