using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>Show-control messages remembered for reuse: what they do, where they go, and
/// the message itself. Each message is kept once, however many cues use it. Messages that
/// were not saved drop out once they fall behind the most recently used ones.</summary>
public static class ShowControlLibrary
{
    /// <summary>How many recently-used messages are kept; saved ones are kept regardless.</summary>
    public const int RecentKept = 40;

    private static List<ShowControlLibraryItem> Items
    {
        // Every member reads and writes the settings' own list, so changes persist with the
        // settings; the list is created on first use when the settings hold none.
        get => AppSettings.Current.ShowControlLibrary ??= new List<ShowControlLibraryItem>();
    }

    /// <summary>Records messages the show actually sent, bumping the use count and keeping the
    /// list's most recently used messages.</summary>
    public static void RecordUse(IEnumerable<CueSend>? sends, IEnumerable<CueDmx>? dmx)
    {
        DateTime now = DateTime.UtcNow;
        // Null entries and blank messages or channel lists are skipped. A call with nothing usable
        // returns before trimming.
        var used = (sends ?? [])
            .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Message))
            .Select(ShowControlLibraryItem.From)
            .Concat((dmx ?? [])
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Channels))
                .Select(ShowControlLibraryItem.From))
            .ToList();
        if (used.Count == 0) return;

        foreach (ShowControlLibraryItem item in used)
        {
            // A message repeated within one call matches the entry added earlier in the loop, so
            // it bumps that entry's count instead of adding a duplicate.
            ShowControlLibraryItem have = Items.FirstOrDefault(x => x.Same(item));
            if (have == null)
            {
                item.Uses = 1;
                item.LastUsedUtc = now;
                Items.Add(item);
            }
            else
            {
                have.Uses++;
                have.LastUsedUtc = now;
            }
        }
        Trim();
    }

    /// <summary>Keeps a message under a name, for reuse in any cue.</summary>
    public static void Save(ShowControlLibraryItem item, string name)
    {
        ShowControlLibraryItem have = Items.FirstOrDefault(x => x.Same(item));
        if (have == null)
        {
            // A clone is stored rather than the caller's object. Its use count is left as it was.
            have = item.Clone();
            have.LastUsedUtc = DateTime.UtcNow;
            Items.Add(have);
        }
        have.Saved = true;
        // A null name is stored as an empty name.
        have.Name = (name ?? "").Trim();
    }

    /// <summary>The messages a picker should offer, saved ones first. Pass a transport ("osc",
    /// "midi" or "dmx") to see only those.</summary>
    public static List<ShowControlLibraryItem> Offer(string? kind)
    {
        var matches = Items.Where(x => kind == null || string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase)).ToList();
        // Saved messages are sorted by name. Unsaved ones follow by use count, and ties go to the
        // most recent.
        return matches.Where(x => x.Saved).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Concat(matches.Where(x => !x.Saved).OrderByDescending(x => x.Uses).ThenByDescending(x => x.LastUsedUtc))
            .ToList();
    }

    /// <summary>Every message in the library, saved ones first as in <see cref="Offer"/>.</summary>
    public static List<ShowControlLibraryItem> All() => Offer(null);

    /// <summary>Forgets one message.</summary>
    public static void Remove(ShowControlLibraryItem item)
        => Items.RemoveAll(x => ReferenceEquals(x, item) || x.Same(item));

    /// <summary>Forgets every message that was never kept, leaving the saved ones.</summary>
    public static void ClearRecent() => Items.RemoveAll(x => !x.Saved);

    /// <summary>Puts a whole library in place, for a restore from a backup.</summary>
    public static void ReplaceAll(IEnumerable<ShowControlLibraryItem> items)
    {
        // This assigns a new list, so anything holding the old list keeps the old contents.
        AppSettings.Current.ShowControlLibrary = (items ?? [])
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Message))
            .Select(x => x.Clone())
            .ToList();
        Trim();
    }

    /// <summary>Forgets the least recently used messages beyond <see cref="RecentKept"/>,
    /// saved ones not counted.</summary>
    private static void Trim()
    {
        // ToList snapshots the order before removing. For example, 45 unsaved messages lose the 5
        // least recently used, while saved ones are never dropped here.
        foreach (ShowControlLibraryItem drop in Items.Where(x => !x.Saved).OrderByDescending(x => x.LastUsedUtc).ToList().Skip(RecentKept))
            Items.Remove(drop);
    }
}

/// <summary>A show-control message placed at a point in time.</summary>
public sealed class ShowControlMark
{
    public double TimeSec;
    public object? Tag;

    /// <summary>The display title of a transport kind.</summary>
    public static string KindTitle(string kind)
    {
        if (string.Equals(kind, "midi", StringComparison.OrdinalIgnoreCase)) return "MIDI";
        if (string.Equals(kind, "dmx", StringComparison.OrdinalIgnoreCase)) return "DMX";
        // Any other kind, null included, is shown as OSC.
        return "OSC";
    }

    public string Kind = "osc";
    public string Label = "";
    public bool Enabled = true;
}
