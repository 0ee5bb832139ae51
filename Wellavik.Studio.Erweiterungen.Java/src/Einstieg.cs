using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Erweiterungen.Java;

// Der Einrichter, den der Host beim Laden dieser DLL erzeugt.
[assembly: StudioErweiterung(typeof(JavaErweiterung))]
