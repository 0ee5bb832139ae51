/*
 * Builds a tar archive in memory. The constructor opens a System.Formats.Tar.TarWriter over a
 * MemoryStream in the format chosen by TarWriteOptions. Each Add method normalizes the name,
 * creates an entry of the matching format through CreateEntry, fills in time, mode and owner, and
 * writes the entry at once. Build finishes the archive and returns its bytes, so it must be the
 * last call. Defaults for modes, ids and owner names come from the shared options object.
 */
namespace Wellavik.PDFTools.Archives.Tar;
/// <summary>
/// Erzeugt ein TAR-Archiv im Speicher und gibt dessen Bytes zurück.
/// </summary>
public sealed class TarArchiveWriter
{
    private readonly TarWriteOptions _options;
    private readonly MemoryStream _output;
    private readonly System.Formats.Tar.TarWriter _writer;

    public TarArchiveWriter(TarWriteOptions? options = null)
    {
        _options = options ?? new TarWriteOptions();
        _output = new MemoryStream();
        // leaveOpen: true keeps _output open when Build disposes the writer, so this class still
        // owns the stream whose bytes it returns.
        _writer = new System.Formats.Tar.TarWriter(_output, _options.Format, leaveOpen: true);
    }

    /// <summary>
    /// Fügt eine Datei mit dem angegebenen Inhalt hinzu.
    /// Zeiteigenschaften lassen sich optional übergeben.
    /// </summary>
    public void AddFile(
        string name,
        byte[] content,
        DateTimeOffset? modified = null,
        UnixFileMode? mode = null,
        string? userName = null,
        string? groupName = null,
        int? uid = null,
        int? gid = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(content);

        string entryName = NormalizePath(name);

        System.Formats.Tar.TarEntry entry = CreateEntry(System.Formats.Tar.TarEntryType.RegularFile, entryName);
        // The array is wrapped read-only, not copied here; WriteEntry reads it into the archive
        // during the call.
        entry.DataStream = new MemoryStream(content, writable: false);
        // Without a given time the current UTC time is stored, so two builds of the same content
        // produce different bytes.
        entry.ModificationTime = modified ?? DateTimeOffset.UtcNow;
        entry.Mode = mode ?? _options.DefaultFileMode;

        SetOwner(entry, userName, groupName, uid, gid);

        _writer.WriteEntry(entry);
    }

    /// <summary>
    /// Fügt ein Verzeichnis hinzu.
    /// </summary>
    public void AddDirectory(
        string name,
        DateTimeOffset? modified = null,
        UnixFileMode? mode = null,
        string? userName = null,
        string? groupName = null,
        int? uid = null,
        int? gid = null)
    {
        ArgumentNullException.ThrowIfNull(name);

        string entryName = NormalizePath(name);
        // A directory name always ends in a slash: "docs" becomes "docs/", while "docs/" stays as
        // it is.
        if (!entryName.EndsWith('/'))
            entryName += "/";

        System.Formats.Tar.TarEntry entry = CreateEntry(System.Formats.Tar.TarEntryType.Directory, entryName);
        entry.ModificationTime = modified ?? DateTimeOffset.UtcNow;
        entry.Mode = mode ?? _options.DefaultDirectoryMode;

        SetOwner(entry, userName, groupName, uid, gid);

        _writer.WriteEntry(entry);
    }

    /// <summary>
    /// Fügt einen symbolischen Link hinzu.
    /// </summary>
    public void AddSymbolicLink(
        string name,
        string linkTarget,
        DateTimeOffset? modified = null,
        UnixFileMode? mode = null,
        string? userName = null,
        string? groupName = null,
        int? uid = null,
        int? gid = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(linkTarget);

        string entryName = NormalizePath(name);
        // The target only has its backslashes turned into slashes; unlike the entry name, a
        // leading slash is kept, so an absolute target stays absolute.
        string targetName = linkTarget.Replace('\\', '/');

        System.Formats.Tar.TarEntry entry = CreateEntry(System.Formats.Tar.TarEntryType.SymbolicLink, entryName);
        entry.LinkName = targetName;
        entry.ModificationTime = modified ?? DateTimeOffset.UtcNow;
        // Without a given mode a link gets 0777, all permissions for everyone.
        entry.Mode = mode ?? (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                              UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                              UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute);

        SetOwner(entry, userName, groupName, uid, gid);

        _writer.WriteEntry(entry);
    }

    /// <summary>
    /// Schliesst das Archiv ab und gibt die TAR-Bytes zurück.
    /// </summary>
    public byte[] Build()
    {
        // Disposing the writer writes the end-of-archive marker. Any Add call after this fails,
        // because the writer is already disposed.
        _writer.Dispose();
        return _output.ToArray();
    }

    private System.Formats.Tar.TarEntry CreateEntry(System.Formats.Tar.TarEntryType type, string name)
    {
        // V7 has no plain RegularFile type, so that type maps to V7RegularFile; every other type
        // passes through unchanged. An unknown format falls back to Pax.
        return _options.Format switch
        {
            System.Formats.Tar.TarEntryFormat.Pax => new System.Formats.Tar.PaxTarEntry(type, name),
            System.Formats.Tar.TarEntryFormat.Gnu => new System.Formats.Tar.GnuTarEntry(type, name),
            System.Formats.Tar.TarEntryFormat.Ustar => new System.Formats.Tar.UstarTarEntry(type, name),
            System.Formats.Tar.TarEntryFormat.V7 => new System.Formats.Tar.V7TarEntry(
                type == System.Formats.Tar.TarEntryType.RegularFile ? System.Formats.Tar.TarEntryType.V7RegularFile : type,
                name),
            _ => new System.Formats.Tar.PaxTarEntry(type, name)
        };
    }

    private void SetOwner(
        System.Formats.Tar.TarEntry entry,
        string? userName,
        string? groupName,
        int? uid,
        int? gid)
    {
        // Only POSIX entries (Pax, Gnu, Ustar) carry user and group names, so V7 entries skip them
        // but still get uid and gid. A null or empty name leaves the entry's own value in place.
        if (entry is System.Formats.Tar.PosixTarEntry posixEntry)
        {
            string? effectiveUserName = userName ?? _options.DefaultUserName;
            if (!string.IsNullOrEmpty(effectiveUserName))
                posixEntry.UserName = effectiveUserName;

            string? effectiveGroupName = groupName ?? _options.DefaultGroupName;
            if (!string.IsNullOrEmpty(effectiveGroupName))
                posixEntry.GroupName = effectiveGroupName;
        }

        entry.Uid = uid ?? _options.DefaultUid;
        entry.Gid = gid ?? _options.DefaultGid;
    }

    private static string NormalizePath(string path)
    {
        // "\\dir\\a.txt" becomes "dir/a.txt": backslashes turn into slashes, and every leading
        // slash is removed, so the entry name is relative.
        return path.Replace('\\', '/').TrimStart('/');
    }
}

public sealed class TarWriteOptions
{
    public System.Formats.Tar.TarEntryFormat Format { get; init; } = System.Formats.Tar.TarEntryFormat.Pax;

    /// <summary>
    /// Vorgabe fuer die uid der Eintraege: 1000, die uebliche Kennung des ersten regulaeren
    /// Benutzerkontos unter Unix.
    /// </summary>
    public int DefaultUid { get; init; } = 1000;

    /// <summary>
    /// Siehe DefaultUid.
    /// </summary>
    public int DefaultGid { get; init; } = 1000;

    /// <summary>
    /// The default file mode is 0644: the owner can read and write, and everyone else can only
    /// read.
    /// </summary>
    public UnixFileMode DefaultFileMode { get; init; } = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    /// <summary>
    /// The default directory mode is 0755, which adds execute (search) rights for everyone to the
    /// 0644 file mode.
    /// </summary>
    public UnixFileMode DefaultDirectoryMode { get; init; } =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
    /// <summary>
    /// While these stay null, SetOwner writes no user or group name.
    /// </summary>
    public string? DefaultUserName { get; init; }
    public string? DefaultGroupName { get; init; }
}
