/*
 * Checks that both jar searches pick the highest version by number and not by text: 0.53.1 must
 * win over 0.9.0, although '9' sorts after '5'.
 */
using Wellavik.Studio.Erweiterungen.Java;

namespace Wellavik.Studio.Erweiterungen.Java.Tests;

public class JarTests
{
    [Fact]
    public void DasNeuesteJarNachFassungsnummer()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        var plugins = Directory.CreateDirectory(Path.Combine(ordner, "plugins")).FullName;
        foreach (var name in new[] { "org.eclipse.equinox.launcher_0.9.0.jar", "org.eclipse.equinox.launcher_0.53.1.jar",
                     "com.microsoft.java.debug.plugin-0.9.0.jar", "com.microsoft.java.debug.plugin-0.53.1.jar" })
            File.WriteAllBytes(Path.Combine(plugins, name), []);

        Assert.EndsWith("launcher_0.53.1.jar", JavaErweiterung.Launcher(ordner));
        // The second argument names a path that does not exist, and the plugin is still expected
        // from the plugins folder.
        Assert.EndsWith("plugin-0.53.1.jar", JavaDebugQuelle.SuchePlugin(plugins, Path.Combine(ordner, "fehlt", "x*")));
        Directory.Delete(ordner, true);
    }
}
