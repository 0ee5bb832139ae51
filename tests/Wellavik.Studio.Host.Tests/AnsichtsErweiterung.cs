using Wellavik.Studio.Erweiterung;

// Die kleine Test-Erweiterung: diese Test-DLL ist zugleich ein Plugin, das eine KXAML-Ansicht anmeldet.
[assembly: StudioErweiterung(typeof(Wellavik.Studio.Host.Tests.AnsichtsErweiterung))]

namespace Wellavik.Studio.Host.Tests;

/// <summary>Meldet die Ansicht „test.zaehler“ an: eine Zahl, ein Knopf, der sie erhöht, und ein Echo jeder Eingabe.</summary>
public sealed class AnsichtsErweiterung : IErweiterung
{
    public Task AktiviereAsync(ErweiterungsKontext kontext)
    {
        kontext.RegistriereKxaml("test.zaehler", () => new Zaehler(kontext));
        return Task.CompletedTask;
    }

    private sealed class Zaehler(ErweiterungsKontext kontext) : IKxamlAnbieter
    {
        public string Kxaml => "<StackPanel><TextBlock Text=\"{Binding Zahl}\" /><Button Name=\"Plus\" Click=\"Erhoehe\" /></StackPanel>";

        public void Fuelle(AnsichtsDaten daten, string argument) => daten.Setze("Zahl", int.Parse(argument));

        public void BeiEreignis(string handler, string element, AnsichtsDaten daten)
        {
            if (handler == "Erhoehe") daten.Setze("Zahl", (long)daten.Lies("Zahl")! + 1);
        }

        public void BeiEingabe(string pfad, AnsichtsDaten daten) => daten.Setze("Echo", daten.Lies(pfad));

        public void BeimSchliessen() => kontext.Schreibe("Test", "geschlossen " + kontext.Id);
    }
}
