/*
 * Connects one loaded extension to the IDE over JSON-RPC. Each bridge is built from the HostDienst
 * and the load request, which supplies the extension's Id and folder. Calls that need an answer
 * are sent with Rpc.FrageAsync and awaited. One-way calls are sent with Rpc.Melde. Registrations
 * send nothing to the IDE: they store callbacks in the service's tables, keyed by command, view,
 * language or extension Id, so the service can route later IDE calls back. Events raised into
 * extension code are wrapped so that their exceptions are written to the extension's output
 * channel instead of escaping.
 */
using AlnoTo.JsonRpc;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.Studio.Host;

/// <summary>Die JSON‑RPC‑Brücke je Erweiterung: jeder Aufruf geht als Anfrage an die IDE.</summary>
internal sealed class HostKontext : ErweiterungsKontext
{
    /// <summary>
    /// Holds the RPC connection and the registration tables that this bridge writes into.
    /// </summary>
    private HostDienst dienst;
    /// <summary>
    /// Supplies Id and Ordner; the Id also serves as output channel, context-key prefix and
    /// registration key.
    /// </summary>
    private ZuLaden zuLaden;

    /// <summary>Legt die Brücke der Erweiterung an.</summary>
    /// <param name="dienst">Der Dienst, über den alle Aufrufe laufen.</param>
    /// <param name="zuLaden">Der Auftrag der IDE; er enthält Kennung und Ordner der Erweiterung.</param>
    public HostKontext(HostDienst dienst, ZuLaden zuLaden)
    {
        this.dienst = dienst;
        this.zuLaden = zuLaden;
    }

    public override string Id => this.zuLaden.Id;
    public override string Ordner => this.zuLaden.Ordner;
    public override string? Arbeitsordner => this.dienst.Arbeitsordner;
    public override event Action<string?>? ArbeitsordnerGeaendert;

    /// <summary>Meldet den Arbeitsordner an die Erweiterung – das Ereignis darf nicht ungefangen herausfliegen.</summary>
    internal void MeldeArbeitsordner(string? ordner)
    {
        try
        {
            // The null-conditional call makes a missing subscriber a no-op.
            ArbeitsordnerGeaendert?.Invoke(ordner);
        }
        catch (Exception ausnahme)
        {
            // A failing handler is reported on the channel named by the extension's Id, so the
            // code that reports the folder change keeps running.
            Schreibe(Id, "Fehler bei ArbeitsordnerGeaendert: " + ausnahme.Message);
        }
    }

    public override void RegistriereBefehl(string id, Func<IReadOnlyList<string>, Task> ausfuehren)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(ausfuehren);
        // The table is keyed by command id alone, so registering the same id again replaces the
        // earlier handler, even one from another extension.
        this.dienst.Befehle[id] = ausfuehren;
    }

    public override void RegistriereBaum(string ansicht, IBaumAnbieter anbieter)
    {
        ArgumentNullException.ThrowIfNull(ansicht);
        ArgumentNullException.ThrowIfNull(anbieter);
        // As with commands, a later registration for the same view replaces the earlier provider.
        this.dienst.Baeume[ansicht] = anbieter;
    }

    public override async Task FuehreIdeBefehlAusAsync(string id, params string[] argumente)
    {
        var ergebnis = await this.dienst.Rpc
            .FrageAsync<BefehlParameter, Ergebnis>("ide/befehl",
                new BefehlParameter(id, argumente), StudioJson.Default.BefehlParameter, StudioJson.Default.Ergebnis)
            .ConfigureAwait(false);
        // The IDE signals failure through the Ok flag, and its Fehler text becomes the exception
        // message.
        if (!ergebnis.Ok)
            throw new InvalidOperationException(ergebnis.Fehler);
    }

    /// <summary>
    /// A newline is appended unless the text already ends with '\n': "fertig" is sent as "fertig"
    /// plus Environment.NewLine, while "a\n" is sent unchanged.
    /// </summary>
    public override void Schreibe(string kanal, string text) =>
        this.dienst.Rpc.Melde("ausgabe/schreiben", new AusgabeParameter(kanal, text.EndsWith('\n') ? text : text + Environment.NewLine), StudioJson.Default.AusgabeParameter);

    /// <summary>
    /// Returns the Text field of the IDE's answer as is.
    /// </summary>
    public override async Task<string> ZeigeMeldungAsync(MeldungsArt art, string text, params string[] knoepfe) =>
        (await this.dienst.Rpc.FrageAsync<MeldungParameter, TextErgebnis>("meldung/zeigen",
            new MeldungParameter(art, text, knoepfe), StudioJson.Default.MeldungParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false)).Text;

    public override void BaumGeaendert(string ansicht, string? knoten = null) =>
        this.dienst.Rpc.Melde("baum/geaendert", new BaumGeaendertParameter(ansicht, knoten), StudioJson.Default.BaumGeaendertParameter);

    public override void SetzeStatus(string id, string text) =>
        this.dienst.Rpc.Melde("status/setzen", new StatusParameter(id, text), StudioJson.Default.StatusParameter);

    public override async Task<string> WaehleOrdnerAsync(string titel) =>
        (await this.dienst.Rpc.FrageAsync<FrageParameter, TextErgebnis>("ordner/waehlen",
            new FrageParameter(titel, ""), StudioJson.Default.FrageParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false)).Text;

    /// <summary>Merkt die Fabrik des Anbieters hinter <paramref name="neu"/> zusammen mit dieser Brücke.</summary>
    public override void RegistriereKxaml(string ansicht, Func<IKxamlAnbieter> neu)
    {
        ArgumentNullException.ThrowIfNull(ansicht);
        ArgumentNullException.ThrowIfNull(neu);
        // The factory is stored together with this bridge, so a provider created later for the
        // view can be tied to this extension; the last registration for a view wins.
        this.dienst.KxamlAnsichten[ansicht] = (neu, this);
    }

    public override async Task<string?> OeffneDokumentAsync(string ansicht, string titel, string? argument = null)
    {
        var ergebnis = await this.dienst.Rpc.FrageAsync<OeffnenParameter, TextErgebnis>("ansicht/oeffnen",
            new OeffnenParameter(ansicht, titel, argument), StudioJson.Default.OeffnenParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false);
        return ergebnis.Text;
    }

    public override void SetzeKontext(string schluessel, object? wert)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        // The key needs the prefix Id + "." followed by at least one character, and at most 256
        // characters in all. For Id "abc", "abc.x" (length 5 > 4) passes, "abc." (length 4) fails,
        // and "abcd.x" fails the prefix check.
        if (schluessel.Length <= Id.Length + 1 || schluessel.Length > 256 || !schluessel.StartsWith(Id + ".", StringComparison.Ordinal))
            throw new ArgumentException($"Kontextschlüssel müssen mit „{Id}.“ beginnen: {schluessel}", nameof(schluessel));

        // Only null, string, bool, int, long, double and float pass; a decimal, for example, is
        // rejected before anything is sent.
        if (wert is not null and not (string or bool or int or long or double or float))
            throw new ArgumentException("Kontextwerte sind Text, Wahrheitswerte, Zahlen oder null.", nameof(wert));

        this.dienst.Rpc.Melde("kontext/setzen", new KontextParameter(schluessel, DatenWerte.ZuJson(wert)), StudioJson.Default.KontextParameter);
    }

    public override async Task<string> FrageAsync(string titel, string vorgabe = "") =>
        (await this.dienst.Rpc.FrageAsync<FrageParameter, TextErgebnis>("eingabe/frage",
            new FrageParameter(titel, vorgabe), StudioJson.Default.FrageParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false)).Text;

    public override event Action<string, string>? SprachserverZustand;

    /// <summary>
    /// Keyed by the extension Id, so a second registration by the same extension replaces its first
    /// one; a null provider throws.
    /// </summary>
    public override void RegistriereAufgaben(Func<CancellationToken, Task<IReadOnlyList<Aufgabe>>> anbieter) =>
        this.dienst.Aufgaben[Id] = anbieter ?? throw new ArgumentNullException(nameof(anbieter));

    public override void RegistriereStartprofile(Func<CancellationToken, Task<IReadOnlyList<Startprofil>>> anbieter) =>
        this.dienst.Startprofile[Id] = anbieter ?? throw new ArgumentNullException(nameof(anbieter));

    // gemeldet wird nur, welche Erweiterung die Liste geändert hat
    public override void AufgabenGeaendert() =>
        this.dienst.Rpc.Melde("aufgaben/geaendert", new AktivierenParameter(Id), StudioJson.Default.AktivierenParameter);

    public override void RegistriereDebugAdapter(string typ, Func<DebugKonfiguration, CancellationToken, Task<DebugAdapterStart>> anbieter)
    {
        ArgumentNullException.ThrowIfNull(typ);
        ArgumentNullException.ThrowIfNull(anbieter);
        // The type must pass DebugGrenzen.IstTyp. The entry records the owning extension's Id with
        // the factory, and re-registering a type replaces the entry.
        if (!DebugGrenzen.IstTyp(typ))
            throw new ArgumentException($"Keine gültige Debugger-Art: {typ}", nameof(typ));
        this.dienst.DebugAdapter[typ] = (Id, anbieter);
    }

    public override async Task<JsonElement?> FrageSprachserverAsync(string sprache, string methode, object? wert, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(sprache);
        // A method that SprachGrenzen.IstErlaubteFrage does not allow is refused locally, before
        // any request is sent.
        if (!SprachGrenzen.IstErlaubteFrage(methode))
            throw new ArgumentException($"Die Methode „{methode}“ fragt nur die IDE.", nameof(methode));

        var ergebnis = await this.dienst.Rpc.FrageAsync<SprachFrageParameter, JsonErgebnis>("sprache/fragen",
            new SprachFrageParameter(Id, sprache, methode, wert is null ? null : DatenWerte.ZuJson(wert)), StudioJson.Default.SprachFrageParameter, StudioJson.Default.JsonErgebnis, abbruch).ConfigureAwait(false);
        // A null answer yields null rather than throwing.
        return ergebnis?.Wert;
    }

    public override async Task<string> LiesEinstellungAsync(string schluessel)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        return (await this.dienst.Rpc.FrageAsync<EinstellungParameter, TextErgebnis>("einstellung/lesen",
            new EinstellungParameter(schluessel), StudioJson.Default.EinstellungParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false)).Text;
    }

    public override async Task<string?> StarteSprachserverAsync(string sprache, SprachserverStart start)
    {
        ArgumentNullException.ThrowIfNull(sprache);
        ArgumentNullException.ThrowIfNull(start);
        // Both limits (256 arguments, 256 environment variables) are checked locally and reported
        // as returned text, not thrown. A null Umgebung skips the second check.
        if (start.Argumente.Count > 256)
            return $"Mehr als {256} Argumente.";

        if (start.Umgebung?.Count > 256)
            return $"Mehr als {256} Umgebungsvariablen.";

        var optionen = start.Optionen is null ? (JsonElement?)null : DatenWerte.ZuJson(start.Optionen);
        // The bridge is recorded as owner of the language before the request goes out. It stays
        // recorded even if the IDE then reports a failure.
        this.dienst.SprachKontexte[sprache] = this;
        var ergebnis = await this.dienst.Rpc.FrageAsync<SprachStartParameter, TextErgebnis>("sprache/starten",
            new SprachStartParameter(Id, sprache, start.Programm, start.Argumente, start.Arbeitsordner, start.Umgebung, optionen), StudioJson.Default.SprachStartParameter, StudioJson.Default.TextErgebnis).ConfigureAwait(false);
        // An empty or null answer text becomes null, matching the local checks, where a non-null
        // text means the start did not happen.
        return string.IsNullOrEmpty(ergebnis.Text) ? null : ergebnis.Text;
    }

    public override void MeldeSprachserver(string sprache, string methode, object? wert)
    {
        ArgumentNullException.ThrowIfNull(sprache);
        // As with FrageSprachserverAsync, a method not allowed as a one-way message is refused
        // before sending.
        if (!SprachGrenzen.IstErlaubteMeldung(methode))
            throw new ArgumentException($"Die Methode „{methode}“ schickt nur die IDE.", nameof(methode));

        this.dienst.Rpc.Melde("sprache/melden",
            new SprachMeldungParameter(Id, sprache, methode, wert is null ? null : DatenWerte.ZuJson(wert)), StudioJson.Default.SprachMeldungParameter);
    }

    // die Behandler stehen je (Sprache, Methode) zusammen mit der Brücke der Erweiterung
    public override void BeiSprachserverMeldung(string sprache, string methode, Action<JsonElement?> behandler)
    {
        ArgumentNullException.ThrowIfNull(sprache);
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(behandler);
        // One list exists per (language, method) pair and may be shared by several bridges, so
        // additions are locked. Repeated registrations of the same handler are all kept.
        var liste = this.dienst.SprachBehandler.GetOrAdd((sprache, methode), _ => []);
        lock (liste)
            liste.Add((this, behandler));
    }

    /// <summary>
    /// Goes through Rufe so that exceptions thrown by SprachserverZustand subscribers are caught
    /// and written out.
    /// </summary>
    internal void MeldeSprachZustand(string sprache, string zustand) => Rufe("SprachserverZustand", () => SprachserverZustand?.Invoke(sprache, zustand));

    // Ausnahmen aus den Behandlern der Erweiterung fängt die Brücke ab und schreibt sie in die Ausgabe
    internal void Rufe(string was, Action aktion)
    {
        try
        {
            aktion();
        }
        catch (Exception ausnahme)
        {
            // The line includes the exception's type name, e.g. "Fehler bei SprachserverZustand:
            // InvalidOperationException: …", and is sent as a one-way output message on the
            // extension's channel.
            Schreibe(Id, $"Fehler bei {was}: {ausnahme.GetType().Name}: {ausnahme.Message}");
        }
    }
}
