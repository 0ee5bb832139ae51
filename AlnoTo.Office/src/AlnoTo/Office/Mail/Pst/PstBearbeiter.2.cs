using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Ändert eine bestehende PST/OST: Markieren, Verschieben, Löschen, einfügen, Ordner anlegen.</summary>
public sealed class PstBearbeiter : IDisposable
{
	private const uint NidSucheVorlage = 0x610;
	private const ushort UnterordnerZahl = 0x6638;
	private const uint NidWurzel = 0x122;
	private const uint NidNamen = 0x61;

	private readonly Stream _strom;
	private readonly bool _besitzt;
	private PstAenderung _a;
	private readonly List<uint> _suchtabellen;
	private readonly Dictionary<uint, Tabellenstand> _tabellen = [];
	private PstDatei? _datei;
	private MsgNamen? _namen;

	/// <summary>Wahr bei einer OST-Datei.</summary>
	public bool IstOst { get; }

	/// <summary>Öffnet eine Datei zum Ändern.</summary>
	public static PstBearbeiter Oeffne(string pfad)
	{
		FileStream fs;

		try
		{
			// FileShare.None makes the open fail while another process holds the file. A missing
			// file or folder is rethrown unchanged.
			fs = new(pfad, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
		}
		catch (IOException ausnahme) when (ausnahme is not FileNotFoundException and not DirectoryNotFoundException)
		{
			throw new IOException(
				$"Die Datei „{Path.GetFileName(pfad)}“ ist geöffnet (Outlook?) und kann nicht geändert werden.", ausnahme);
		}

		try
		{
			return new(fs, true);
		}
		catch
		{
			// The stream is closed when the constructor fails, since no instance will own it.
			fs.Dispose();

			throw;
		}
	}

	/// <summary>Öffnet einen Dateistrom zum Ändern; ohne <paramref name="offenLassen"/> wird er beim <see cref="Dispose"/> geschlossen.</summary>
	public static PstBearbeiter Oeffne(Stream strom, bool offenLassen = false)
	{
		ArgumentNullException.ThrowIfNull(strom);

		return new(strom, !offenLassen);
	}

	private PstBearbeiter(Stream strom, bool besitzt)
	{
		_strom = strom;
		_besitzt = besitzt;
		_a = PstAenderung.Oeffne(strom);
		IstOst = _a.Lesen.IstOst;

		// Search folder tables have node type 16 in the low five bits. 0x610 is left out because
		// it only serves as the template, so deletions never touch it.
		_suchtabellen = _a.AlleKnoten().Select(e => e.Nid).Where(n => (n & 31) == 16 && n != NidSucheVorlage).ToList();
	}

	/// <summary>Fasst mehrere Änderungen zusammen: sie werden erst übernommen, wenn der äußerste Arbeitsgang geschlossen wird.</summary>
	public IDisposable Arbeitsgang()
	{
		// Only the outermost unit commits, when the depth returns to 0 in Fertig.
		_tiefe++;

		return new Gang(this);
	}

	private int _tiefe;

	/// <summary>Die gelesene Datei; gepufferte Tabellen werden vorher geschrieben.</summary>
	public PstDatei Datei
	{
		get
		{
			SchreibeTabellen();

			return _datei ??= PstDatei.Aus(_a.Lesen);
		}
	}

	/// <summary>Länge der Datei in Bytes.</summary>
	public long Laenge => _strom.Length;

	/// <summary>Eine Mail als gelesen oder ungelesen markieren: das Flag der Mail und die Zähler des Ordners.</summary>
	public void SetzeGelesen(uint nachricht, bool gelesen) => Sicher(() =>
	{
		var eintrag = Mail(nachricht);
		var props = Roh(eintrag);
		var marken = Zahl(props, 0x0E07);
		// Bit 1 of 0x0E07 marks the mail as read. Reading lowers the folder's unread counter by
		// one, and unreading raises it.
		var neu = gelesen ? marken | 1 : marken & ~1;

		if (neu == marken)
			return;

		Setze(props, 0x0E07, 3, neu);
		_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, eintrag, props));
		// The content table shares the folder's node group with type 14 in the low five bits. For
		// example, folder 0x8022 has table 0x802E.
		SetzeZelle(eintrag.NidEltern & ~31u | 14u, nachricht, 0x0E070003, neu);
		Zaehle(eintrag.NidEltern, 0, gelesen ? -1 : 1);

		Fertig();
	});

	/// <summary>Das Kennzeichen (<c>ptagFlagStatus</c> auf 2) einer Mail setzen oder entfernen.</summary>
	public void SetzeKennzeichen(uint nachricht, bool an) => Sicher(() =>
	{
		var eintrag = Mail(nachricht);
		var props = Roh(eintrag);

		// The comparisons group as (flag == 2) == an, so this returns when the mail already has
		// the requested state and nothing is written.
		if (Zahl(props, 0x1090) == 2 == an)
			return;

		props.RemoveAll(p => p.PropertyId == 0x1090);

		if (an)
			props.Add(new(0x1090, 3, 2, null));

		_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, eintrag, props));
		SetzeZelle(eintrag.NidEltern & ~31u | 14u, nachricht, 0x10900003, an ? 2 : null);
		Fertig();
	});

	/// <summary>Eigenschaften der Mail setzen oder entfernen (<paramref name="setzen"/> ersetzt je Eigenschaft, <paramref name="entfernen"/>
	/// entfernt). Neue benannte Eigenschaften werden in die Namenszuordnung eingetragen (<see cref="MsgNamen"/>).</summary>
	public void SetzeEigenschaften(uint nachricht, IReadOnlyList<MapiProperty> setzen,
		IReadOnlyList<MapiProperty>? entfernen = null)
	{
		ArgumentNullException.ThrowIfNull(setzen);

		Sicher(() =>
		{
			var eintrag = Mail(nachricht);
			var namen = _namen ??= Datei.Namen;
			int vorher = namen.Namen.Count;
			// Both removed and set properties are cleared first, so a set property replaces the
			// old one instead of being duplicated. A named property maps to 0x8000 plus its index
			// in the name list. A name not yet in the list yields null and is dropped, since no
			// stored property can carry it.
			HashSet<ushort> weg = [.. (entfernen ?? []).Concat(setzen).Select(p => p.Name != null
				? Enumerable.Range(0, namen.Namen.Count).Where(i => namen.Namen[i] == p.Name).Select(i => (ushort?)(0x8000 + i)).FirstOrDefault()
				: p.PropertyId).OfType<ushort>()];
			var props = Roh(eintrag);
			props.RemoveAll(p => weg.Contains(p.PropertyId));
			props.AddRange(setzen.Select(p => p with { PropertyId = p.Name != null ? namen.Nummer(p.Name) : p.PropertyId, Name = null }));

			_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, eintrag, props));

			if (namen.Namen.Count > vorher) // Neue Namen kommen ab 0x8000: in die Namenszuordnung, sonst sieht nichts sie.
			{
				var ns = _a.Knoten(NidNamen) ?? throw new InvalidDataException("Die Namenszuordnung (Knoten 0x61) fehlt.");
				var list = Roh(ns);
				PstNamen.Ergaenze(list, namen.Namen.Skip(vorher).Select((n, i) => (vorher + i, n)));
				_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, ns, list));
			}

			Fertig();
		});
	}

	/// <summary>Eine Mail in einen anderen Ordner legen.</summary>
	public void Verschiebe(uint nachricht, uint zielordner)
	{
		Sicher(() =>
		{
			var eintrag = Mail(nachricht);
			Ordner(zielordner);

			// The target is validated first, so an invalid folder throws even when it is the
			// mail's current folder.
			if (eintrag.NidEltern == zielordner) return;

			var props = Roh(eintrag);
			var isUngelesen = (Zahl(props, 0x0E07) & 1) == 0;
			// The OST row has to be read before EntferneZeile removes it. Its cells are copied
			// into the target row, and its key is taken from them.
			Dictionary<uint, object?>? zeile = IstOst ? Zeile(eintrag.NidEltern, nachricht) : null;

			EntferneZeile(eintrag.NidEltern, nachricht);
			Zaehle(eintrag.NidEltern, -1, isUngelesen ? -1 : 0);
			_a.SetzeKnoten(eintrag with { NidEltern = zielordner });
			FuegeZeileAn(zielordner, nachricht, props, zeile);
			Zaehle(zielordner, 1, isUngelesen ? 1 : 0);

			if (IstOst)
			{
				// A row cell tag splits into property id (high 16 bits) and type (low 16 bits).
				// For example, 0x0E070003 becomes id 0x0E07 and type 3.
				var schluessel = PstOstZuordnung.SchluesselVon(zeile?.Select(z => new MapiProperty((ushort)(z.Key >> 16), (ushort)z.Key, z.Value, null))
					?? props);

				if (schluessel != null)
				{
					PstOstZuordnung.Entferne(_a, eintrag.NidEltern, schluessel);
					PstOstZuordnung.Fuege(_a, zielordner, schluessel, nachricht);
				}
			}

			Fertig();
		});
	}

	/// <summary>Eine Mail löschen, samt ihren Zeilen in den Suchordnern.</summary>
	public void Loesche(uint nachricht) => Sicher(() =>
	{
		var node = Mail(nachricht);
		var props = Roh(node);
		bool unread = (Zahl(props, 0x0E07) & 1) == 0;

		if (IstOst)
		{
			byte[]? key = PstOstZuordnung.SchluesselVon(props);

			if (key != null)
				PstOstZuordnung.Entferne(_a, node.NidEltern, key);
		}

		EntferneZeile(node.NidEltern, nachricht);
		Zaehle(node.NidEltern, -1, unread ? -1 : 0);

		foreach (uint nid in _suchtabellen) // Suchordner, in denen die Mail steht: Zeile entfernen.
			if (!AnOrt(nid, alt => PstTabellenAenderung.Entferne(_a, alt, nachricht)))
				AendereTabelle(nid, zeilen => zeilen.RemoveAll(z => z.Kennung == nachricht) > 0);

		_a.GibKnoten(node);
		_a.EntferneKnoten(nachricht);
		Fertig();
	});

	/// <summary>Eine Mail anhängen; in einer OST bekommt sie eine neue Kennung. Rückgabe: der neue Knoten.</summary>
	public uint Hinzufuegen(uint ordner, IMapiMessage mail) => Sicher(() =>
	{
		ArgumentNullException.ThrowIfNull(mail);

		Ordner(ordner);

		var namen = _namen ?? (_namen = Datei.Namen);
		int vorher = namen.Namen.Count;

		byte[]? kennung = IstOst ? PstOstZuordnung.NeueKennung(_a, ordner) : null;

		if (kennung != null)
			mail = new MapiMessage(
				[.. mail.Properties.Where(p => p.PropertyId != 0x67F4), new MapiProperty(0x67F4, 20, BitConverter.ToInt64(kennung), null)],
				mail.Recipients,
				mail.Attachments);

		var (bid, bidUnter, props) = new PstNachrichtBau(_a, namen).Baue(mail);
		uint neu = _a.NeueNid(4);

		_a.SetzeKnoten(new(neu, bid, bidUnter, ordner));

		if (namen.Namen.Count > vorher) // Namenszuordnung, sonst sieht nichts was das Zeichen meint
		{
			var ns = _a.Knoten(NidNamen) ?? throw new InvalidDataException("Die Namenszuordnung (Knoten 0x61) fehlt.");
			var liste = Roh(ns);
			PstNamen.Ergaenze(liste, namen.Namen.Skip(vorher).Select((n, i) => (vorher + i, n)));
			_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, ns, liste));
		}

		FuegeZeileAn(ordner, neu, props);

		// The mail counts as unread when bit 1 of 0x0E07 is clear.
		Zaehle(ordner, 1, (Zahl(props, 0x0E07) & 1) == 0 ? 1 : 0);

		if (kennung != null)
			PstOstZuordnung.Fuege(_a, ordner, kennung, neu);

		Fertig();

		return neu;
	});

	/// <summary>Einen Ordner neu anlegen (mit <paramref name="klasse"/>: z. B. <c>"IPF.Note"</c>); Rückgabe: die Kennung des Ordners.</summary>
	public uint NeuerOrdner(uint eltern, string name, string klasse = "IPF.Note") => Sicher(() =>
	{
		Ordner(eltern);

		var nid = _a.NeueNid(2);
		var eigen = new List<MapiProperty>
		{
			new(0x3001, 0x001F, name, null),
			new(0x3602, 3, 0, null),
			new(0x3603, 3, 0, null),
			new(0x360A, 11, false, null)
		};

		if (klasse.Length > 0)
			eigen.Add(new(0x3613, 0x001F, klasse, null));

		byte[]? kennung = IstOst ? PstOstZuordnung.NeueKennung(_a, 33u) : null;

		if (kennung != null)
		{
			var jetzt = DateTime.UtcNow;

			eigen.Add(new(0x67F4, 20, new PstRohWert(kennung), null));
			eigen.AddRange(PstOstZuordnung.NeuerBlock(_a));

			eigen.AddRange(new MapiProperty[]
			{
				new(0x3FE4, 11, false, null),
				new(0x3FE5, 11, false, null),
				new(0x3007, 64, jetzt, null), // ptagCreationTime
				new(0x3008, 64, jetzt, null), // ptagLastModificationTime
				new(UnterordnerZahl, 3, 0, null),
				new(0x6639, 3, 1531, null),
				new(0x6614, 258, Array.Empty<byte>(), null),
				new(0x661B, 258, Array.Empty<byte>(), null),
				new(0x661C, 258, Array.Empty<byte>(), null),
			});
		}

		PstKnotenBau bau = new(_a);
		_a.SetzeKnoten(new(nid, _a.Daten(PstLtpSchreiber.Eigenschaften(eigen, bau)), bau.UnterBlock(), eltern));

		// Tables of a folder share its group with types 13 (hierarchy), 14 (contents) and 15
		// (associated contents). For example, folder 0x8042 gets 0x804D, 0x804E and 0x804F.
		var gruppe = nid & ~31u;
		var quell = eltern & ~31u;

		// An OST copies the column lists of the parent's tables. A PST uses the 0x60D, 0x60E and
		// 0x60F templates.
		LeereTabelle(gruppe | 13u, IstOst ? Vorlage(quell | 13u) : Vorlage(0x60D));
		LeereTabelle(gruppe | 14u, IstOst ? Vorlage(quell | 14u)
			: Vorlage(0x60E).Union(PstSchreiber.InhaltOrdner).ToList());
		LeereTabelle(gruppe | 15u, IstOst ? Vorlage(quell | 15u) : Vorlage(0x60F));

		if (kennung != null)
		{
			_a.SetzeKnoten(new(gruppe | 20u, _a.Daten(PstOstZuordnung.Leer(_a.Geometrie)), 0, 0));
			_a.SetzeKnoten(new(gruppe | 21u, _a.Daten(PstOstZuordnung.Leer(_a.Geometrie)), 0, 0));

			PstOstZuordnung.FuegeIn(_a, 0x821, kennung, nid);
			PstOstZuordnung.SucheFuege(_a, nid);

			AendereTabelle(0x841, z =>
			{
				z.Add((nid, new() { [0x66110003] = 9, [0x66130040] = DateTime.UtcNow, [0x67F40014] = new PstRohWert(kennung) }));

				return true;
			});
		}

		AendereTabelle(eltern & ~31u | 13u,
			(z, spalten) =>
			{
				// Only the properties that have a column in the parent's hierarchy table go into
				// the new row.
				z.Add((nid, eigen.Where(p => spalten.Contains(p.Tag)).ToDictionary(p => p.Tag, p => p.Value)));
				return true;
			});

		SetzeOrdnerWert(eltern, 0x360A, 11, true); // hat unterordner

		ZaehleUnterordner(eltern);

		Fertig();
		return nid;
	});

	/// <summary>Einen Ordner umbenennen.</summary>
	public void Umbenenne(uint ordner, string name) => Sicher(() =>
	{
		Ordner(ordner);
		SetzeOrdnerWert(ordner, 0x3001, 0x001F, name);
		Fertig();
	});

	/// <summary>Einen Ordner samt Inhalt löschen (Unterordner, Nachrichten, Zeilen in den Suchordnern und ggf. die OST-Einträge).
	/// Die Wurzel und die Sonderordner der Datei bleiben unangetastet.</summary>
	public void LoescheOrdner(uint ordner) => Sicher(() =>
	{
		var node = Ordner(ordner);
		var spei = Datei.Speicher;

		if (ordner == NidWurzel || new ushort[] { 0x35E0, 0x35E3, 0x35E7 }.Any(id => PstWert.Eintrag(spei, id) == ordner))
			throw new ArgumentException($"Der Ordner {ordner:X} gehört zur Datei und kann nicht gelöscht werden.", nameof(ordner));

		// The next SchreibeTabellen call writes the row removal before the hierarchy table is
		// counted for the "has subfolders" flag.
		SchreibeTabellen(); // ausstehende Tabellenänderungen vorher schreiben, sonst landen sie nach dem Entfernen wieder im Ordner.
		Entferne(ordner);
		AendereTabelle(node.NidEltern & ~31u | 13u, zeilen => zeilen.RemoveAll(z => z.Kennung == ordner) > 0);

		SchreibeTabellen();
		// The parent keeps the flag only while its hierarchy table still has rows.
		SetzeOrdnerWert(node.NidEltern, 0x360A, 11, _a.Knoten(node.NidEltern & ~31u | 13u) is { } k && PstLtp.Tabelle(new PstKnoten(_a.Lesen, k)).Count > 0);
		ZaehleUnterordner(node.NidEltern);

		Fertig();
	});

	private void ZaehleUnterordner(uint ordner)
	{
		if (!IstOst)
			return;

		SchreibeTabellen();

		// This counts the rows in the file, so the buffered tables are written first.
		int anzahl = _a.Knoten(ordner & ~31u | 13u) is { } k ? PstLtp.Tabelle(new PstKnoten(_a.Lesen, k)).Count : 0;

		SetzeOrdnerWert(ordner, UnterordnerZahl, 3, anzahl);
	}

	/// <summary>Freien Platz aus der Datei entfernen (<see cref="PstAenderung.LeereLetztenBereich()"/>), bis nichts mehr zu tun ist.
	/// Rückgabe: wie viele Bytes die Datei kleiner wurde.</summary>
	public long Komprimiere(IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
	{
		long vorher = _strom.Length;
		int wie = _a.LetzterBereich;

		// Cancellation is checked between steps. Each step is committed on its own, so stopping
		// early leaves a consistent file.
		while (!abbruch.IsCancellationRequested && KomprimiereSchritt())
			fortschritt?.Report(Math.Min(1, (double)(wie - _a.LetzterBereich) / Math.Max(1, wie)));

		return vorher - _strom.Length;
	}

	/// <summary>Ein Schritt des Komprimierens. Rückgabe: wahr wenn etwas verändert wurde.</summary>
	public bool KomprimiereSchritt() => Sicher(() =>
	{
		// Clearing moves data, so it cannot run while changes of a work unit are still pending.
		if (_tiefe > 0)
			throw new InvalidOperationException("Komprimieren geht nicht mitten in einem Arbeitsgang.");

		SchreibeTabellen();

		bool neu = _a.LeereLetztenBereich();

		// The read view is dropped because the layout of the file has changed.
		_datei = null;

		return neu;
	});

	/// <summary>Schließt die Datei.</summary>
	public void Dispose()
	{
		_a.Dispose();

		if (_besitzt)
			_strom.Dispose();
	}

	/// <summary>Ein Ordnerknoten (Typ 2).</summary>
	private NbtEintrag Ordner(uint nid)
	{
		if ((nid & 31) != 2 || _a.Knoten(nid) is not { } e)
			throw new ArgumentException($"Knoten {nid:X} ist kein Ordner.", nameof(nid));
		return e;
	}

	/// <summary>Spaltenliste einer Tabelle eines vorhandenen Ordners (die Vorlage für neue Tabellen).</summary>
	private List<uint> Vorlage(uint nid) => _a.Knoten(nid) is { } k ? PstLtpAenderung.Spalten(new PstKnoten(_a.Lesen, k)) : [];

	/// <summary>Eine leere Tabelle mit der Spaltenliste anlegen; in einer OST mit den Unterknoten der festen Spalten.</summary>
	private void LeereTabelle(uint nid, List<uint> spalten)
	{
		PstKnotenBau bau = new(_a);

		_a.SetzeKnoten(new(nid, _a.Daten(PstLtpSchreiber.Tabelle(spalten, [], bau)), 0, 0));

		if (IstOst && (nid & 31) == 14)
			foreach (var (tag, nr) in PstSpaltenHeaps.Feste.Where(f => spalten.Contains(f.Key)))
				bau.Unterknoten(nr, _a.Daten(PstSpaltenHeaps.Leer(_a.Geometrie)), 0UL);

		// The table node was just stored, so it exists. Its sub-block is set only after the column
		// sub-nodes are added.
		var k = _a.Knoten(nid)!.Value;

		k = k with { BidUnter = bau.UnterBlock() };
		_a.SetzeKnoten(k);
	}

	/// <summary>Einen der eigenen Ordnerwerte setzen: im Ordnerknoten und in der Ordnerzeile des Eltern.</summary>
	private void SetzeOrdnerWert(uint ordner, ushort id, ushort typ, object? wert)
	{
		if (_a.Knoten(ordner) is not { } kn)
			throw new InvalidDataException($"Ordner {ordner:X} fehlt.");
		var props = Roh(kn);

		Setze(props, id, typ, wert);
		_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, kn, props));
		// The tag combines id and type. For example, 0x360A with type 11 gives 0x360A000B.
		uint tag = (uint)id << 16 | typ;

		AendereTabelle(kn.NidEltern & ~31u | 13u,
			(z, spalten) =>
			{
				var e = z.FirstOrDefault(z => z.Kennung == ordner);

				// The parent row is left alone when the row or the column is absent, and the table
				// is then not marked changed.
				if (e.Zellen == null || !spalten.Contains(tag))
					return false;

				e.Zellen[tag] = wert;
				return true;
			});
	}

	private void Entferne(uint ordner)
	{
		uint gruppe = ordner & ~31u;

		foreach (uint nid in new[] { gruppe | 13u, gruppe | 14u, gruppe | 15u })
			if (_a.Knoten(nid) is { } tk)
			{
				// Hierarchy rows are subfolders and are removed recursively. Content rows are
				// mails, which also lose their rows in the search tables.
				foreach (var zeile in PstLtp.Tabelle(new PstKnoten(_a.Lesen, tk)))
					if ((nid & 31) == 13)
						Entferne(zeile.Kennung);
					else if (_a.Knoten(zeile.Kennung) is { } en) // wie bei <see cref="Loesche"/>: die Zeilen der Mail in den Suchordnern mitnehmen.
					{
						foreach (uint suchnid in _suchtabellen)
							AendereTabelle(suchnid, z => z.RemoveAll(z => z.Kennung == zeile.Kennung) > 0);

						_a.GibKnoten(en);
						_a.EntferneKnoten(zeile.Kennung);
					}

				// The buffered state is dropped so that a later write never brings the removed
				// table back.
				_tabellen.Remove(nid);
				_a.GibKnoten(tk);
				_a.EntferneKnoten(nid);
			}

		if (IstOst)
		{
			foreach (uint nid in new[] { gruppe | 20u, gruppe | 21u })
				if (_a.Knoten(nid) is { } hk)
				{
					_a.GibKnoten(hk);
					_a.EntferneKnoten(nid);
				}

			// The key is read from the folder node, so that node is only removed at the end.
			if (_a.Knoten(ordner) is { } ok)
				if (PstOstZuordnung.SchluesselVon(Roh(ok)) is { } sk)
					PstOstZuordnung.EntferneAus(_a, 0x821, sk);

			PstOstZuordnung.SucheEntferne(_a, ordner);
			AendereTabelle(0x841, z => z.RemoveAll(z => z.Kennung == ordner) > 0);
		}

		if (_a.Knoten(ordner) is { } k)
		{
			_a.GibKnoten(k);
			_a.EntferneKnoten(ordner);
		}
	}

	/// <summary>Führt eine Änderung aus; eine Ausnahme verwirft alle ausstehenden Änderungen und lässt die Datei wie gefunden.</summary>
	private T Sicher<T>(Func<T> tun)
	{
		try
		{
			return tun();
		}
		catch
		{
			// Any failure discards all pending changes before the exception is rethrown.
			Verwerfe();

			throw;
		}
	}

	private void Sicher(Action tun) => Sicher(() =>
	{
		tun();
		return 0;
	});

	/// <summary>Ausstehende Änderungen verwerfen und die Datei neu öffnen.</summary>
	private void Verwerfe()
	{
		_tabellen.Clear();
		_namen = null;
		_datei = null;
		_a.Dispose();
		_a = PstAenderung.Oeffne(_strom);

		try
		{
			// An IOException is ignored here because this runs inside Sicher's catch, and it would
			// otherwise replace the original exception.
			_a.Uebernimm();
		}
		catch (IOException)
		{
		}
	}

	/// <summary>Ein Mailknoten (Typ 4).</summary>
	private NbtEintrag Mail(uint nid)
	{
		if ((nid & 31) != 4 || _a.Knoten(nid) is not { } e)
			throw new ArgumentException($"Knoten {nid:X} ist keine Mail.", nameof(nid));

		return e;
	}

	/// <summary>Eigenschaften eines Knotens aus der Datei.</summary>
	private List<MapiProperty> Roh(NbtEintrag e) => PstLtp.Eigenschaften(new PstKnoten(_a.Lesen, e), true);

	private static int Zahl(List<MapiProperty> props, ushort id) => props.FirstOrDefault(p => p.PropertyId == id)?.Value switch
	{
		PstRohWert r => BinaryPrimitives.ReadInt32LittleEndian(r.Daten),
		int i => i,
		_ => 0
	};

	private static void Setze(List<MapiProperty> props, ushort id, ushort typ, object? wert)
	{
		props.RemoveAll(p => p.PropertyId == id);
		props.Add(new(id, typ, wert, null));
	}

	/// <summary>Zähler eines Ordners (Anzahl Nachrichten / davon ungelesen) im Ordnerknoten und in der Ordnerzeile des Eltern anpassen.</summary>
	private void Zaehle(uint ordner, int anzahl, int ungelesen)
	{
		// Zero deltas leave the folder untouched.
		if (anzahl == 0 && ungelesen == 0)
			return;

		if (_a.Knoten(ordner) is not { } ordnerknoten)
			throw new InvalidDataException($"Ordner {ordner:X} fehlt.");

		var props = Roh(ordnerknoten);
		// Counters never go below zero. For example, 0 unread plus -1 stays 0.
		int a = Math.Max(0, Zahl(props, 0x3602) + anzahl);
		int u = Math.Max(0, Zahl(props, 0x3603) + ungelesen);

		Setze(props, 0x3602, 3, a);
		Setze(props, 0x3603, 3, u);
		_a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(_a, ordnerknoten, props));

		SetzeZelle(ordnerknoten.NidEltern & ~31u | 13u, ordner, 0x36020003, a);
		SetzeZelle(ordnerknoten.NidEltern & ~31u | 13u, ordner, 0x36030003, u);
	}

	/// <summary>Ändert eine nicht gepufferte Tabelle direkt in der Datei; falsch wenn das hier nicht geht.</summary>
	private bool AnOrt(uint tabelle, Func<NbtEintrag, NbtEintrag?> aendern)
	{
		// A table already buffered must be changed in the buffer, or the edit made here would be
		// overwritten when the buffer is written. In a PST this also applies inside a work unit.
		// False sends the caller to the buffered path.
		if ((_tiefe > 0 && !IstOst) || _tabellen.ContainsKey(tabelle))
			return false;

		// A missing node, or a change that returns null, counts as not done here, and the caller
		// falls back to the buffer.
		if (_a.Knoten(tabelle) is not { } alt || aendern(alt) is not { } neu)
			return false;

		if (neu != alt)
			_a.SetzeKnoten(neu);

		return true;
	}

	/// <summary>Eine Zelle einer Tabelle setzen oder (mit <c>null</c>) entfernen.</summary>
	private void SetzeZelle(uint tabelle, uint kennung, uint tag, object? wert)
	{
		if (AnOrt(tabelle, e => PstTabellenAenderung.SetzeZelle(_a, e, kennung, tag, wert)))
			return;

		AendereTabelle(tabelle, z =>
		{
			var e = z.FirstOrDefault(z => z.Kennung == kennung);
			if (e.Zellen == null)
				return false;

			if (wert == null)
				e.Zellen.Remove(tag);
			else
				e.Zellen[tag] = wert;

			return true;
		});
	}

	/// <summary>Eine Mailzeile aus der Inhaltstabelle eines Ordners entfernen.</summary>
	private void EntferneZeile(uint ordner, uint nachricht)
	{
		uint tabelle = ordner & ~31u | 14u;

		if (!AnOrt(tabelle, e => PstTabellenAenderung.Entferne(_a, e, nachricht)))
			AendereTabelle(tabelle, z => z.RemoveAll(z => z.Kennung == nachricht) > 0);
	}

	/// <summary>Die Zeile einer Mail in der Inhaltstabelle ihres Ordners mit allen Zellen, ohne die beiden OST-eigenen Spalten.</summary>
	private Dictionary<uint, object?>? Zeile(uint ordner, uint nachricht)
	{
		uint tabelle = ordner & ~31u | 14u;

		if (_tabellen.TryGetValue(tabelle, out var stand))
			return stand.Zeilen.FirstOrDefault(z => z.Kennung == nachricht).Zellen is { } z ? new(z) : null;

		if (_a.Knoten(tabelle) is not { } e || PstLtp.Tabelle(new PstKnoten(_a.Lesen, e), roh: true, nur: nachricht).FirstOrDefault() is not { } zeile)
			return null;

		// The two OST-specific columns are dropped, so the target table assigns its own values.
		return zeile.Zellen.Where(c => c.Tag != 0x67F20003 && c.Tag != 0x67F30003).ToDictionary(c => c.Tag, c => c.Value);
	}

	private void FuegeZeileAn(uint ordner, uint nachricht, List<MapiProperty> props, Dictionary<uint, object?>? zeile = null)
	{
		uint tabelle = ordner & ~31u | 14u;
		Dictionary<uint, object?> alle = [];

		foreach (var p in props)
			alle[p.Tag] = p.Value;
		// Cells of the old row override the values from the properties. The two OST-specific
		// columns are never carried over.
		foreach (var (tag, wert) in zeile ?? [])
			if (tag != 0x67F20003 && tag != 0x67F30003)
				alle[tag] = wert;

		if (IstOst)
			alle.TryAdd(0x66120003, 0);

		if (IstOst && !alle.ContainsKey(0x30130102) && PstSpaltenHeaps.ConversationId(props) is { } idx)
			alle[0x30130102] = idx;

		if (AnOrt(tabelle, e => PstTabellenAenderung.FuegeAn(_a, e, nachricht, alle)))
			return;

		AendereTabelle(tabelle, (z, spalten) =>
		{
			Dictionary<uint, object?> neu = [];

			// Only cells with a column in the table are kept in the buffered row.
			foreach (var (tag, wert) in alle)
				if (spalten.Contains(tag))
					neu[tag] = wert;

			z.Add((nachricht, neu));

			return true;
		});
	}

	#region Gepufferte Tabellen (Mailspeicher und Zeilen von Mailspeichern)

	private sealed class Tabellenstand(List<uint> spalten, HashSet<uint> spaltenMenge, List<(uint Kennung, Dictionary<uint, object?> Zellen)> zeilen)
	{
		public List<uint> Spalten { get; } = spalten;
		public HashSet<uint> SpaltenMenge { get; } = spaltenMenge;
		public List<(uint Kennung, Dictionary<uint, object?> Zellen)> Zeilen { get; } = zeilen;
		public bool Geaendert { get; set; }
	}

	/// <summary>Eine Tabelle puffern und ändern.</summary>
	private void AendereTabelle(uint nid, Func<List<(uint Kennung, Dictionary<uint, object?> Zellen)>, bool> aendern)
		=> AendereTabelle(nid, (z, _) => aendern(z));
	private void AendereTabelle(uint nid, Func<List<(uint Kennung, Dictionary<uint, object?> Zellen)>, HashSet<uint>, bool> aendern)
	{
		if (!_tabellen.TryGetValue(nid, out var stand))
		{
			// A missing table node is skipped without error.
			if (_a.Knoten(nid) is not { } knoten)
				return;
			var kn = new PstKnoten(_a.Lesen, knoten);
			var spalten = PstLtpAenderung.Spalten(kn);

			stand = new(spalten, [.. spalten], [.. PstLtp.Tabelle(kn, roh: true).Select(z => (z.Kennung, z.Zellen.ToDictionary(c => c.Tag, c => c.Value)))]);
			_tabellen[nid] = stand;
		}

		// The flag is OR-ed, so a table once changed is written even if a later change reports
		// false.
		stand.Geaendert |= aendern(stand.Zeilen, stand.SpaltenMenge);
	}

	/// <summary>Geänderte gepufferte Tabellen mit ihrem Spaltensatz in die Datei schreiben.</summary>
	private void SchreibeTabellen()
	{
		foreach (var (nid, stand) in _tabellen)
			if (stand.Geaendert && _a.Knoten(nid) is { } knoten)
				_a.SetzeKnoten(PstLtpAenderung.SchreibeTabelle(_a, knoten, stand.Spalten, [.. stand.Zeilen.Select(z => (z.Kennung, (IReadOnlyDictionary<uint, object?>)z.Zellen))]));

		// After writing, the buffer is emptied and later reads come from the file.
		_tabellen.Clear();
	}

	private void Fertig()
	{
		_datei = null;

		// Inside a work unit, changes stay pending until the outermost unit closes.
		if (_tiefe == 0)
		{
			SchreibeTabellen();
			_a.Uebernimm();
		}
	}

	/// <summary>Schließt einen Arbeitsgang (<see cref="Arbeitsgang"/>); der äußerste übernimmt die Änderungen.</summary>
	private sealed class Gang : IDisposable
	{
		private readonly PstBearbeiter zs;
		private bool _fertig;
		public Gang(PstBearbeiter b) => zs = b;

		public void Dispose()
		{
			// A second Dispose call does nothing, so the depth is decremented only once.
			if (_fertig)
				return;

			_fertig = true;
			zs._tiefe--;
			// The depth is lowered first so that the outermost unit commits. Running through
			// Sicher discards all pending changes if that commit fails.
			zs.Sicher(zs.Fertig);
		}
	}
	#endregion
}
