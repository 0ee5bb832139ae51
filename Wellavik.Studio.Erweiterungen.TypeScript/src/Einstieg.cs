using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Erweiterungen.TypeScript;

// Der Einrichter, den der Host beim Laden dieser DLL erzeugt.
[assembly: StudioErweiterung(typeof(TypeScriptErweiterung))]
