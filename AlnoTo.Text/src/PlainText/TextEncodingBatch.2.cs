namespace AlnoTo.Text.PlainText;

/// <summary>
/// Ein Dateibericht in der Stapelwandlung. <paramref name="Note"/> nennt beim Überspringen und beim Scheitern den Anlass.
/// </summary>
/// <param name="Path">Der Weg so, wie der Ordnerlauf ihn angetroffen hat.</param>
/// <param name="Outcome">Was mit der Datei geschehen ist.</param>
/// <param name="Detected">Die in der Quelldatei gefundene Kodierung; <see cref="TextEncodingKind.Unknown"/>, wenn die Datei nicht lesbar war.</param>
/// <param name="LineEndings">Der in der Quelldatei herrschende Zeilenabschluss; <see langword="null"/> bei Nichttext.</param>
/// <param name="UnrepresentableCount">Wie viele Zeichen nicht darstellbar und darum ersetzt worden sind.</param>
/// <param name="Note">Erklärung beim Überspringen und beim Scheitern; ansonsten <see langword="null"/>.</param>
public sealed record TextConversionFileReport(string Path, TextConversionOutcome Outcome, TextEncodingKind Detected, LineEndingStyle? LineEndings, int UnrepresentableCount, string? Note);

/// <summary>
/// Der Bericht über die Wandlung eines ganzen Ordners: je Datei ein Eintrag und die Summen.
/// </summary>
/// <param name="Files">Die Befunde der Dateien, in der Ordnung der Namen.</param>
/// <param name="Converted">Wie viele Dateien umgeschrieben worden sind.</param>
/// <param name="Unchanged">Wie viele die gewünschte Gestalt schon trugen und unberührt blieben.</param>
/// <param name="Skipped">Wie viele als Nichttext übersprungen worden sind.</param>
/// <param name="Failed">Wie viele nicht haben gewandelt werden können.</param>
/// <param name="Note">Anlass, warum der Ordner gar nicht erst gelesen werden konnte; ansonsten <see langword="null"/>.</param>
public sealed record TextBatchReport(IReadOnlyList<TextConversionFileReport> Files, int Converted, int Unchanged, int Skipped, int Failed, string? Note);

/// <summary>
/// Wandelt die Textdateien eines ganzen Ordners. Jede Datei wird gelesen, durch
/// <see cref="TextEncodingConverter.Convert(ReadOnlySpan{byte}, TextConversionOptions)"/> geführt und wo nötig geschrieben.
/// </summary>
public static class TextEncodingBatch
{
    /// <summary>
    /// Wandelt die Dateien des Ordners <paramref name="directory"/>. Ist <paramref name="targetDirectory"/> gegeben, werden die
    /// umgeschriebenen Dateien an ihrem Weg unter <paramref name="targetDirectory"/> angelegt, die Quelldateien selbst bleiben
    /// unberührt und Dateien, die schon im Zielordner liegen, werden nicht als Quelle gelesen. Bei <see langword="null"/> wird
    /// an Ort und Stelle umgeschrieben. Datei je Datei; eine einzelne, die sich nicht lesen oder nicht schreiben lässt, verdirbt
    /// den Rest nicht, sondern steht scheiternd im Bericht. Eine Datei, die keine Textdatei ist, bleibt bei
    /// <see cref="TextConversionOutcome.SkippedBinary"/>.
    /// </summary>
    /// <param name="directory">Der Ordner, der gewandelt werden soll. Fehlt er, nennt der Bericht den Anlass.</param>
    /// <param name="options">Das Ziel; siehe <see cref="TextConversionOptions"/>.</param>
    /// <param name="searchPattern">Nach welchen Namen gesucht wird; leer steht für <c>*.*</c>.</param>
    /// <param name="recursive">Auch die Unterordner gehen ein.</param>
    /// <param name="targetDirectory">Der Ordner, in den umgeschrieben wird; <see langword="null"/> schreibt an den Ort zurück.</param>
    /// <returns>Der Bericht.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> ist <see langword="null"/>.</exception>
    public static TextBatchReport ConvertFolder(string directory, TextConversionOptions options, string searchPattern = "*.*",
        bool recursive = false, string? targetDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            // A blank or missing folder produces an empty report with a note instead of an
            // exception.
            return new TextBatchReport(Array.Empty<TextConversionFileReport>(), 0, 0, 0, 0, "Den Ordner „" + directory + "“ gibt es nicht.");
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(directory, string.IsNullOrWhiteSpace(searchPattern) ? "*.*" : searchPattern,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            // Sorting gives a report order by name that does not depend on the order the file
            // system enumerates in.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new TextBatchReport(Array.Empty<TextConversionFileReport>(), 0, 0, 0, 0, "Der Ordner liess sich nicht lesen: " + ex.Message);
        }
        var reports = new List<TextConversionFileReport>(files.Length);
        int converted = 0, unchanged = 0, skipped = 0, failed = 0;
        foreach (var file in files)
        {
            // With a target folder inside the source and recursive search, output from an earlier
            // run would otherwise be read back in as a source. The file list is taken once, before
            // any write, so this run's own output is never in it.
            if (targetDirectory is not null && IsInside(file, targetDirectory))
            {
                continue; // Was im Zielordner liegt, wird nicht noch einmal gewandelt.
            }
            var report = ConvertOne(file, directory, options, targetDirectory);
            reports.Add(report);
            switch (report.Outcome)
            {
                case TextConversionOutcome.Converted: converted++; break;
                case TextConversionOutcome.Unchanged: unchanged++; break;
                case TextConversionOutcome.SkippedBinary: skipped++; break;
                // Failed and any other outcome land in the failure count.
                default: failed++; break;
            }
        }
        return new TextBatchReport(reports, converted, unchanged, skipped, failed, null);
    }

    private static TextConversionFileReport ConvertOne(string file, string sourceRoot, TextConversionOptions options, string? targetDirectory)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TextConversionFileReport(file, TextConversionOutcome.Failed, TextEncodingKind.Unknown, null, 0, "Nicht lesbar: " + ex.Message);
        }
        var result = TextEncodingConverter.Convert(bytes, options);
        if (!result.Ok)
        {
            // Any result that is not Ok is counted as skipped, not failed. The converter's note
            // carries the reason.
            return new TextConversionFileReport(file, TextConversionOutcome.SkippedBinary, result.Source.Kind, null, 0, result.Note);
        }
        var target = TargetPath(file, sourceRoot, targetDirectory);
        // A separate target is always written, even when the data is unchanged, so the target
        // folder ends up complete. Only an in-place file that already has the wanted form is left
        // untouched.
        var sameFile = string.Equals(target, file, StringComparison.OrdinalIgnoreCase);
        if (result.Unchanged && sameFile)
        {
            // Nothing is written here, so the replaced count stays zero.
            return new TextConversionFileReport(file, TextConversionOutcome.Unchanged, result.Source.Kind, result.SourceLineEndings.Dominant, 0, null);
        }
        try
        {
            var folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder))
            {
                // Subfolders under the target may not exist yet when recursing.
                Directory.CreateDirectory(folder);
            }
            File.WriteAllBytes(target, result.Data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write failure still reports what was detected and replaced, because the conversion
            // itself succeeded.
            return new TextConversionFileReport(file, TextConversionOutcome.Failed, result.Source.Kind, result.SourceLineEndings.Dominant, result.ReplacedCount, "Nicht schreibbar: " + ex.Message);
        }
        return new TextConversionFileReport(file, result.Unchanged ? TextConversionOutcome.Unchanged : TextConversionOutcome.Converted,
            result.Source.Kind, result.SourceLineEndings.Dominant, result.ReplacedCount, result.Note);
    }

    private static string TargetPath(string file, string sourceRoot, string? targetDirectory)
    {
        if (targetDirectory is null)
        {
            return file;
        }
        // Keeps the subfolder layout. With source "C:\in", file "C:\in\sub\a.txt" and target
        // "D:\out", the result is "D:\out\sub\a.txt".
        var relative = Path.GetRelativePath(sourceRoot, file);
        return Path.Combine(targetDirectory, relative);
    }

    private static bool IsInside(string file, string folder)
    {
        var f = Path.GetFullPath(folder);
        // The trailing separator keeps a sibling from matching by prefix. For a target "C:\out",
        // the file "C:\out2\a.txt" must not count as inside.
        if (!f.EndsWith(Path.DirectorySeparatorChar))
        {
            f += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(file).StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }
}
