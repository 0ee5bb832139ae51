namespace AlnoTo.Office.Mail.Pst
{

    /// <summary>
    /// Ein Ordner innerhalb einer PST-Datei
    /// </summary>
    public sealed class PstZielordner
    {
        #region Felder
        private readonly string _name;
        private readonly string _klasse;
        private readonly uint _folderId;
        private readonly PstZielordner? _eltern;
        private readonly System.Collections.Generic.List<PstZielordner> _unterordner = [];
        /// <summary>
        /// Each entry pairs a message node ID with its properties keyed by tag; Anzahl counts these
        /// entries, and Tables hands out this same list.
        /// </summary>
        private readonly System.Collections.Generic.List<(uint, System.Collections.Generic.Dictionary<uint, object>)> _messageRohdaten = [];
        /// <summary>
        /// Stays 0 until SetDepth is called; the constructor does not derive it from the parent.
        /// </summary>
        private int _tiefe;
        #endregion

        #region initialisieren
        internal PstZielordner(uint folderId, string name, string klasse, PstZielordner? eltern)
        {
            _folderId = folderId;
            _name = name;
            _klasse = klasse;
            _eltern = eltern;
            // Constructing a folder with a parent appends it to that parent's subfolder list, so
            // each constructor call adds exactly one child; a null parent makes a root.
            eltern?._unterordner.Add(this);
        }
        #endregion

        #region Eigenschaften
        /// <summary>
        /// Name des Ordners
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// die Klasse des Ordners
        /// </summary>
        public string Klasse => _klasse;

        /// <summary>
        /// Anzahl der Nachrichten im Ordner
        /// </summary>
        public int Anzahl => _messageRohdaten.Count;
        #endregion

        #region interne Eigenschaften
        /// <summary>
        /// Gibt die interne Ordner-ID zurück.
        /// </summary>
        internal uint GetFolderId() => _folderId;

        /// <summary>
        /// Gibt den übergeordneten Ordner in der Ordnerhierarchie zurück.
        /// </summary>
        internal PstZielordner? Parent => _eltern;

        /// <summary>
        /// Gibt die Liste der direkten Unterordner des aktuellen Ordners zurück.
        /// </summary>
        internal System.Collections.Generic.List<PstZielordner> GetChildren() => _unterordner;


        /// <summary>
        /// Gibt die rohen Nachrichtendaten für den aktuellen Ordner zurück, einschließlich ihrer NID und MAPI-Eigenschaften.
        /// </summary>
        internal System.Collections.Generic.List<(uint, System.Collections.Generic.Dictionary<uint, object>)> Tables => _messageRohdaten;

        /// <summary>
        /// Gibt die Tiefe des Ordners zurück.
        /// </summary>
        internal int GetDepth() => _tiefe;

        /// <summary>
        /// Legt die Tiefe des Ordners fest.
        /// </summary>
        internal void SetDepth(int tiefe) => _tiefe = tiefe;
        #endregion
    }
}
