/*
 * Converts between iCalendar text and the program's calendar records: events, tasks, invitations
 * and replies. Reading goes through ContentLineCodec.Lies, which yields ContentLine records. Lies
 * and LiesAufgaben collect the lines between a component's opening line and its matching closing
 * line, and Termin or Vorgang turn each collected block into a record. Event blocks that carry a
 * GetString76 property are held back and applied at the end as changes to the series with the same
 * Uid. Writers emit one line at a time through ContentLineCodec.Schreibe, and SchreibeAlle cuts
 * the component blocks out of single-object outputs with ExtractBlock. Zeitpunkt turns read times
 * into local wall times of kind Unspecified, and the writers turn them back with FormatUtc or with
 * a timezone block from Zeitzone.
 */
using System.Globalization;
using System.Text;
using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Das Textformat iCalendar (RFC 5545) fuer Kalendertermine und Aufgaben: lesen, schreiben, einladen, antworten.
/// </summary>
/// <remarks>
/// Unvollstaendige oder inhaltlich unbrauchbare Termine werden beim Lesen uebersprungen.
/// </remarks>
public static class ICalendar
{

	#region Zusaetzliche Operationen

	/// <summary>Liest alle VEVENTs eines iCalendar-Textes als Termine ein.</summary>
	/// <param name="text">Text im iCalendar-Format.</param>
	/// <returns>Die gefundenen, gueltigen Termine in der Reihenfolge ihres Vorkommens.</returns>
	public static IReadOnlyList<KalenderEreignis> Lies(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		// ergebnis holds base events in reading order. zugehoerig keeps the blocks that carry
		// GetString76 until every base event is known, so an override can come before its base. A
		// null zurueckgestellt means no event is open, and verschachtelt counts the nested blocks
		// inside the open event.
		List<KalenderEreignis> ergebnis = [];
		List<List<ContentLine>> zugehoerig = [];
		List<ContentLine>? zurueckgestellt = null;
		int verschachtelt = 0;

		foreach (ContentLine einzeln in ContentLineCodec.Lies(text))
		{
			// A GetString73 line whose value is GetString74 starts a new collection and drops any
			// unfinished one. The opening line itself is not collected.
			if (einzeln.Name() == StringTable.GetString73() && einzeln.Wert().Trim().Equals(StringTable.GetString74(), StringComparison.OrdinalIgnoreCase))
			{
				zurueckgestellt = [];
				verschachtelt = 0;
				continue;
			}
			// Any other GetString73 inside an event opens a nested block. Its lines are still
			// collected so that Termin can skip them or take its trigger from them.
			if (zurueckgestellt is not null && einzeln.Name() == StringTable.GetString73())
			{
				verschachtelt++;
				zurueckgestellt.Add(einzeln);
				continue;
			}
			// A GetString75 closes a nested block while the depth is above zero. At depth zero it
			// ends the event, whatever its value.
			if (zurueckgestellt is not null && einzeln.Name() == StringTable.GetString75() && verschachtelt > 0)
			{
				verschachtelt--;
				zurueckgestellt.Add(einzeln);
				continue;
			}
			if (zurueckgestellt is not null && einzeln.Name() == StringTable.GetString75())
			{
				// Blocks with GetString76 are deferred. Other blocks are parsed: a null from
				// Termin (no Uid or no usable start) is skipped, and for a repeated Uid only the
				// first event is kept.
				if (zurueckgestellt.Any(e => e.Name() == StringTable.GetString76()))
				{
					zugehoerig.Add(zurueckgestellt);
				}
				else
				{
					KalenderEreignis? ereignis = Termin(zurueckgestellt);
					if (ereignis is not null && ergebnis.All(bereits => bereits.Uid != ereignis.Uid))
					{
						ergebnis.Add(ereignis);
					}
				}
				zurueckgestellt = null;
				continue;
			}
			// Lines outside any event are dropped, because zurueckgestellt is null there.
			zurueckgestellt?.Add(einzeln);
		}

		foreach (List<ContentLine> eigenschaften in zugehoerig)
		{
			// A deferred block attaches to the first result that has the same trimmed GetString111
			// value and a Serie. A block with no matching base, no GetString76 or an unparseable
			// GetString76 is ignored.
			int index = ergebnis.FindIndex(kandidat => kandidat.Uid == ErsteEigenschaft(eigenschaften, StringTable.GetString111())?.Wert().Trim() && kandidat.Serie != null);
			if (index < 0)
			{
				continue;
			}
			ContentLine? kennung = ErsteEigenschaft(eigenschaften, StringTable.GetString76());
			if (kennung is null)
			{
				continue;
			}
			(DateTime an, bool strukturiert)? gegriffen = Zeitpunkt(kennung);
			if (gegriffen is null)
			{
				continue;
			}

			KalenderEreignis basis = ergebnis[index];
			Terminserie serie = basis.Serie!;
			// If the GetString77 value equals GetString78, the occurrence is removed from the
			// series with Ohne instead of being overridden.
			if ((ErsteEigenschaft(eigenschaften, StringTable.GetString77())?.Wert().Trim() ?? StringTable.GetString59()).Equals(StringTable.GetString78(), StringComparison.OrdinalIgnoreCase))
			{
				ergebnis[index] = basis with
				{
					Serie = serie.Ohne(gegriffen.Value.an)
				};
				continue;
			}

			ContentLine? original = ErsteEigenschaft(eigenschaften, StringTable.GetString79());
			// The new start is the parsed GetString79 value, or else the occurrence key itself.
			DateTime ursprung = original is not null && Zeitpunkt(original) is (DateTime gesprungen, _) ? gesprungen : gegriffen.Value.an;

			ContentLine? abgrenzung = ErsteEigenschaft(eigenschaften, StringTable.GetString80());
			DateTime ende;
			// The end is taken from GetString80 when it is not before the start, then from a
			// non-negative GetString81 duration, and otherwise from the base event's length.
			// Example: a base of 10:00 to 11:00 and an override starting at 14:00 with neither
			// property gives 14:00 to 15:00.
			if (abgrenzung is not null && Zeitpunkt(abgrenzung) is (DateTime abgeloest, _) && abgeloest >= ursprung)
			{
				ende = abgeloest;
			}
			else
			{
				ContentLine? dauer = ErsteEigenschaft(eigenschaften, StringTable.GetString81());
				ende = dauer is not null && Mengenwert(dauer.Wert()) is TimeSpan laenge && laenge >= TimeSpan.Zero
					? ursprung + laenge
					: ursprung + (basis.Ende - basis.Beginn);
			}

			// Subject and location are passed to MitAusnahme only when they differ from the base;
			// null there means the value is inherited.
			string betreff = ErsteEigenschaft(eigenschaften, StringTable.GetString82()) is { } summary ? ContentLineCodec.Text(summary.Wert()).Trim() : basis.Betreff;
			string ort = ErsteEigenschaft(eigenschaften, StringTable.GetString83()) is { } location ? ContentLineCodec.Text(location.Wert()).Trim() : basis.Ort;
			ergebnis[index] = basis with
			{
				Serie = serie.MitAusnahme(gegriffen.Value.an, ursprung, ende,
					betreff != basis.Betreff ? betreff : null,
					ort != basis.Ort ? ort : null)
			};
		}

		return ergebnis;
	}

	/// <summary>
	/// Liest eine iCalendar-Einladung als <see cref="Einladung"/> ein: Methode, Termin, Organisator,
	/// Sequenz, Teilnehmer und deren Antworten. Ohne erkennbare Einladung <c>null</c>.
	/// </summary>
	public static Einladung? LiesEinladung(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		List<ContentLine> zeilen = ContentLineCodec.Lies(text);
		// A GetString722 line anywhere in the text is required; without one the result is null
		// even when the text holds events.
		ContentLine? methode = zeilen.FirstOrDefault(z => z.Name() == StringTable.GetString722());
		if (methode is null)
		{
			return null;
		}
		// The invitation's event is the first one Lies returns, so any further events in the text
		// are ignored.
		IReadOnlyList<KalenderEreignis> ereignisliste = Lies(text);
		if (ereignisliste is null || ereignisliste.Count < 1)
		{
			return null;
		}
		KalenderEreignis? termin = ereignisliste[0];
		if (termin is null)
		{
			return null;
		}
		// A second scan gathers the top-level lines of the event block whose Uid equals termin.Uid
		// and that has no GetString76. Organizer, attendees and sequence therefore come from the
		// base block, not from an override. Lines inside nested blocks are skipped through tiefe.
		List<ContentLine> vDergleichen = [];
		bool imEreignis = false;
		int tiefe = 0;
		foreach (ContentLine z in zeilen)
		{
			if (z.Name() == StringTable.GetString73() && z.Wert().Trim().Equals(StringTable.GetString74(), StringComparison.OrdinalIgnoreCase))
			{
				imEreignis = true;
				tiefe = 0;
				vDergleichen.Clear();
			}
			else if (imEreignis && z.Name() == StringTable.GetString75() && z.Wert().Trim().Equals(StringTable.GetString74(), StringComparison.OrdinalIgnoreCase))
			{
				if (vDergleichen.Any(e => e.Name() == StringTable.GetString111() && e.Wert().Trim() == termin.Uid) && !vDergleichen.Any(e => e.Name() == StringTable.GetString76()))
				{
					break;
				}
				imEreignis = false;
			}
			else if (imEreignis && z.Name() == StringTable.GetString73())
			{
				tiefe++;
			}
			else if (imEreignis && z.Name() == StringTable.GetString75() && tiefe > 0)
			{
				tiefe--;
			}
			else if (imEreignis && tiefe == 0)
			{
				vDergleichen.Add(z);
			}
		}

		// Maps each attendee address, compared case-insensitively, to its upper-cased GetString84
		// parameter. A later line for the same address overwrites an earlier one, and lines
		// without an address or without that parameter are skipped.
		Dictionary<string, string> antwortRang = new(StringComparer.OrdinalIgnoreCase);
		foreach (ContentLine zeile in vDergleichen.Where(z => z.Name() == StringTable.GetString723()))
		{
			(string name, string mail)? gegriffen = ParseAddress(zeile);
			if (!gegriffen.HasValue)
			{
				continue;
			}
			string? antwort = zeile.B(StringTable.GetString84()).FirstOrDefault();
			if (antwort is not null && antwort.Length > 0)
			{
				antwortRang[gegriffen.Value.mail] = antwort.ToUpperInvariant();
			}
		}
		string methodeName = methode.Wert().Trim().ToUpperInvariant();
		KalenderEreignis ereignis = termin;
		ContentLine? organisatorZeile = vDergleichen.FirstOrDefault(z => z.Name() == StringTable.GetString95());
		(string name, string mail)? herald = organisatorZeile is null ? null : ParseAddress(organisatorZeile);
		// NumberStyles.None accepts only digits, so a missing, signed or non-numeric value gives
		// sequence 0.
		int sequence = int.TryParse(vDergleichen.FirstOrDefault(z => z.Name() == StringTable.GetString724())?.Wert().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int wert) ? wert : 0;
		// The attendee list keeps every parseable GetString723 line in order, duplicates included;
		// lines whose value has no '@' are dropped.
		IReadOnlyList<(string name, string mail)> beteiligte = [.. vDergleichen.Where(z => z.Name() == StringTable.GetString723())
			.Select(ParseAddress).OfType<(string, string)>()];
		return new Einladung(methodeName, ereignis, herald, sequence, beteiligte) { Antworten = antwortRang };
	}

	/// <summary>
	/// Schreibt die Antwort (METHOD:REPLY) eines Teilnehmers auf eine Einladung.
	/// </summary>
	/// <param name="e">Die beantwortete Einladung.</param>
	/// <param name="name">Anzeigename des Antwortenden.</param>
	/// <param name="mail">Adresse des Antwortenden.</param>
	/// <param name="teilnahme">Die Antwort des Teilnehmers.</param>
	/// <param name="jetztUtc">Jetzt-Zeitpunkt in UTC fuer den <c>DTSTAMP</c> der Antwort.</param>
	public static string Antwort(Einladung e, string name, string mail, Teilnahme teilnahme, DateTime jetztUtc)
	{
		ArgumentNullException.ThrowIfNull(e);
		// Only e is checked for null. The Uid, subject and times come from the invitation's event,
		// and the sequence is echoed back unchanged.
		StringBuilder text = new();
		KalenderEreignis termin = e.Ereignis;
		Abgeschrieben(StringTable.GetString86(), ref text);
		Abgeschrieben(StringTable.GetString87(), ref text);
		Abgeschrieben(StringTable.GetString88(), ref text);
		Abgeschrieben(StringTable.GetString89(), ref text);
		Abgeschrieben(StringTable.GetString90(), ref text);
		Abgeschrieben(StringTable.GetString91() + termin.Uid, ref text);
		// DTSTAMP formats jetztUtc as it is given, with no conversion, so the caller must already
		// pass UTC.
		Abgeschrieben(StringTable.GetString92() + jetztUtc.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture), ref text);
		Abgeschrieben(StringTable.GetString94() + e.Sequenz.ToString(CultureInfo.InvariantCulture), ref text);
		// The organizer line is written only when the invitation had a parseable organizer.
		if (e.Organisator is (string organisatorName, string organisatorMail))
		{
			Abgeschrieben(StringTable.GetString95() + QuoteParam(organisatorName) + StringTable.GetString96() + organisatorMail, ref text);
		}
		// Zugesagt maps to GetString97 and Vorbehalt to GetString98; every other Teilnahme value
		// maps to GetString99.
		string antwort = teilnahme switch
		{
			Teilnahme.Zugesagt => StringTable.GetString97(),
			Teilnahme.Vorbehalt => StringTable.GetString98(),
			_ => StringTable.GetString99()
		};
		// The attendee line is GetString100, then the response string, then the name through
		// QuoteParam, then GetString96 and the mail. An empty name becomes GetString59.
		Abgeschrieben(StringTable.GetString100() + antwort + QuoteParam(name) + StringTable.GetString96() + mail, ref text);
		Abgeschrieben(StringTable.GetString101() + ContentLineCodec.Maskiere(termin.Betreff), ref text);
		// All-day events write only the date, in GetString104 format and unconverted. Timed events
		// are read as local time and converted to UTC by FormatUtc.
		Abgeschrieben(termin.Ganztaegig ? StringTable.GetString103() + termin.Beginn.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture)
			: StringTable.GetString102() + FormatUtc(termin.Beginn), ref text);
		Abgeschrieben(termin.Ganztaegig ? StringTable.GetString106() + termin.Ende.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture)
			: StringTable.GetString105() + FormatUtc(termin.Ende), ref text);
		Abgeschrieben(StringTable.GetString107(), ref text);
		Abgeschrieben(StringTable.GetString108(), ref text);
		return text.ToString();
	}

	/// <summary>Liest alle VTODOs eines iCalendar-Textes als Kalenderaufgaben ein.</summary>
	public static IReadOnlyList<KalenderAufgabe> LiesAufgaben(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		List<KalenderAufgabe> ergebnis = [];
		List<ContentLine>? zurueckgestellt = null;
		int verschachtelt = 0;
		foreach (ContentLine einzeln in ContentLineCodec.Lies(text))
		{
			// aufgabensatz checks only the value against GetString109; the name is checked
			// separately in each branch.
			bool aufgabensatz = einzeln.Wert().Trim().Equals(StringTable.GetString109(), StringComparison.OrdinalIgnoreCase);
			// A new task starts only when none is open. A second task opening inside an open task
			// is collected as a nested block and raises the depth.
			if (einzeln.Name() == StringTable.GetString73() && aufgabensatz && zurueckgestellt is null)
			{
				zurueckgestellt = [];
				verschachtelt = 0;
			}
			else if (zurueckgestellt is not null && einzeln.Name() == StringTable.GetString75() && aufgabensatz && verschachtelt == 0)
			{
				KalenderAufgabe? aufgabe = Vorgang(zurueckgestellt);
				if (aufgabe is not null && ergebnis.All(bereits => bereits.Uid != aufgabe.Uid))
				{
					ergebnis.Add(aufgabe);
				}
				zurueckgestellt = null;
			}
			else if (zurueckgestellt is not null)
			{
				// Every other line inside the task is collected. GetString73 raises the depth by
				// one and GetString75 lowers it by one.
				verschachtelt += einzeln.Name() == StringTable.GetString73() ? 1 : einzeln.Name() == StringTable.GetString75() ? -1 : 0;
				zurueckgestellt.Add(einzeln);
			}
		}
		return ergebnis;
	}

	private static KalenderAufgabe? Vorgang(List<ContentLine> eigenschaften)
	{
		List<ContentLine> fallweise = [];
		ContentLine? virtuell = null;
		int verschachtelt = 0;
		foreach (ContentLine single in eigenschaften)
		{
			// The depth is updated before the test, so a nested block's opening and closing lines
			// are never collected, and nor is anything between them.
			verschachtelt += single.Name() == StringTable.GetString73() ? 1 : single.Name() == StringTable.GetString75() ? -1 : 0;
			if (verschachtelt == 0 && !(single.Name() == StringTable.GetString73() || single.Name() == StringTable.GetString75()))
			{
				fallweise.Add(single);
			}
			else if (single.Name() == StringTable.GetString110() && virtuell is null)
			{
				virtuell = single;
			}
		}
		ContentLine? zuckend = ErsteEigenschaft(fallweise, StringTable.GetString111());
		// A task without a non-empty GetString111 value is skipped.
		if (zuckend is null || zuckend.Wert().Trim().Length == 0)
		{
			return null;
		}
		ContentLine? faelligZeile = ErsteEigenschaft(fallweise, StringTable.GetString112());
		(DateTime wert, bool)? gesichert = faelligZeile is not null ? Zeitpunkt(faelligZeile) : null;
		ContentLine? beginnZeile = ErsteEigenschaft(fallweise, StringTable.GetString79());
		(DateTime wert, bool)? zunahme = beginnZeile is not null ? Zeitpunkt(beginnZeile) : null;
		// Due and start dates are cut to their date part, so any time of day is lost.
		DateTime? termin = gesichert?.wert.Date;
		DateTime? beginn = zunahme?.wert.Date;
		// The task counts as done when GetString77 equals GetString113 or when a GetString113
		// property exists.
		bool fertig = (ErsteEigenschaft(fallweise, StringTable.GetString77())?.Wert().Trim() ?? StringTable.GetString59())
			.Equals(StringTable.GetString113(), StringComparison.OrdinalIgnoreCase)
			|| ErsteEigenschaft(fallweise, StringTable.GetString113()) is not null;
		// The percentage accepts only digits and is clamped to 0..100: 150 becomes 100, and "abc"
		// or a missing value becomes 0.
		int prozent = int.TryParse(ErsteEigenschaft(fallweise, StringTable.GetString114())?.Wert().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int voller) ? Math.Clamp(voller, 0, 100) : 0;
		DateTime? erinnerung = null;
		if (virtuell is not null)
		{
			// An absolute timed trigger is used as it stands. A date-only trigger does not match
			// false here, and it also fails Mengenwert because it does not start with P, so it
			// gives no reminder.
			if (Zeitpunkt(virtuell) is (DateTime absolut, false))
			{
				erinnerung = absolut;
			}
			else if (Mengenwert(virtuell.Wert()) is TimeSpan zurueck)
			{
				// A relative trigger counts from the start date, or from the due date when there
				// is no start. When virtuell.Hat(GetString115, GetString75) holds, it counts from
				// the due date only. Example: start at day D 00:00 with -PT15M gives D-1 23:45.
				DateTime? nullpunkt = !virtuell.Hat(StringTable.GetString115(), StringTable.GetString75()) ? beginn ?? termin : termin;
				if (nullpunkt is DateTime bezug)
				{
					erinnerung = bezug + zurueck;
				}
			}
		}

		return new KalenderAufgabe
		{
			Uid = zuckend.Wert().Trim(),
			Betreff = ContentLineCodec.Text(ErsteEigenschaft(fallweise, StringTable.GetString82())?.Wert() ?? StringTable.GetString59()).Trim(),
			Beschreibung = ContentLineCodec.Text(ErsteEigenschaft(fallweise, StringTable.GetString116())?.Wert() ?? StringTable.GetString59()).Replace(StringTable.GetString117(), StringTable.GetString118(), StringComparison.Ordinal).Trim(),
			Faellig = termin,
			Beginn = beginn,
			Erledigt = fertig,
			Prozent = fertig ? 100 : prozent,
			Erinnerung = erinnerung,
			Regel = ErsteEigenschaft(fallweise, StringTable.GetString119())?.Wert().Trim() is string regel && regel.Length > 0 ? regel : null
		};
	}

	/// <summary>Schreibt eine Kalenderaufgabe als iCalendar-VTODO.</summary>
	public static string SchreibeAufgabe(KalenderAufgabe a, DateTime jetztUtc)
	{
		ArgumentNullException.ThrowIfNull(a);
		StringBuilder text = new();
		Abgeschrieben(StringTable.GetString86(), ref text);
		Abgeschrieben(StringTable.GetString87(), ref text);
		Abgeschrieben(StringTable.GetString88(), ref text);
		Abgeschrieben(StringTable.GetString121(), ref text);
		Abgeschrieben(StringTable.GetString91() + a.Uid, ref text);
		// FormatUtcCompact does not convert, so jetztUtc must already be UTC.
		Abgeschrieben(StringTable.GetString92() + FormatUtcCompact(jetztUtc), ref text);
		Abgeschrieben(StringTable.GetString101() + ContentLineCodec.Maskiere(a.Betreff), ref text);
		if (a.Beschreibung.Length > 0)
		{
			Abgeschrieben(StringTable.GetString122() + ContentLineCodec.Maskiere(a.Beschreibung), ref text);
		}
		// Start and due are written as dates only, which matches Vorgang reading them back as
		// dates.
		if (a.Beginn is DateTime beginn)
		{
			Abgeschrieben(StringTable.GetString103() + beginn.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture), ref text);
		}
		if (a.Faellig is DateTime faellig)
		{
			Abgeschrieben(StringTable.GetString123() + faellig.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture), ref text);
		}
		if (a.Regel is string regel && regel.Length > 0)
		{
			Abgeschrieben(StringTable.GetString124() + regel, ref text);
		}
		// The status is GetString113 when done, GetString127 when the percentage is above zero,
		// and GetString126 otherwise.
		Abgeschrieben(StringTable.GetString125() + (a.Erledigt ? StringTable.GetString113() : a.Prozent > 0 ? StringTable.GetString127() : StringTable.GetString126()), ref text);
		if (a.Erledigt)
		{
			// The completion stamp is the time of writing; no stored completion time exists.
			Abgeschrieben(StringTable.GetString128() + FormatUtcCompact(jetztUtc), ref text);
		}
		if (a.Prozent > 0)
		{
			Abgeschrieben(StringTable.GetString129() + a.Prozent.ToString(CultureInfo.InvariantCulture), ref text);
		}
		if (a.Erinnerung is DateTime erinnerung)
		{
			Abgeschrieben(StringTable.GetString130(), ref text);
			Abgeschrieben(StringTable.GetString131(), ref text);
			Abgeschrieben(StringTable.GetString122() + ContentLineCodec.Maskiere(a.Betreff), ref text);
			// The reminder is treated as local time whatever its Kind, and is converted to UTC for
			// the trigger value.
			Abgeschrieben(StringTable.GetString132() + FormatUtcCompact(DateTime.SpecifyKind(erinnerung, DateTimeKind.Local).ToUniversalTime()), ref text);
			Abgeschrieben(StringTable.GetString133(), ref text);
		}
		Abgeschrieben(StringTable.GetString134(), ref text);
		Abgeschrieben(StringTable.GetString108(), ref text);
		return text.ToString();
	}

	private static KalenderEreignis? Termin(List<ContentLine> eigenschaften)
	{
		List<ContentLine> fallweise = [];
		ContentLine? virtuell = null;
		int verschachtelt = 0;
		// GetString73 and GetString75 lines only move the depth and are never collected. Top-level
		// properties go to fallweise, and the first GetString110 inside a nested block becomes the
		// trigger.
		foreach (ContentLine single in eigenschaften)
		{
			if (single.Name() == StringTable.GetString73())
			{
				verschachtelt++;
			}
			else if (single.Name() == StringTable.GetString75())
			{
				verschachtelt--;
			}
			else if (verschachtelt == 0)
			{
				fallweise.Add(single);
			}
			else if (single.Name() == StringTable.GetString110() && virtuell is null)
			{
				virtuell = single;
			}
		}
		ContentLine? zuckend = ErsteEigenschaft(fallweise, StringTable.GetString111());
		if (zuckend is null || zuckend.Wert().Trim().Length == 0)
		{
			return null;
		}

		ContentLine? beginnZeile = ErsteEigenschaft(fallweise, StringTable.GetString79());
		(DateTime, bool)? gegriffen = beginnZeile is not null ? Zeitpunkt(beginnZeile) : null;
		if (gegriffen is null)
		{
			return null;
		}

		ContentLine? endeZeile = ErsteEigenschaft(fallweise, StringTable.GetString80());
		(DateTime, bool)? geparste = endeZeile is not null ? Zeitpunkt(endeZeile) : null;
		DateTime beginn = gegriffen.Value.Item1;
		bool ganztaegig = gegriffen.Value.Item2;
		ContentLine? dauerZeile = ErsteEigenschaft(fallweise, StringTable.GetString81());
		// The end is taken from GetString80 when it is not before the start, then from a
		// non-negative GetString81 duration. Otherwise it is the next day for an all-day event, or
		// equal to the start for a timed one.
		DateTime ende = geparste != null && geparste.Value.Item1 >= beginn ? geparste.Value.Item1
			: dauerZeile is not null && Mengenwert(dauerZeile.Wert()) is TimeSpan gehende && gehende >= TimeSpan.Zero ? beginn + gehende
			: (ganztaegig ? beginn.AddDays(1) : beginn);
		Terminserie? serie = null;
		ContentLine? regeln = ErsteEigenschaft(fallweise, StringTable.GetString119());
		if (regeln is not null)
		{
			// A GetString168 line may list several comma-separated values. Each one is parsed with
			// the parameters of its own line, only its date part is kept, and unparseable values
			// are dropped.
			IEnumerable<DateTime> ausnahmen = fallweise.Where(e => e.Name() == StringTable.GetString168())
				.SelectMany(e => e.Wert().Split(',').Select(wert =>
				{
					ContentLine teil = e.C();
					teil.a(wert);
					return Zeitpunkt(teil) is (DateTime datum, _) ? datum.Date : (DateTime?)null;
				}))
				.OfType<DateTime>();
			// A series exists only when a GetString119 line is present; it receives the rule text,
			// start, end and excluded dates.
			serie = Terminserie.AusRegel(regeln.Wert(), beginn, ende, ausnahmen);
		}

		TimeSpan? erinnerung = null;
		if (virtuell is not null)
		{
			// For an absolute trigger the lead time is start minus trigger: a 09:00 start with an
			// 08:45 trigger gives 15 minutes. A relative trigger is negated, so -PT15M gives 15
			// minutes, and it is ignored when its GetString115 parameter is GetString75.
			if (Zeitpunkt(virtuell) is (DateTime ausloeser, false))
			{
				erinnerung = beginn - ausloeser;
			}
			else if (Mengenwert(virtuell.Wert()) is TimeSpan zurueck && !virtuell.Hat(StringTable.GetString115(), StringTable.GetString75()))
			{
				erinnerung = -zurueck;
			}
		}

		return new KalenderEreignis
		{
			Uid = zuckend.Wert().Trim(),
			Betreff = ContentLineCodec.Text(ErsteEigenschaft(fallweise, StringTable.GetString82())?.Wert() ?? StringTable.GetString59()).Trim(),
			Ort = ContentLineCodec.Text(ErsteEigenschaft(fallweise, StringTable.GetString83())?.Wert() ?? StringTable.GetString59()).Trim(),
			Beschreibung = ContentLineCodec.Text(ErsteEigenschaft(fallweise, StringTable.GetString116())?.Wert() ?? StringTable.GetString59()).Replace(StringTable.GetString117(), StringTable.GetString118(), StringComparison.Ordinal).Trim(),
			Beginn = beginn,
			Ende = ende,
			Ganztaegig = ganztaegig,
			Serie = serie,
			Erinnerung = erinnerung is TimeSpan vor && vor >= TimeSpan.Zero ? vor : null,
			Kategorien = fallweise.Any(e => e.Name() == StringTable.GetString725())
				? [.. fallweise.Where(e => e.Name() == StringTable.GetString725()).SelectMany(e => Zerteilung(e.Wert())).Distinct(StringComparer.OrdinalIgnoreCase)]
				: []
		};
	}

	/// <summary>
	/// Zerlegt einen komma-getrennten Textwert; maskierte Zeichen bleiben im Teil erhalten, leere Teile entfallen.
	/// </summary>
	private static IEnumerable<string> Zerteilung(string text)
	{
		StringBuilder aktuell = new();
		int index = 0;
		while (index < text.Length)
		{
			// A backslash is kept together with the next character, so an escaped comma does not
			// split the value. Unescaping is left to ContentLineCodec.Text for each part. For
			// example, "a\,b,c" yields two parts, the first built from "a\,b".
			if (text[index] == '\\' && index + 1 < text.Length)
			{
				aktuell.Append(text[index]).Append(text[++index]);
			}
			else if (text[index] == ',')
			{
				string teil = ContentLineCodec.Text(aktuell.ToString()).Trim();
				if (teil is not null && teil.Length > 0)
				{
					yield return teil;
				}
				aktuell.Clear();
			}
			else
			{
				aktuell.Append(text[index]);
			}
			index++;
		}
		string letzte = ContentLineCodec.Text(aktuell.ToString()).Trim();
		if (letzte is not null && letzte.Length > 0)
		{
			yield return letzte;
		}
	}

	private static (DateTime Ausgabe1, bool Ausgabe2)? Zeitpunkt(ContentLine z)
	{
		string roh = z.Wert().Trim();
		// A value of exactly eight characters that parses with GetString104 is a date-only value
		// and is flagged true.
		if (roh.Length == 8 && DateTime.TryParseExact(roh, StringTable.GetString104(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime datum))
		{
			return (datum, true);
		}
		// A trailing Z marks UTC, which is converted to local time and given kind Unspecified. All
		// timed results are therefore local wall times and can be compared with one another.
		bool utc = roh.EndsWith('Z');
		string inhalt = utc ? roh[..^1] : roh;
		if (!DateTime.TryParseExact(inhalt, StringTable.GetString135(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime zeit))
		{
			return null;
		}
		if (utc)
		{
			return (DateTime.SpecifyKind(DateTime.SpecifyKind(zeit, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified), false);
		}
		string? benannt = z.B(StringTable.GetString136()).FirstOrDefault();
		// With a GetString136 parameter naming a zone other than the local one, the time is
		// converted into local time. If ConvertTime throws ArgumentException, the time is kept
		// unconverted. An unknown zone leaves the value read as local wall time.
		if (benannt is not null && benannt.Length > 0 && ZeitregelnAnlesen(benannt) is TimeZoneInfo gebogen && gebogen.Id != TimeZoneInfo.Local.Id)
		{
			try
			{
				return (DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(zeit, gebogen, TimeZoneInfo.Local), DateTimeKind.Unspecified), false);
			}
			catch (ArgumentException)
			{
			}
		}
		return (zeit, false);
	}

	private static TimeZoneInfo? ZeitregelnAnlesen(string text) => ZoneNamens(text);

	/// <summary>
	/// Sucht die Zeitzone zu einer TZID: direkt, ueber den kanonischen Namen oder ueber den ersten Alias.
	/// Ohne Treffer <c>null</c>.
	/// </summary>
	public static TimeZoneInfo? ZoneNamens(string tzid)
	{
		ArgumentNullException.ThrowIfNull(tzid);
		// Whitespace is trimmed first, then any leading or trailing '/' and '"' characters.
		string vorhanden = tzid.Trim().Trim('/', '"');
		// Candidates are tried in this order: the raw name, its canonical name, then its first
		// alias. Zero-length candidates are skipped, and a lookup failure of the listed exception
		// types moves on to the next candidate.
		foreach (string vereint in new[] { vorhanden, AliasLookup.GetCanonicalName(vorhanden) ?? StringTable.GetString59(), AliasLookup.GetFirstAlias(vorhanden) ?? StringTable.GetString59() })
		{
			try
			{
				if (vereint.Length > 0)
				{
					return TimeZoneInfo.FindSystemTimeZoneById(vereint);
				}
			}
			catch (Exception ausnahme) when (ausnahme is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
			{
			}
		}
		return null;
	}

	/// <summary>Liest einen RFC-5545-DURATION-Wert (<c>[+|-]P[nW][nD][T[nH][nM][nS]]</c>) in eine signierte Spanne.</summary>
	private static TimeSpan? Mengenwert(string text)
	{
		string wertung = text.Trim().ToUpperInvariant();
		int zeichen = 1;
		// The sign is taken off first and applied to the whole sum at the end.
		if (wertung.StartsWith('-') || wertung.StartsWith('+'))
		{
			zeichen = wertung[0] == '-' ? -1 : 1;
			wertung = wertung[1..];
		}
		// After the sign is removed the value must start with P and be at least three characters
		// long, so "P" and "PT" are rejected.
		if (!wertung.StartsWith('P') || wertung.Length < 3)
		{
			return null;
		}
		TimeSpan ergebnis = TimeSpan.Zero;
		long nummer = -1;
		bool zeit = false;
		foreach (char einzeln in wertung[1..])
		{
			if (char.IsAsciiDigit(einzeln))
			{
				// nummer stays -1 while no digit is pending. A single component above 1,000,000
				// rejects the whole value.
				nummer = Math.Max(0, nummer) * 10 + (einzeln - '0');
				if (nummer > 1_000_000)
				{
					return null;
				}
				continue;
			}
			if (einzeln == 'T')
			{
				zeit = true;
				continue;
			}
			// A designator with no number before it, as in "PTH", is rejected.
			if (nummer < 0)
			{
				return null;
			}
			// W and D are valid only before T, and H, M and S only after it. Any other letter, or
			// one in the wrong place, adds TimeSpan.MinValue, which makes the sum negative so that
			// null is returned. This is why "P1M" is rejected.
			TimeSpan hinzu = einzeln switch
			{
				'W' when !zeit => TimeSpan.FromDays(7 * nummer),
				'D' when !zeit => TimeSpan.FromDays(nummer),
				'H' when zeit => TimeSpan.FromHours(nummer),
				'M' when zeit => TimeSpan.FromMinutes(nummer),
				'S' when zeit => TimeSpan.FromSeconds(nummer),
				_ => TimeSpan.MinValue
			};
			ergebnis += hinzu;
			if (ergebnis < TimeSpan.Zero)
			{
				return null;
			}
			nummer = -1;
		}
		// Digits left over without a designator reject the value. Example: "-PT1H30M" adds 1 hour
		// and 30 minutes, and the sign makes it -90 minutes.
		return nummer < 0 ? ergebnis * zeichen : null;
	}

	#endregion



	#region Operationen

	/// <summary>Schreibt einen Termin als iCalendar-Objekt (ohne METHOD).</summary>
	public static string Schreibe(KalenderEreignis e, DateTime jetztUtc)
		=> AusBeginn(e, jetztUtc, null, null);

	/// <summary>
	/// Schreibt alle Termine und Kalenderaufgaben als ein gemeinsames iCalendar-Objekt, mit hoechstens
	/// einem Zeitzonenblock fuer die erste zeitgebundene Serie.
	/// </summary>
	public static string SchreibeAlle(IEnumerable<KalenderEreignis> termine, IEnumerable<KalenderAufgabe> aufgaben, DateTime jetztUtc)
	{
		ArgumentNullException.ThrowIfNull(termine);
		ArgumentNullException.ThrowIfNull(aufgaben);
		StringBuilder text = new(StringTable.GetString140());
		// The events are materialized because they are enumerated twice.
		termine = [.. termine];
		// Only the first timed series decides whether a timezone block is written and for which
		// year. Every timed series in AusBeginn refers to the local zone, and only this one block
		// is written.
		KalenderEreignis? vorhanden = termine.FirstOrDefault(e => e.Serie != null && !e.Ganztaegig);
		if (vorhanden is not null)
		{
			text.Append(Zeitzone(TimeZoneInfo.Local, vorhanden.Beginn.Year));
		}

		foreach (KalenderEreignis einzeln in termine)
		{
			// Each event is written on its own and only its GetString74 component is cut out,
			// which drops the per-object header and that object's timezone block. Cutting from the
			// first opening to the last closing keeps the override blocks that follow the main
			// block.
			text.Append(ExtractBlock(Schreibe(einzeln, jetztUtc), StringTable.GetString74()));
		}

		foreach (KalenderAufgabe einzeln in aufgaben)
		{
			text.Append(ExtractBlock(SchreibeAufgabe(einzeln, jetztUtc), StringTable.GetString109()));
		}
		return text.Append(StringTable.GetString141()).ToString();
	}

	/// <summary>
	/// Schreibt ein iCalendar-Objekt fuer eine Einladung mit Methode, Organisator, Teilnehmern und Sequenz.
	/// </summary>
	/// <param name="e">Termin (<see cref="KalenderEreignis.Serie" /> erzeugt eine Serie).</param>
	/// <param name="jetztUtc">Jetzt-Zeitpunkt in UTC fuer den <c>DTSTAMP</c>.</param>
	public static string Einladen(KalenderEreignis e, string methode, (string name, string mail) organisator, IReadOnlyList<(string name, string mail)> teilnehmer, int sequenz, DateTime jetztUtc)
	{
		ArgumentNullException.ThrowIfNull(methode);
		ArgumentNullException.ThrowIfNull(teilnehmer);
		// The method is upper-cased. AusBeginn calls Zeugnis right after the DTSTAMP line, so
		// these lines come before the summary.
		return AusBeginn(e, jetztUtc, methode.ToUpperInvariant(), Zeugnis);

		void Zeugnis(Action<string> zeile)
		{
			zeile(StringTable.GetString94() + sequenz.ToString(CultureInfo.InvariantCulture));
			// EscapeText quotes the display name; an empty name gives GetString59 in front of
			// GetString96.
			zeile(StringTable.GetString95() + EscapeText(organisator.name) + StringTable.GetString96() + organisator.mail);
			foreach ((string name, string mail) besuch in teilnehmer)
			{
				zeile(StringTable.GetString726() + EscapeText(besuch.name) + StringTable.GetString96() + besuch.mail);
			}
			// When the method equals GetString727, one more GetString728 line is added.
			if (methode.Equals(StringTable.GetString727(), StringComparison.OrdinalIgnoreCase))
			{
				zeile(StringTable.GetString728());
			}
		}
	}

	/// <summary>
	/// Liefert die TZID einer Zeitzone: die IANA-ID, wenn bekannt oder aus der Windows-ID ableitbar,
	/// sonst den ersten Alias oder die eigene ID.
	/// </summary>
	public static string Tzid(TimeZoneInfo zone)
	{
		ArgumentNullException.ThrowIfNull(zone);
		// A zone without an IANA id is converted from its Windows id. If that fails, the first
		// alias is used, and if there is none, the zone's own id.
		if (!zone.HasIanaId)
		{
			if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string? iana))
			{
				return AliasLookup.GetFirstAlias(zone.Id) ?? zone.Id;
			}
			return iana;
		}

		return zone.Id;
	}

	/// <summary>
	/// Serialisiert eine <see cref="TimeZoneInfo"/> als VTIMEZONE-Block fuer ein Jahr (je Wechsel ein STANDARD-/DAYLIGHT-Block).
	/// </summary>
	/// <param name="jahr">Jahr, dessen Wechsel geschrieben werden.</param>
	public static string Zeitzone(TimeZoneInfo zone, int jahr)
	{
		ArgumentNullException.ThrowIfNull(zone);
		StringBuilder text = new();
		Abgeschrieben(StringTable.GetString145(), ref text);
		Abgeschrieben(StringTable.GetString146() + Tzid(zone), ref text);
		List<(DateTime Ursprung, TimeSpan Letzte, TimeSpan Neu)> wechsel = ZeitenWechselruin(zone, jahr);
		// A year with no change of offset gets a single block that uses the offset at the start of
		// the year in UTC as both the old and the new offset.
		if (wechsel.Count == 0)
		{
			TimeSpan ganged = zone.GetUtcOffset(new DateTime(jahr, 1, 1, 0, 0, 0, DateTimeKind.Utc));
			Abgeschrieben(StringTable.GetString147(), ref text);
			Abgeschrieben(StringTable.GetString148() + FormatDuration(ganged), ref text);
			Abgeschrieben(StringTable.GetString149() + FormatDuration(ganged), ref text);
			Abgeschrieben(StringTable.GetString102() + jahr.ToString(StringTable.GetString150(), CultureInfo.InvariantCulture) + StringTable.GetString151(), ref text);
			Abgeschrieben(StringTable.GetString152(), ref text);
		}
		foreach ((DateTime moment, TimeSpan letzte, TimeSpan neu) in wechsel)
		{
			// A change to a larger offset is labelled GetString154; any other change is labelled
			// GetString153.
			string benanntung = neu > letzte ? StringTable.GetString154() : StringTable.GetString153();
			int monatstage = DateTime.DaysInMonth(moment.Year, moment.Month);
			// The weekday code is the first two letters of the English enum name, upper-cased:
			// Sunday gives "SU".
			string monatstag = Enum.GetName(moment.DayOfWeek)![..2].ToUpperInvariant();
			// A change within the last seven days of its month gets the GetString157 form; for
			// example, day 31 of a 31-day month gives 38 > 31. An earlier day gets its week
			// number, computed as (Day - 1) / 7 + 1, so day 10 gives 2.
			string einrichtung = moment.Day + 7 > monatstage ? StringTable.GetString157() + monatstag :
				moment.Day <= 28 ? StringTable.GetString156() + ((moment.Day - 1) / 7 + 1).ToString(CultureInfo.InvariantCulture) + monatstag : StringTable.GetString155() + moment.Day.ToString(CultureInfo.InvariantCulture);
			Abgeschrieben(StringTable.GetString158() + benanntung, ref text);
			Abgeschrieben(StringTable.GetString148() + FormatDuration(letzte), ref text);
			Abgeschrieben(StringTable.GetString149() + FormatDuration(neu), ref text);
			// moment is the local wall time under the old offset, so the start shows the clock
			// reading just before the change.
			Abgeschrieben(StringTable.GetString102() + moment.ToString(StringTable.GetString135(), CultureInfo.InvariantCulture), ref text);
			Abgeschrieben(StringTable.GetString159() + moment.Month.ToString(CultureInfo.InvariantCulture) + StringTable.GetString160() + einrichtung, ref text);
			Abgeschrieben(StringTable.GetString161() + benanntung, ref text);
		}
		Abgeschrieben(StringTable.GetString162(), ref text);
		return text.ToString();
	}

	/// <summary><c>(Moment, Versatz vor, Versatz nach)</c> je Wechsel des UTC-Versatzes innerhalb des Jahres, tageweise und dann viertelstuendlich abgetastet.</summary>
	private static List<(DateTime Ursprung, TimeSpan Letzte, TimeSpan Neu)> ZeitenWechselruin(TimeZoneInfo zone, int jahr)
	{
		List<(DateTime, TimeSpan, TimeSpan)> ergebnis = [];
		TimeSpan schliessfach = TimeSpan.FromMinutes(15);
		DateTime anfang = new(jahr, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		DateTime ende = anfang.AddYears(1);
		TimeSpan schnitt = TimeSpan.FromDays(1);
		// nahrung holds the offset currently in force while the scan moves forward through the
		// year.
		TimeSpan nahrung = zone.GetUtcOffset(anfang);
		while (anfang < ende)
		{
			// Whole days are skipped while the offset at the next day is unchanged. Otherwise that
			// day is searched in 15-minute steps for the first instant with a different offset,
			// and the scan continues from there. Example: offset +1h changing at 01:00 UTC is
			// recorded as 02:00 local, going from +1h to +2h.
			if (zone.GetUtcOffset(anfang + schnitt) == nahrung)
			{
				anfang += schnitt;
				continue;
			}
			for (DateTime psoriasis = anfang + schliessfach; psoriasis <= anfang + schnitt; psoriasis += schliessfach)
			{
				TimeSpan noch = zone.GetUtcOffset(psoriasis);
				if (noch == nahrung)
				{
					continue;
				}
				// The sample instant plus the old offset gives the local wall time at which the
				// change happens.
				ergebnis.Add((DateTime.SpecifyKind(psoriasis + nahrung, DateTimeKind.Unspecified), nahrung, noch));
				nahrung = noch;
				anfang = psoriasis;
				break;
			}
		}
		return ergebnis;
	}

	/// <summary>Schreibt das iCalendar-Objekt eines Termins samt Serie, geloeschten Vorkommen, Erinnerung und geaenderten Vorkommen.</summary>
	private static string AusBeginn(KalenderEreignis e, DateTime jetztUtc, string? methode, Action<Action<string>>? zusatz)
	{
		ArgumentNullException.ThrowIfNull(e);
		StringBuilder text = new();
		// Timed series write local times tagged with the local TZID, plus a timezone block.
		// All-day events write dates. Single timed events write UTC values.
		bool mehrfach = e.Serie is not null && !e.Ganztaegig;
		Zeile(StringTable.GetString86());
		Zeile(StringTable.GetString87());
		Zeile(StringTable.GetString88());
		Zeile(StringTable.GetString163());
		if (methode is not null)
		{
			Zeile(StringTable.GetString164() + methode);
		}
		if (mehrfach)
		{
			// The timezone block arrives already as formatted lines and is appended directly,
			// between the header and the event.
			text.Append(Zeitzone(TimeZoneInfo.Local, e.Beginn.Year));
		}
		Zeile(StringTable.GetString90());
		Zeile(StringTable.GetString91() + e.Uid);
		Zeile(StringTable.GetString92() + jetztUtc.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture));
		zusatz?.Invoke(Zeile);
		Zeile(StringTable.GetString101() + ContentLineCodec.Maskiere(e.Betreff));
		if (e.Ort.Length > 0)
		{
			Zeile(StringTable.GetString165() + ContentLineCodec.Maskiere(e.Ort));
		}
		if (e.Beschreibung.Length > 0)
		{
			Zeile(StringTable.GetString122() + ContentLineCodec.Maskiere(e.Beschreibung));
		}
		Zeile(StringTable.GetString79() + Zeitwert(e.Beginn));
		// The end is never written earlier than the start.
		Zeile(StringTable.GetString80() + Zeitwert(e.Ende < e.Beginn ? e.Beginn : e.Ende));
		if (e.Kategorien.Count > 0)
		{
			// Each category goes through ContentLineCodec.C, and the results are joined with
			// GetString167.
			Zeile(StringTable.GetString166() + string.Join(StringTable.GetString167(), e.Kategorien.Select(ContentLineCodec.C)));
		}

		IReadOnlyList<Serienvorkommen> ausnahmen = e.Serie?.Ausnahmen ?? [];
		Terminserie? regeln = e.Serie;
		if (regeln is not null)
		{
			Zeile(StringTable.GetString124() + regeln.Regel(e.Ganztaegig));
			// Deleted dates that match an override's original date are not written as exclusions,
			// because those occurrences appear as blocks below. Each exclusion is the date plus
			// the time of day of the event's start.
			HashSet<DateTime> originaliert = ausnahmen.Select(o => (o.Original ?? o.Beginn).Date).ToHashSet();
			foreach (DateTime entlassungsgemeinschaft in regeln.Geloescht.Where(datum => !originaliert.Contains(datum)))
			{
				Zeile(StringTable.GetString168() + Zeitwert(entlassungsgemeinschaft + e.Beginn.TimeOfDay));
			}
		}
		if (e.Erinnerung is TimeSpan vor)
		{
			Zeile(StringTable.GetString130());
			Zeile(StringTable.GetString131());
			Zeile(StringTable.GetString122() + ContentLineCodec.Maskiere(e.Betreff));
			// The reminder is written as whole minutes, truncated: 15 minutes gives "15" between
			// GetString169 and GetString170.
			Zeile(StringTable.GetString169() + ((long)vor.TotalMinutes).ToString(CultureInfo.InvariantCulture) + StringTable.GetString170());
			Zeile(StringTable.GetString133());
		}
		Zeile(StringTable.GetString107());
		// Each override follows the closed main block as its own block with the same Uid. Its key
		// is Original or else Beginn, and a null subject or location falls back to the base event.
		foreach (Serienvorkommen ausnahme in ausnahmen)
		{
			Zeile(StringTable.GetString90());
			Zeile(StringTable.GetString91() + e.Uid);
			Zeile(StringTable.GetString92() + jetztUtc.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture));
			Zeile(StringTable.GetString76() + Zeitwert(ausnahme.Original ?? ausnahme.Beginn));
			Zeile(StringTable.GetString101() + ContentLineCodec.Maskiere(ausnahme.Betreff ?? e.Betreff));
			string? liegt = ausnahme.Ort ?? e.Ort;
			if (liegt is not null && liegt.Length > 0)
			{
				Zeile(StringTable.GetString165() + ContentLineCodec.Maskiere(liegt));
			}
			Zeile(StringTable.GetString79() + Zeitwert(ausnahme.Beginn));
			Zeile(StringTable.GetString80() + Zeitwert(ausnahme.Ende));
			Zeile(StringTable.GetString107());
		}
		Zeile(StringTable.GetString108());
		return text.ToString();

		void Zeile(string zeile) => ContentLineCodec.Schreibe(text, zeile);

		// The all-day form uses GetString730 and a date. The series form uses GetString729 with
		// the local TZID and a wall time. Any other event uses GetString349 with UTC from
		// FormatUtc.
		string Zeitwert(DateTime zeitpunkt)
		{
			if (e.Ganztaegig)
			{
				return StringTable.GetString730() + zeitpunkt.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture);
			}
			if (mehrfach)
			{
				return StringTable.GetString729() + Tzid(TimeZoneInfo.Local) + StringTable.GetString349() + zeitpunkt.ToString(StringTable.GetString135(), CultureInfo.InvariantCulture);
			}
			return StringTable.GetString349() + FormatUtc(zeitpunkt);
		}
	}

	/// <summary>
	/// Liest Anzeigename und Adresse einer ORGANIZER- oder ATTENDEE-Zeile, oder <c>null</c>,
	/// wenn der Wert keine Mail-Adresse enthaelt.
	/// </summary>
	internal static (string name, string mail)? ParseAddress(ContentLine z)
	{
		string behutsam = z.Wert().Trim();
		// When the value starts with GetString171, compared case-insensitively, its first seven
		// characters are removed. A value without '@' gives null.
		string post = behutsam.StartsWith(StringTable.GetString171(), StringComparison.OrdinalIgnoreCase) ? behutsam[7..] : behutsam;
		if (!post.Contains('@', StringComparison.Ordinal))
		{
			return null;
		}
		// The display name comes from the first GetString172 parameter, or GetString59 when that
		// parameter is absent.
		return (z.B(StringTable.GetString172()).FirstOrDefault() ?? StringTable.GetString59(), post);
	}

	/// <summary>
	/// Gives ContentLineCodec.Schreibe the argument order the writers use; the builder itself is
	/// never replaced.
	/// </summary>
	private static void Abgeschrieben(string abschrift, ref StringBuilder ziel) => ContentLineCodec.Schreibe(ziel, abschrift);

	internal static string QuoteParam(string wert20)
	{
		// An empty value gives GetString59. Otherwise every GetString174 is replaced with
		// GetString175 and the result is wrapped in GetString173 and GetString174.
		if (wert20.Length <= 0)
		{
			return StringTable.GetString59();
		}
		string behutsam = wert20.Replace(StringTable.GetString174(), StringTable.GetString175(), StringComparison.Ordinal);
		return StringTable.GetString173() + behutsam + StringTable.GetString174();
	}

	internal static string EscapeText(string wert)
	{
		if (wert.Length <= 0)
		{
			return StringTable.GetString59();
		}
		return StringTable.GetString173() + wert.Replace(StringTable.GetString174(), StringTable.GetString175(), StringComparison.Ordinal) + StringTable.GetString174();
	}

	internal static string FormatUtcCompact(DateTime datum)
	{
		// Formats the value as it is given, with no time zone conversion.
		return datum.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture);
	}

	/// <summary>Schneidet den Block einer Komponente (von ihrem BEGIN bis zu ihrem letzten END) aus einem Text.</summary>
	internal static string ExtractBlock(string termin, string vareneingang)
	{
		// The slice runs from the first opening marker to the last closing marker, plus the
		// component name's length plus 6. A name of six characters therefore ends the slice 12
		// characters after the last marker's position. If either marker is missing, the result is
		// GetString59.
		int an = termin.IndexOf(StringTable.GetString158() + vareneingang + StringTable.GetString117(), StringComparison.Ordinal);
		int bis = termin.LastIndexOf(StringTable.GetString161() + vareneingang + StringTable.GetString117(), StringComparison.Ordinal);
		return an >= 0 && bis >= an ? termin[an..(bis + vareneingang.Length + 6)] : StringTable.GetString59();
	}

	internal static string FormatUtc(DateTime attribut)
	{
		// Every input is treated as local time, whatever its Kind, before it is converted to UTC.
		DateTime normiert = DateTime.SpecifyKind(attribut, DateTimeKind.Local);
		normiert = normiert.ToUniversalTime();
		string betont = normiert.ToString(StringTable.GetString93(), CultureInfo.InvariantCulture);
		return betont;
	}

	private static ContentLine? ErsteEigenschaft(List<ContentLine> eigenschaften, string name)
	{
		// Returns the first line whose name matches exactly (ordinal comparison), or null when
		// none does.
		return eigenschaften.FirstOrDefault(einzelheiten => einzelheiten.Name() == name);
	}

	/// <summary>
	/// The prefix is GetString177 for a negative span and GetString176 otherwise; the absolute span
	/// is then formatted with GetString178.
	/// </summary>
	internal static string FormatDuration(TimeSpan spanne) => (spanne < TimeSpan.Zero ? StringTable.GetString177() : StringTable.GetString176()) + spanne.Duration().ToString(StringTable.GetString178(), CultureInfo.InvariantCulture);

	#endregion

}
