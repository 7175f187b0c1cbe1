namespace VellaVia;

/// <summary>What an app's About says about its copy: its edition, licensee and dates.
/// Expiry is computed on read from <see cref="Expires"/>, not stored.</summary>
public sealed class LicenseInfo
	{
	public Edition Level { get; set; }
	public string Licensee { get; set; } = "";
	public DateTime Issued { get; set; } = DateTime.Today;
	public DateTime? Expires { get; set; }
	/// <summary>
	/// Compared by date only, so a copy stays valid through its whole expiry day. No expiry date
	/// means it never expires.
	/// </summary>
	public bool IsExpired => Expires.HasValue && DateTime.Today > Expires.Value.Date;
	}
