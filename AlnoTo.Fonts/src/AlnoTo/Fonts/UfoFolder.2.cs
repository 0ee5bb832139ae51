/*
 * Saves a UfoFont as a folder tree and loads one back. Write creates the folder and its glyphs
 * subfolder, then writes metainfo.plist, fontinfo.plist and one .glif per glyph. It writes
 * contents.plist last, from the glyph-name-to-file map gathered while writing. Read requires
 * fontinfo.plist and glyphs/contents.plist, then loads each file listed in contents. It refuses
 * any path that resolves outside the glyphs folder, and it does not read metainfo.plist.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// UFO-Ordner-I/O (Ordner lesen/schreiben).
/// </summary>
public static class UfoFolder
{
    /// <summary>
    /// UFO-Ordner schreiben: metainfo.plist, fontinfo.plist, glyphs/contents.plist + je Glyph eine .glif.
    /// Dateinamen, die sich ohne Beachtung der Gross-/Kleinschreibung gleichen, werden nummeriert (Glyph2.glif …).
    /// </summary>
    public static void Write(string directoryPath, UfoFont font)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentNullException.ThrowIfNull(font);
        Directory.CreateDirectory(directoryPath);
        File.WriteAllBytes(Path.Combine(directoryPath, "metainfo.plist"), UfoSerializer.BuildMetainfo());
        File.WriteAllBytes(Path.Combine(directoryPath, "fontinfo.plist"), UfoSerializer.BuildFontinfo(font.FontInfo));
        string glyphDir = Path.Combine(directoryPath, "glyphs");
        Directory.CreateDirectory(glyphDir);
        Dictionary<string, string> contentsEntries = new();
        // The set ignores case, so names that differ only in case, such as A.glif and a.glif,
        // still get distinct files on file systems that ignore case.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (UfoGlyph glyph in font.Glyphs)
        {
            string fileName = UniqueFileName(UfoSerializer.FileNameFor(glyph.Name), used);
            contentsEntries[glyph.Name] = fileName;
            File.WriteAllBytes(Path.Combine(glyphDir, fileName), UfoSerializer.BuildGlif(glyph));
        }
        // contents.plist is written after the loop because it needs the final, possibly
        // renumbered, file name of every glyph.
        File.WriteAllBytes(Path.Combine(glyphDir, "contents.plist"), UfoSerializer.BuildContents(contentsEntries));
    }

    /// <summary>UFO-Ordner lesen.</summary>
    public static UfoFont Read(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        if (!Directory.Exists(directoryPath))
        {
            throw new InvalidDataException("UFO-Ordner nicht gefunden: " + directoryPath);
        }
        string fontInfoPath = Path.Combine(directoryPath, "fontinfo.plist");
        if (!File.Exists(fontInfoPath))
        {
            throw new InvalidDataException("fontinfo.plist fehlt.");
        }
        UfoFontInfo fontInfo = UfoSerializer.ParseFontinfo(File.ReadAllBytes(fontInfoPath));
        string glyphDir = Path.Combine(directoryPath, "glyphs");
        string contentsPath = Path.Combine(glyphDir, "contents.plist");
        if (!File.Exists(contentsPath))
        {
            throw new InvalidDataException("glyphs/contents.plist fehlt.");
        }
        IReadOnlyDictionary<string, string> contents = UfoSerializer.ParseContents(File.ReadAllBytes(contentsPath));
        List<UfoGlyph> glyphs = new();
        string glyphRoot = Path.GetFullPath(glyphDir);
        // The trailing separator keeps a sibling folder such as glyphs2 from passing the prefix
        // test.
        string glyphRootPrefix = Path.EndsInDirectorySeparator(glyphRoot)
            ? glyphRoot
            : glyphRoot + Path.DirectorySeparatorChar;
        foreach ((string glyphName, string fileName) in contents)
        {
            // GetFullPath resolves '..' segments, and Combine returns an absolute fileName
            // unchanged. The prefix check therefore catches both cases.
            string glyphPath = Path.GetFullPath(Path.Combine(glyphRoot, fileName));
            if (!glyphPath.StartsWith(glyphRootPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Glyph-Datei liegt ausserhalb des glyphs-Ordners: " + fileName);
            }
            if (!File.Exists(glyphPath))
            {
                throw new InvalidDataException("Glyph-Datei fehlt: " + fileName);
            }
            glyphs.Add(UfoSerializer.ParseGlif(File.ReadAllBytes(glyphPath)));
        }
        return new UfoFont(fontInfo, glyphs);
    }

    private static string UniqueFileName(string candidate, HashSet<string> used)
    {
        if (used.Add(candidate))
        {
            return candidate;
        }
        string stem = Path.GetFileNameWithoutExtension(candidate);
        string extension = Path.GetExtension(candidate);
        // Numbering starts at 2 and counts up until a free name is found. If Glyph.glif is taken,
        // the next name is Glyph2.glif, then Glyph3.glif.
        for (int number = 2; ; number++)
        {
            string numbered = $"{stem}{number}{extension}";
            if (used.Add(numbered))
            {
                return numbered;
            }
        }
    }
}
