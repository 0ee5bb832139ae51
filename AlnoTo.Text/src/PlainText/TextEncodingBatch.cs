using System.Text;

namespace AlnoTo.Text.PlainText;

/// <summary>
/// Converts a folder of text files from one encoding/line-ending rule-set to another.
/// The caller supplies a target directory, which mirrors the source tree, or <c>null</c>
/// to write the converted files back over their sources.
/// Files the converter rejects count as SkippedBinary.
/// </summary>
public static class TextEncodingBatch
{
    /// <summary>
    /// Convert every matching file under <paramref name="directory"/>. A failure on one file (an
    /// unreadable file, a directory masquerading as a file name, ...) never aborts the rest of the
    /// batch — it becomes TextConversionOutcome.Failed on that file's report entry. Returns a
    /// TextBatchReport with per-file entries in iteration (sorted-by-full-path) order.
    /// </summary>
    public static TextBatchReport ConvertFolder(
        string directory,
        TextConversionOptions options,
        string searchPattern = "*.*",
        bool recursive = false,
        string? targetDirectory = null
    )
    {
        ArgumentNullException.ThrowIfNull(options);

        // A missing or blank directory yields an empty report with a note rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return new TextBatchReport([], 0, 0, 0, 0, $"Source directory \"{directory}\" does not exist.");
        }

        string[] paths;
        try
        {
            paths = Directory.GetFiles(directory, string.IsNullOrWhiteSpace(searchPattern) ? "*.*" : searchPattern,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            // Sorting makes the report order repeatable, because GetFiles gives no guaranteed
            // order.
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new TextBatchReport([], 0, 0, 0, 0, $"Could not enumerate the source directory: {ex.Message}");
        }

        var entries = new List<TextConversionFileReport>(paths.Length);
        int converted = 0, unchanged = 0, skipped = 0, failed = 0;

        foreach (string path in paths)
        {
            // Never re-visit anything already inside the output folder (a batch writing into a subfolder of
            // its own source would otherwise re-convert its own previous output on a rerun).
            if (targetDirectory is not null && IsInside(path, targetDirectory))
            {
                continue;
            }

            TextConversionFileReport entry = ConvertOne(path, directory, options, targetDirectory);
            entries.Add(entry);
            switch (entry.Outcome)
            {
                case TextConversionOutcome.Converted: converted++; break;
                case TextConversionOutcome.Unchanged: unchanged++; break;
                case TextConversionOutcome.SkippedBinary: skipped++; break;
                // Any outcome other than the three above counts as failed.
                default: failed++; break;
            }
        }

        return new TextBatchReport(entries, converted, unchanged, skipped, failed, Note: null);
    }

    private static TextConversionFileReport ConvertOne(string path, string rootDirectory, TextConversionOptions options, string? targetDirectory)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TextConversionFileReport(path, TextConversionOutcome.Failed, TextEncodingKind.Unknown, null, 0, $"Could not read the file: {ex.Message}");
        }

        TextConversionResult result = TextEncodingConverter.Convert(bytes, options);
        if (!result.Ok)
        {
            // A rejection by the converter is reported as skipped, not failed, and nothing is
            // written.
            return new TextConversionFileReport(path, TextConversionOutcome.SkippedBinary, result.Source.Kind, null, 0, result.Note);
        }

        string destination = GetTargetPath(path, rootDirectory, targetDirectory);
        bool sameAsSource = string.Equals(destination, path, StringComparison.OrdinalIgnoreCase);

        // In place, an unchanged file is not rewritten. With a target folder it is still copied,
        // so the output tree is complete.
        if (result.Unchanged && sameAsSource)
        {
            return new TextConversionFileReport(path, TextConversionOutcome.Unchanged, result.Source.Kind, result.SourceLineEndings.Dominant, 0, null);
        }

        try
        {
            string? destinationDirectory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destinationDirectory))
            {
                // Recursive batches need the mirrored subfolders created first.
                Directory.CreateDirectory(destinationDirectory);
            }

            File.WriteAllBytes(destination, result.Data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TextConversionFileReport(path, TextConversionOutcome.Failed, result.Source.Kind, result.SourceLineEndings.Dominant, result.ReplacedCount, $"Could not write the converted file: {ex.Message}");
        }

        return new TextConversionFileReport(path, result.Unchanged ? TextConversionOutcome.Unchanged : TextConversionOutcome.Converted, result.Source.Kind, result.SourceLineEndings.Dominant, result.ReplacedCount, result.Note);
    }

    private static string GetTargetPath(string path, string rootDirectory, string? targetDirectory)
    {
        if (targetDirectory is null)
        {
            return path;
        }

        // Example: root "in" with path "in/a/b.txt" gives "a/b.txt", which becomes "out/a/b.txt".
        string relative = Path.GetRelativePath(rootDirectory, path);
        return Path.Combine(targetDirectory, relative);
    }

    private static bool IsInside(string path, string directory)
    {
        string normalized = Path.GetFullPath(directory);
        // The trailing separator keeps "out" from matching a sibling such as "output".
        if (!normalized.EndsWith(Path.DirectorySeparatorChar))
        {
            normalized += Path.DirectorySeparatorChar;
        }

        return Path.GetFullPath(path).StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
    }
}
