namespace PstStorage
{

    /// <summary>
    /// Statische Hilfsklasse für das Prüfen von Datensätzen und das Ableiten von Konversationsschlüsseln.
    /// </summary>
    internal static class PstIdentity
    {

        /// <summary>
        /// Typkennung der Datensätze (0xA5).
        /// </summary>
        public const byte RecordMarker = 0xA5;

        /// <summary>
        /// Wählt die IDs aus, deren zugeordneter Knoten vorhanden ist und einen gültigen Datensatz enthält.
        /// </summary>
        public static System.Collections.Generic.Dictionary<uint, IndexEntry> SelectRecords(BlockTree s, System.Collections.Generic.IEnumerable<uint> t)
        {
            // An empty ID sequence yields an empty result; a repeated ID only overwrites its own
            // entry.
            System.Collections.Generic.Dictionary<uint, IndexEntry> u = [];
            foreach (uint w in t)
            {
                // An ID is skipped without error if it has no PropertyMap entry, its node is not a
                // child of s, or that node's first block is not an empty record heap.
                if (PropertyMap.TryGetValue(w, out uint x) && s.Children().TryGetValue(x, out IndexEntry y) && IsRecordTree(new BlockTree(s.Owner(), y)))
                {
                    // Keyed by the property tag, not by the mapped node ID.
                    u[w] = y;
                }
            }
            return u;
        }

        /// <summary>
        /// Leitet einen 16-Byte-Schlüssel aus dem Konversationsindex oder dem Konversationsthema ab.
        /// </summary>
        public static byte[]? ComputeFolderKey(System.Collections.Generic.IEnumerable<AlnoTo.Office.Mail.MapiProperty> s)
        {
            System.ArgumentNullException.ThrowIfNull(s, Localization.StringTable.GetString232());

            // The last binary 0x0071 index and the last 0x0070 topic win; an index counts only
            // with at least 22 bytes, giving bytes 6 to 21, otherwise the topic's MD5 or null.
            byte[]? t = null;
            string? u = null;
            foreach (AlnoTo.Office.Mail.MapiProperty w in s)
            {
                if (w.PropertyId == 0x0071)
                {
                    byte[]? x = AsBytes(w.Value);
                    if (x != null)
                    {
                        t = x;
                        // A binary index skips the topic checks; a non-binary 0x0071 value falls
                        // through and is ignored.
                        continue;
                    }
                }
                if (w.PropertyId == 0x0070 && w.Value is string y)
                {
                    u = y;
                }
                else if (w.PropertyId == 0x0070 && w.Value is BinaryBlob z && w.PropertyType == 0x001F)
                {
                    // The length is rounded down to an even count so no half UTF-16 unit is
                    // decoded, e.g. 7 bytes decode as 6; trailing NULs are then dropped.
                    u = System.Text.Encoding.Unicode.GetString(z.GetBytes(), 0, z.GetBytes().Length & ~1).TrimEnd('\0');
                }
            }

            // 16 Bytes aus dem Index, sonst MD5 des Themas in Großbuchstaben
            return t != null && t.Length >= 22
                ? System.MemoryExtensions.AsSpan<byte>(t, 6, 16).ToArray()
                : !string.IsNullOrEmpty(u) && !System.OperatingSystem.IsBrowser()
                    ? System.Security.Cryptography.MD5.HashData(System.Text.Encoding.Unicode.GetBytes(u.ToUpperInvariant()))
                    : (byte[]?)null;
        }

        /// <summary>
        /// Erzeugt die Blöcke eines leeren Datensatzes für das angegebene Seitenlayout.
        /// </summary>
        public static System.Collections.Generic.List<byte[]> GetRecordBlocks(PageLayout s)
            => new PageBuilder(0xa5, s).FinishPages(0);

        /// <summary>
        /// Prüft, ob der erste Block einen Heap-Kopf mit Signatur 0xEC, Typ 0xA5 und leerer Wurzel enthält.
        /// </summary>
        private static bool IsRecordTree(BlockTree s)
        {
            System.Collections.Generic.List<byte[]> t = s.Blocks();
            // At least 12 bytes are required before the 32-bit root value at offset 4 is read, and
            // that value must be zero.
            return t.Count > 0 && t[0].Length >= 12 && t[0][2] == 0xec && t[0][3] == 0xa5 && System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian((System.ReadOnlySpan<byte>)System.MemoryExtensions.AsSpan<byte>(t[0], 4)) == 0;
        }

        /// <summary>
        /// Liefert die Bytes eines Eigenschaftswerts oder null, wenn er keine Binärdaten enthält.
        /// </summary>
        private static byte[]? AsBytes(object s) => s switch
        {
            byte[] t => t,
            BinaryBlob u => u.GetBytes(),
            _ => null,
        };

        /// <summary>
        /// Zuordnung von Eigenschafts-Tags zu Knoten-IDs.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<uint, uint> PropertyMap = new System.Collections.Generic.Dictionary<uint, uint>()
        {
            [0x0042001Fu] = 0x0541u,
            [0x30130102u] = 0x0521u
        };
    }
}
