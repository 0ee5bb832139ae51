/*
 * Connects C# project support to the host: a solution tree view, tasks and launch profiles built
 * from that tree's cached project state, and commands that act on a clicked node's path. The file
 * watcher and the refresh command both call Neu, which drops the cache and notifies the host. When
 * the workspace folder changes, the tree root is reset, watching moves to the new folder, and the
 * host is notified.
 */
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>Projektdatei-Beiträge: Projektmappenansicht, Aufgaben und Startprofile aus `dotnet`, Beobachter,
/// ordnerbezogene Befehle.</summary>
internal sealed class ProjektBeitraege : IDisposable
{
    public const string Ansicht = "csharp.projektmappe";
    public const string Erweiterung = "wellavik.csharp";

    private readonly ErweiterungsKontext _kontext;
    private readonly DateiBeobachter _beobachter;

    public ProjektBeitraege(ErweiterungsKontext kontext, string dotnet)
    {
        _kontext = kontext;
        _beobachter = new DateiBeobachter(["*.sln", "*.slnx", "*.csproj", "launchSettings.json"], Neu);
        Baum = new Projektmappe(kontext.Arbeitsordner);
        kontext.RegistriereBaum(Ansicht, Baum);
        // Tasks and launch profiles are rebuilt from Baum.Stand on each request, so they share one
        // cached read with the tree.
        kontext.RegistriereAufgaben(_ => Task.FromResult(DotnetAufgaben.Aufgaben(Baum.Stand, dotnet)));
        kontext.RegistriereStartprofile(_ => Task.FromResult(DotnetAufgaben.Startprofile(Baum.Stand, dotnet)));
        kontext.RegistriereBefehl("csharp.erstellen", async a =>
        {
            // Pfad yields null for nodes without a path or outside the workspace, and the command
            // then does nothing.
            if (Pfad(a) is not { } pfad) return;
            await kontext.FuehreIdeBefehlAusAsync("aufgaben.ausfuehren", Erweiterung, DotnetAufgaben.ErstellenId(pfad));
        });
        kontext.RegistriereBefehl("csharp.startprojekt", async a =>
        {
            if (Pfad(a) is not { } pfad) return;
            await kontext.FuehreIdeBefehlAusAsync("starten.profilWaehlen", Erweiterung, DotnetAufgaben.StartId(pfad));
        });
        kontext.RegistriereBefehl("csharp.imSystemZeigen", async a =>
        {
            if (Pfad(a) is not { } pfad) return;
            await kontext.FuehreIdeBefehlAusAsync("dateien.imSystemZeigen", pfad);
        });
        kontext.RegistriereBefehl("csharp.aktualisieren", _ => { Neu(); return Task.CompletedTask; });
        kontext.ArbeitsordnerGeaendert += ordner =>
        {
            // Setting Wurzel already clears the cached state, so the Melde call below reads the
            // new folder.
            Baum.Wurzel = ordner;
            Beobachte(ordner);
            Melde();
        };
        Beobachte(kontext.Arbeitsordner);
        Melde();
    }

    public Projektmappe Baum { get; }

    /// <summary>Pfad aus dem Knoten (Projektmappe, Projektdatei, Ordner oder angeklickte Datei) im angezeigten Arbeitsordner.</summary>
    private string? Pfad(IReadOnlyList<string> argumente)
    {
        // Only the first argument counts; PfadAus accepts solution, project, folder and file node
        // ids.
        if (argumente.Count > 0 && Projektmappe.PfadAus(argumente[0]) is { } pfad && Baum.ImArbeitsordner(pfad)) return pfad;
        return null;
    }

    private void Neu()
    {
        Baum.Vergiss();
        Melde();
    }

    private void Melde()
    {
        // At most 50 error lines are written per report; 120 errors yield 50 lines.
        foreach (var zeile in Baum.Stand.Fehler.Take(50)) _kontext.Schreibe("C#", zeile + Environment.NewLine);
        _kontext.AufgabenGeaendert();
        _kontext.BaumGeaendert(Ansicht);
    }

    private void Beobachte(string? ordner)
    {
        _beobachter.Beobachte(ordner);
        // Watcher errors are written to the C# output instead of being thrown.
        if (_beobachter.Fehler is { } fehler) _kontext.Schreibe("C#", fehler + Environment.NewLine);
    }

    public void Dispose() => _beobachter.Dispose();
}
