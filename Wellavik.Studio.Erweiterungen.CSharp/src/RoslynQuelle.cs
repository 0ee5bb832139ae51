using System.Runtime.InteropServices;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>
/// Das Herunterladen des C#-Sprachservers (Roslyn): die Laufzeitkennung dieses Rechners, die freigegebene
/// SHA-256-Summe des Pakets je Laufzeitkennung und seine Adresse.
/// </summary>
internal static class RoslynQuelle
{
    /// <summary>Die Fassung, die heruntergeladen wird; dieselbe nennt der Ladeordner.</summary>
    public const string Fassung = "5.4.0-2.26179.14";

    /// <summary>
    /// Die freigegebenen Prüfsummen je Laufzeitkennung. Für diese Fassung ist keine eingetragen: ohne Eintrag
    /// wird nichts geladen, der Pfad kommt dann aus csharp.sprachserver.pfad, dem Pfad oder VS Code.
    /// </summary>
    static readonly Dictionary<string, string> Pruefsummen = new(StringComparer.Ordinal);

    /// <summary>Die Laufzeitkennung dieses Rechners, etwa <c>linux-x64</c> oder <c>win-arm64</c>.</summary>
    public static string Rid() =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Die freigegebene Prüfsumme des Pakets für <paramref name="rid"/>; <c>null</c>, wenn es keine gibt.</summary>
    public static string? Pruefsumme(string rid) => Pruefsummen.TryGetValue(rid, out var summe) ? summe : null;

    /// <summary>Die Adresse des Pakets (ein Zip) für <paramref name="rid"/>.</summary>
    public static Uri Adresse(string rid) =>
        new($"https://pkgs.dev.azure.com/azure-public/vside/_apis/packaging/feeds/vs-impl/nuget/packages/Microsoft.CodeAnalysis.LanguageServer.{rid}/versions/{Fassung}/content");
}
