namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Eine Blockfolge (XBLOCK-Aufbau) als anfragbare Liste: Jedes
/// Element wird einzeln gelesen, sein Datenblock erst dann beschafft.
/// </summary>
internal sealed class PstKette : IReadOnlyList<byte[]>
{
	private readonly PstNdb _ndb;
	private readonly List<ulong> _bids;
	private readonly byte[]?[] _bloecke;

	public PstKette(PstNdb ndb, List<ulong> bids)
	{
		_ndb = ndb;
		_bids = bids;
		// One slot per BID, null until first access.
		_bloecke = new byte[bids.Count][];
	}

	public int Count => _bids.Count;

	/// <summary>
	/// Only the first block Daten returns for a BID is kept. Concurrent first accesses may both
	/// load; either result is stored.
	/// </summary>
	public byte[] this[int index] => _bloecke[index] ??= _ndb.Daten(_bids[index])[0];

	public IEnumerator<byte[]> GetEnumerator()
	{
		for (var i = 0; i < Count; i++) yield return this[i];
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
