/*
 * Stores a UfoFont as a folder of files and loads it back. Write creates the folder and writes the
 * meta and font info files. It then writes one glyph file per glyph into the glyphs subfolder, and
 * finally a contents file mapping each glyph name to its file name. Read expects that layout: it
 * parses the font info, then loads each file listed in the contents file, with UfoSerializer doing
 * all serialisation. Read throws InvalidDataException when the folder or a required file is
 * missing, or when a listed file resolves outside the glyphs folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace AlnoTo.Fonts;

/// <summary>
/// Writing and reading of a UFO folder.
/// </summary>
public static class UfoFolder
{
    /// <summary>
    /// UFO folder writer.
    /// </summary>
    /// <remarks>
    /// Glyph file names that collide (case-insensitive) get the suffixes 2, 3, ….
    /// </remarks>
    public static void Write(string directoryPath, UfoFont font)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentNullException.ThrowIfNull(font);

        Directory.CreateDirectory(directoryPath);
        File.WriteAllBytes(Path.Combine(directoryPath, Resources.Messages.qQ()), UfoSerializer.BuildMetainfo());
        File.WriteAllBytes(
            Path.Combine(directoryPath, Resources.Messages.qq()),
            UfoSerializer.BuildFontinfo(font.FontInfo));

        string glyphsDirectory = Path.Combine(directoryPath, Resources.Messages.GR());
        Directory.CreateDirectory(glyphsDirectory);
        // used maps each glyph name to its chosen file name. names tracks file names
        // case-insensitively, so names differing only in case still get distinct files. A repeated
        // glyph name overwrites its earlier map entry, although both files are written.
        var used = new Dictionary<string, string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UfoGlyph glyph in font.Glyphs)
        {
            string fileName = UniqueFileName(UfoSerializer.FileNameFor(glyph.Name), names);
            used[glyph.Name] = fileName;
            File.WriteAllBytes(
                Path.Combine(glyphsDirectory, fileName),
                UfoSerializer.BuildGlif(glyph));
        }

        // Written last, once every glyph's file name is settled.
        File.WriteAllBytes(
            Path.Combine(glyphsDirectory, Resources.Messages.qR()),
            UfoSerializer.BuildContents(used));
    }

    /// <summary>
    /// Reads a UFO folder as the writer lays it out (fontinfo, the glyphs
    /// contents file and the glyph files it maps).
    /// </summary>
    public static UfoFont Read(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        if (!Directory.Exists(directoryPath))
        {
            throw new InvalidDataException(Resources.Messages.qr() + directoryPath);
        }

        string fontinfoPath = Path.Combine(directoryPath, Resources.Messages.qq());
        if (!File.Exists(fontinfoPath))
        {
            throw new InvalidDataException(Resources.Messages.qS());
        }

        UfoFontInfo fontInfo = UfoSerializer.ParseFontinfo(File.ReadAllBytes(fontinfoPath));

        string glyphsDirectory = Path.Combine(directoryPath, Resources.Messages.GR());
        string contentsPath = Path.Combine(glyphsDirectory, Resources.Messages.qR());
        if (!File.Exists(contentsPath))
        {
            throw new InvalidDataException(Resources.Messages.qs());
        }

        System.Collections.Generic.IReadOnlyDictionary<string, string> contents =
            UfoSerializer.ParseContents(File.ReadAllBytes(contentsPath));
        var glyphs = new List<UfoGlyph>();
        // Glyphs load in the contents dictionary's enumeration order; only the file name of each
        // entry is used here.
        foreach (var (_, fileName) in contents)
        {
            string? glyphPath = GlyphPathWithin(glyphsDirectory, fileName);
            if (glyphPath is null || !File.Exists(glyphPath))
            {
                throw new InvalidDataException(Resources.Messages.qT() + fileName);
            }

            glyphs.Add(UfoSerializer.ParseGlif(File.ReadAllBytes(glyphPath)));
        }

        return new UfoFont(fontInfo, glyphs);
    }

    /// <summary>
    /// The full path of <paramref name="fileName"/> inside
    /// <paramref name="glyphsDirectory"/>, or <c>null</c> when it resolves to
    /// a location outside that folder.
    /// </summary>
    private static string? GlyphPathWithin(string glyphsDirectory, string fileName)
    {
        // Both paths are made absolute, and the file must start with the folder path plus a
        // separator. This rejects "../x.glif" and rooted file names, and also stops a sibling
        // folder sharing the prefix, such as glyphs2, from matching.
        string root = Path.GetFullPath(glyphsDirectory);
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, fileName));
        return path.StartsWith(prefix, StringComparison.Ordinal) ? path : null;
    }

    private static string UniqueFileName(string fileName, HashSet<string> used)
    {
        // Example: once "a.glif" is taken, "A.glif" becomes "A2.glif", and a further one becomes
        // "A3.glif"; the number goes between the stem and the extension.
        if (used.Add(fileName))
        {
            return fileName;
        }

        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        for (int n = 2; ; n++)
        {
            string candidate = $"{stem}{n}{extension}";
            if (used.Add(candidate))
            {
                return candidate;
            }
        }
    }
}
