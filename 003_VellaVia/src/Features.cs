namespace VellaVia;

/// <summary>
/// What the running edition (<see cref="Licensing.CurrentEdition"/>) unlocks, as in the
/// edition table of Settings → License.
/// </summary>
public static class Features
{
    private static bool Has(Edition needed) => Licensing.CurrentEdition >= needed;

    // ---- Pro ----
    public static bool Effects => Has(Edition.Pro);
    public static bool WallClock => Has(Edition.Pro);
    public static bool Timecode => Has(Edition.Pro);
    public static bool Dmx => Has(Edition.Pro);
    public static bool Export => Has(Edition.Pro);
    public static bool Rehearsal => Has(Edition.Pro);
    public static bool ProtectedPlayback => Has(Edition.Pro);
    public static bool RowWaveforms => Has(Edition.Pro);
    public static bool YouTube => Has(Edition.Pro);
    public static bool VideoImport => Has(Edition.Pro);

    // ---- Ultimate ----
    /// <summary>The Ultimate-only work with no flag of its own: timecode out, Script View, cue pages and tools, call sheet.</summary>
    public static bool Ultimate => Has(Edition.Ultimate);
    public static bool Surround => Has(Edition.Ultimate);
    public static bool Multichannel => Has(Edition.Ultimate);
    public static bool ShowControlOut => Has(Edition.Ultimate);
    public static bool BackupSystems => Has(Edition.Ultimate);

    /// <summary>The notice for a feature this edition doesn't have, e.g. "Effects is part of VellaVia Pro."</summary>
    public static string LockedText(string feature, Edition needed) =>
        feature + " is part of " + Licensing.EditionName(needed) + ".";
}
