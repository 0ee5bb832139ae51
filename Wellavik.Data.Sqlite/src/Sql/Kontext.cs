namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Der Aufrufkontext einer Anweisung.</summary>
internal sealed class Kontext
{
	/// <summary>Die gebundenen Parameterwerte.</summary>
	internal Wellavik.Data.Sqlite.Schema.Wert[] Parameter
	{ get;
		// Starts empty, so a statement without bound values reads every parameter as NULL.
		set;
	}
	= System.Array.Empty<Wellavik.Data.Sqlite.Schema.Wert>();

	/// <summary>Die Werte der Aggregate.</summary>
	internal Wellavik.Data.Sqlite.Schema.Wert[] Aggregatwerte
	{ get;
		set;
	} = System.Array.Empty<Wellavik.Data.Sqlite.Schema.Wert>();

	/// <summary>Ein Schnappschuss von Werten.</summary>
	internal Wellavik.Data.Sqlite.Schema.Wert[] Schnappschuss {
		get;
		set;
	}

	/// <summary>Das Abbruchsignal der Anweisung.</summary>
	internal Abbruchsignal Abbruch {
		get;
		set;
	}
}

/// <summary>Das Abbruch-Signal.</summary>
internal sealed class Abbruchsignal
{
	/// <summary>Wurde abgebrochen?</summary>
	private volatile bool _gebrochen;

	/// <summary>Das Abbruchtoken.</summary>
	internal System.Threading.CancellationToken Token
	{
		get;
		init;
	}

	/// <summary>Bricht die Anweisung ab.</summary>
	internal void Brich()
	{
		// Volatile so a call to Brich from another thread is seen by Pruefe.
		this._gebrochen = true;
	}

	/// <summary>Wirft, wenn die Anweisung abgebrochen wurde.</summary>
	internal void Pruefe()
	{
		// The token is checked first, so an external cancellation surfaces as its own exception
		// before the code-9 error.
		this.Token.ThrowIfCancellationRequested();
		if (this._gebrochen)
			{
				throw new SqliteException("Die Anweisung wurde abgebrochen.", Sqlitecode.Interrupt);
			}
	}
}
