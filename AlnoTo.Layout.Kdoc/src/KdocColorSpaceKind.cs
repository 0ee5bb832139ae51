namespace AlnoTo.Layout.Kdoc;

/// <summary>Die Art eines Farbraums.</summary>
public enum KdocColorSpaceKind
	{
	/// <summary>Ein Gerätefarbraum (DeviceRGB, DeviceCMYK, DeviceGray).</summary>
	Device,

	/// <summary>Der Farbraum Separation für eine Zusatzfarbe.</summary>
	Separation,

	/// <summary>Der Farbraum DeviceN für mehrere Zusatzfarben.</summary>
	DeviceN
	}
