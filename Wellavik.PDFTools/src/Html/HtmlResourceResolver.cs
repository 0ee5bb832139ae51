namespace Wellavik.PDFTools.Html;

using AlnoTo.Html;
using Wellavik.PDFTools.Net;

// Loest Quellen ausschliesslich gegen das Verzeichnis des HTML-Dokuments auf und lehnt
// Pfaduebertritte, absolute Pfade, externe URLs und Netzwerk-Quellen standardmaessig ab.
// Fehlt eine Datei oder ueberschreitet sie die Groessengrenze, wird das ueber den Status gemeldet.
internal sealed class HtmlResourceResolver {

    private readonly String _root;
    private readonly HtmlLimits _limits;
    private readonly IRemoteResourceLoader? _remoteLoader;
    private readonly HtmlFindingCollector? _findings;

    public HtmlResourceResolver(String documentDirectory, HtmlLimits limits,
        IRemoteResourceLoader? remoteLoader = null, HtmlFindingCollector? findings = null) {
        ArgumentNullException.ThrowIfNull(documentDirectory);
        ArgumentNullException.ThrowIfNull(limits);
        // The root always ends in a separator, so the prefix check in IsInsideRoot does not accept
        // a sibling folder such as "docs2" for the root "docs".
        _root = NormalizeDirectory(Path.GetFullPath(documentDirectory));
        _limits = limits;
        _remoteLoader = remoteLoader;
        _findings = findings;
    }

    public String Root => _root;

    // Loest eine Referenz auf und laedt den Inhalt, sofern sie erreichbar ist und die Grenzen einhaelt.
    public HtmlResourceStatus TryRead(String? reference, out Byte[] bytes) {
        // Every status other than Ok leaves bytes as an empty array.
        bytes = [];
        var status = TryResolve(reference, out var fullPath);
        // The remote check uses the untrimmed reference, so any query goes to the loader. If no
        // loader is set, the reference is not absolute http or https (for example "//host/x"), or
        // the load fails, the Remote status is returned unchanged.
        if (status == HtmlResourceStatus.Remote && _remoteLoader is not null
            && TryAbsoluteHttp(reference, out var remoteUri) && TryLoadRemote(remoteUri!, out bytes)) {
            _findings?.Add(HtmlFindingSeverity.Info, "HTML_RESOURCE_REMOTE_LOADED",
                $"Eine Ressource ('{remoteUri}') wurde ueber den bereitgestellten Netz-Lader geholt.");
            return HtmlResourceStatus.Ok;
        }
        if (status != HtmlResourceStatus.Ok) {
            return status;
        }
        try {
            var info = new FileInfo(fullPath);
            if (!info.Exists) {
                return HtmlResourceStatus.Missing;
            }
            // The size is checked before reading, so a file over the limit is never loaded into
            // memory.
            if (info.Length > _limits.MaxResourceBytes) {
                return HtmlResourceStatus.TooLarge;
            }
            bytes = File.ReadAllBytes(fullPath);
            return HtmlResourceStatus.Ok;
        }
        catch (IOException) {
            return HtmlResourceStatus.Missing;
        }
        catch (UnauthorizedAccessException) {
            return HtmlResourceStatus.Missing;
        }
        catch (NotSupportedException) {
            return HtmlResourceStatus.Missing;
        }
    }

    // Loest die Referenz auf den vollstaendigen Zielpfad auf und meldet den Grund bei Ablehnung.
    public HtmlResourceStatus TryResolve(String? reference, out String fullPath) {
        fullPath = String.Empty;
        if (String.IsNullOrWhiteSpace(reference)) {
            return HtmlResourceStatus.Missing;
        }
        String core = reference.Trim();
        // A reference that is only a fragment points inside the document itself and has no file.
        if (core.StartsWith('#')) {
            return HtmlResourceStatus.Missing;
        }
        var hash = core.IndexOf('#', StringComparison.Ordinal);
        if (hash >= 0) {
            core = core.Substring(0, hash);
        }
        var query = core.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0) {
            core = core.Substring(0, query);
        }
        // A reference such as "?v=1" is empty after stripping and so counts as Missing.
        if (core.Length == 0) {
            return HtmlResourceStatus.Missing;
        }
        if (IsRemote(core)) {
            return HtmlResourceStatus.Remote;
        }
        if (IsAbsolute(core)) {
            return HtmlResourceStatus.Outside;
        }
        // Decoding happens after the remote and absolute checks, so "%2Fetc" or "..%2F" are only
        // caught by the containment check on the full path below.
        String decoded = DecodePercent(core).Replace('/', Path.DirectorySeparatorChar);
        if (decoded.Length == 0 || decoded.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
            return HtmlResourceStatus.Missing;
        }
        String candidate;
        try {
            candidate = Path.GetFullPath(Path.Combine(_root, decoded));
        }
        catch (ArgumentException) {
            return HtmlResourceStatus.Missing;
        }
        catch (PathTooLongException) {
            return HtmlResourceStatus.Missing;
        }
        catch (NotSupportedException) {
            return HtmlResourceStatus.Missing;
        }
        // The link target is checked rather than the link's own path. A link inside the root that
        // points outside is reported as Outside.
        candidate = ResolveLink(candidate, _root);
        return IsInsideRoot(candidate) ? Ok(candidate, out fullPath) : HtmlResourceStatus.Outside;
    }

    // Erkennt eine absolute HTTP(S)-Adresse; relative oder lokale Referenzen scheiden aus.
    private static Boolean TryAbsoluteHttp(String? reference, out Uri? uri) {
        uri = null;
        if (String.IsNullOrWhiteSpace(reference)) {
            return false;
        }
        if (!Uri.TryCreate(reference.Trim(), UriKind.Absolute, out var parsed)) {
            return false;
        }
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) {
            return false;
        }
        uri = parsed;
        return true;
    }

    // Fragt den bereitgestellten Netz-Lader ab; jede Begrenzung oder jeder Fehler laesst die
    // Ressource bewusst unberuecksichtigt, damit der Rest des Dokuments unveraendert wirkt.
    private Boolean TryLoadRemote(Uri uri, out Byte[] bytes) {
        bytes = [];
        try {
            if (_remoteLoader is not null && _remoteLoader.TryLoad(uri, _limits.MaxResourceBytes, out var loaded)
                && loaded is not null && loaded.Length <= _limits.MaxResourceBytes) {
                bytes = loaded;
                // An empty download counts as a failed load.
                return bytes.Length > 0;
            }
        }
        catch (Exception) {
            // Ein fehlgeschlagenes Netzladen bleibt eine tolerierte Ressource ohne Treffer.
        }
        return false;
    }

    private static HtmlResourceStatus Ok(String candidate, out String fullPath) {
        fullPath = candidate;
        return HtmlResourceStatus.Ok;
    }

    private Boolean IsInsideRoot(String candidate) =>
        candidate.StartsWith(_root, StringComparison.OrdinalIgnoreCase);

    // Ein symbolischer Link wird auf sein endgueltiges Ziel zurueckgefuehrt, damit dieses
    // gegen die Verzeichnisgrenze geprueft wird und kein Zugriff auf Dateien ausserhalb entsteht.
    private static String ResolveLink(String path, String root) {
        try {
            // Every component of the path below the root is checked in turn, so a linked folder on
            // the way is replaced by its target; the root itself stays as given. Chains of links are
            // followed to the last target. A component that is not a link gives null and is kept as it is.
            var current = path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? root : Path.GetPathRoot(path) ?? String.Empty;
            var parts = path.Substring(current.Length)
                .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++) {
                current = Path.Combine(current, parts[i]);
                FileSystemInfo info = i < parts.Length - 1 ? new DirectoryInfo(current) : new FileInfo(current);
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null) {
                    current = Path.GetFullPath(target.FullName);
                }
            }
            return current;
        }
        catch (IOException) {
            return path;
        }
        catch (UnauthorizedAccessException) {
            return path;
        }
        catch (ArgumentException) {
            return path;
        }
    }

    // Erkennt ein Schema, einen Netzlokator oder Scheme-relative Referenzen als Remote.
    private static Boolean IsRemote(String value) {
        if (value.StartsWith("//", StringComparison.Ordinal)) {
            return true;
        }
        var colon = value.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0) {
            return false;
        }
        // A single letter before the colon is a drive, as in "C:x", not a scheme. IsAbsolute then
        // rejects it as Outside.
        if (colon == 1) {
            return false;
        }
        for (var i = 0; i < colon; i++) {
            var c = value[i];
            if (!Char.IsAsciiLetterOrDigit(c) && c != '+' && c != '-' && c != '.') {
                return false;
            }
        }
        // A scheme must start with a letter, so "1a:x" stays local.
        return Char.IsAsciiLetter(value[0]);
    }

    // Prueft, ob es sich um einen absoluten Pfad oder einen Pfad mit Laufwerksbuchstaben handelt.
    private static Boolean IsAbsolute(String value) =>
        value.StartsWith('/') || value.StartsWith('\\')
        || (value.Length >= 2 && value[1] == ':' && Char.IsAsciiLetter(value[0]))
        || Path.IsPathRooted(value);

    // Hebt Prozentkodierung auf; ein ungueltiges Muster bleibt als literaler Wert bestehen.
    private static String DecodePercent(String value) {
        if (value.IndexOf('%', StringComparison.Ordinal) < 0) {
            return value;
        }
        try {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException) {
            return value;
        }
    }

    private static String NormalizeDirectory(String directory) =>
        directory.EndsWith(Path.DirectorySeparatorChar) ? directory : $"{directory}{Path.DirectorySeparatorChar}";
}
