namespace VellaVia;

/// <summary>
/// The platform's own wording for a key, shared by forms and by exception and log text.
/// The platform installs a describer alongside its key conversion; until one is
/// installed the wording falls back to the key's number.
/// </summary>
public static class KeyText
	{
	/// <summary>Null until the platform installs one; <see cref="Describe"/> then
	/// falls back without throwing.</summary>
	public static Func<KeyCode, string>? Describer { get; set; }

	/// <summary><see cref="KeyCode.None"/> is normalized to the empty string (not
	/// the fallback's "0"), so a caller's null-or-empty reading and its displayed
	/// wording never contradict each other.</summary>
	public static string Describe(KeyCode key)
		{
		if (key == KeyCode.None) return "";
		// Read once, so a describer swapped out between the check and the call can't turn up null.
		var describer = Describer;
		// With no describer, the key's number is shown as decimal text.
		return describer == null ? ((int)key).ToString() : describer(key);
		}
	}
