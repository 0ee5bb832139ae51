/*
 * Loads a plugin's entry assembly into its own non-collectible AssemblyLoadContext named after the
 * plugin id, then creates an instance of the type named by its StudioErweiterung attribute. The
 * context's Load override returns null for the two shared interface assemblies, so the default
 * context supplies them and the plugin's IErweiterung is the host's type. Other dependencies
 * resolve through deps.json or, failing that, a same-named dll in the entry's folder.
 */
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;
using System.Reflection;
using System.Runtime.Loader;

namespace Wellavik.Studio.Host;

////! Lädt den Einstieg eines Plugins in eine frische Ladeumgebung. Die Schnittstellendlls bleiben geteilt, alles weitere gehört der Ladeumgebung.
internal static class ErweiterungsLader
{
  //// Die geteilten Dlls kommen immer aus dem Host – eine eigene Kopie im Pluginordner wird nicht geladen.
  private static readonly HashSet<string> Geteilt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
  {
    "Wellavik.Studio.Erweiterung",
    "Wellavik.Studio.Protokoll"
  };

  public static IErweiterung Lade(ZuLaden zuLaden)
  {
    // GetFullPath makes the path absolute, which LoadFromAssemblyPath requires.
    string einstieg = Path.GetFullPath(Path.Combine(zuLaden.Ordner, zuLaden.Einstieg));
    if (!File.Exists(einstieg))
    {
      throw new InvalidOperationException("Die DLL fehlt: " + einstieg);
    }

    Ladekontext kontext = new Ladekontext(zuLaden.Id, einstieg);
    Assembly gruppe = kontext.LoadFromAssemblyPath(einstieg);
    StudioErweiterungAttribute einstiegsmarke = gruppe.GetCustomAttribute<StudioErweiterungAttribute>()
      ?? throw new InvalidOperationException(zuLaden.Einstieg + " nennt keine Einstiegsklasse ([assembly: StudioErweiterung(typeof(…))]).");
    // Activator needs a public parameterless constructor; a type not implementing IErweiterung
    // turns into null through the as-cast and so into the exception.
    return Activator.CreateInstance(einstiegsmarke.Typ) as IErweiterung
      ?? throw new InvalidOperationException(einstiegsmarke.Typ.FullName + " setzt IErweiterung nicht um.");
  }

  private sealed class Ladekontext : AssemblyLoadContext
  {
    private readonly AssemblyDependencyResolver? _aufloeser;
    private readonly string _ordner;

    public Ladekontext(string name, string einstieg) : base(name, isCollectible: false)
    {
      _aufloeser = Aufloeser(einstieg);
      _ordner = Path.GetDirectoryName(einstieg)!;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
      // Returning null defers to the default context, which keeps shared assemblies coming from
      // the host.
      if (assemblyName.Name == null || Geteilt.Contains(assemblyName.Name))
      {
        return null;
      }

      string? pfad = _aufloeser?.ResolveAssemblyToPath(assemblyName);
      if (pfad == null)
      {
        // Fallback when deps.json knows nothing: a reference named Foo is looked for as Foo.dll in
        // the entry's folder.
        string nebendran = Path.Combine(_ordner, assemblyName.Name + ".dll");
        if (File.Exists(nebendran))
        {
          pfad = nebendran;
        }
      }

      return pfad == null ? null : LoadFromAssemblyPath(pfad);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
      string? pfad = _aufloeser?.ResolveUnmanagedDllToPath(unmanagedDllName);
      // IntPtr.Zero hands the lookup back to the runtime's default native search.
      return pfad == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(pfad);
    }

    private static AssemblyDependencyResolver? Aufloeser(string einstieg)
    {
      try
      {
        return new AssemblyDependencyResolver(einstieg);
      }
      catch (InvalidOperationException)
      {
        //// Ohne deps.json werden die anderen Dateien des Ordners trotzdem nebendran gefunden.
        return null;
      }
    }
  }
}
