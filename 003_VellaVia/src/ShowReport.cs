/*
 * Builds a PDF cue-list report from a PlaylistDocument through PdfWriter. Write draws a title band
 * and an overview box, then a compact table of every cue grouped by cue page, then a detailed card
 * for each cue and, if there are any, for each quick hit on later pages. The overview and the
 * cards both go through Fields, which lays label/value entries out two per row. CueFields picks
 * which settings a card shows, and AddOthers appends any other serialized settings that differ
 * from a new instance. All drawing advances the writer's shared Y cursor, so the order of calls is
 * the order on the page. Small formatters at the end turn seconds, decibels, pan and byte counts
 * into invariant-culture text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace VellaVia;

/// <summary>
/// A "cue list" report of the whole show: every cue in order with its playback
/// parameters, plus the quick-hit buttons on their pages. Same file the editor
/// saves, so the numbers are the show's own.
/// </summary>
public static class ShowReport
{
    /// <summary>
    /// For example, "My Show" gives "My Show - Cue List Report.pdf", and an empty or fully stripped
    /// name gives "Show - Cue List Report.pdf".
    /// </summary>
    public static string FileNameFor(string showName) =>
        SafeName(showName, "Show") + " - Cue List Report.pdf";

    public static string SafeName(string? name, string fallback)
    {
        // The platform's invalid file-name characters are merged with the Windows-reserved set, so
        // the result is usable as a file name whichever list the current platform reports.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        // Drops those characters and any control characters, trims, then strips trailing dots, so
        // "Act 1: Overture." becomes "Act 1 Overture".
        var safe = new string((name ?? "").Where(c => !bad.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        // Caps the name at 80 characters and trims again, because the cut can leave a trailing
        // space.
        if (safe.Length > 80) safe = safe[..80].Trim();
        // A null name, a blank name, or one made only of removed characters falls back to the
        // given default.
        return safe.Length > 0 ? safe : fallback;
    }

    /// <summary>
    /// Renders the whole report and saves it to outFile. When progress is given, it is called with
    /// the fraction of cue and quick-hit cards drawn so far, and finally with 1.
    /// </summary>
    public static void Write(PlaylistDocument doc, string? showPath, string outFile, Action<double>? progress = null)
    {
        var pdf = new PdfWriter();
        // The show name prefers the document's own name, then the show file's name without its
        // extension, then "Untitled show" for a show that has no path.
        var showName = string.IsNullOrWhiteSpace(doc.ShowName)
            ? (string.IsNullOrEmpty(showPath) ? "Untitled show" : Path.GetFileNameWithoutExtension(showPath))
            : doc.ShowName;
        pdf.FooterText = $"{showName}  ·  Cue list report  ·  {DateTime.Now:MMMM d, yyyy h:mm tt}  ·  VellaVia {BuildInfo.Version}";

        // Title band.
        pdf.FillRect(0, 0, 612, 86, PdfColor.Header);
        // The title and subtitle sit inside the 86-point band filled just above.
        pdf.DrawText(showName, pdf.Left, 44, 22, true, PdfColor.White);
        pdf.DrawText("CUE LIST REPORT", pdf.Left, 66, 9, true, PdfColor.FromRgb(120, 220, 255));
        pdf.DrawTextRight(DateTime.Now.ToString("dddd, MMMM d, yyyy  h:mm tt", CultureInfo.InvariantCulture),
            pdf.Right, 66, 9, false, PdfColor.FromRgb(200, 200, 210));
        // Moves the cursor to 16 points below the band, whatever Y the writer started at.
        pdf.Space(86 - pdf.Y + 16);

        // Null lists in the document are treated as empty, so the counts and loops below need no
        // null checks.
        var cues = doc.Cues ?? new List<CueData>();
        var hits = doc.QuickHits ?? new List<QuickHitData>();
        var pageNames = doc.CuePages?.Select(p => p.Name).ToList() ?? new List<string>();
        var hitPageNames = doc.QuickHitPages ?? new List<string>();

        // Containers are counted separately and left out of the running time, while disabled cues
        // still count toward it.
        int containers = cues.Count(c => c.IsContainer);
        double runtime = cues.Where(c => !c.IsContainer).Sum(PlaysFor);

        // Overview box.
        var overview = new List<Field>
        {
            new("Show file", string.IsNullOrEmpty(showPath) ? "(not saved yet)" : showPath, full: true),
            new("Cues", $"{cues.Count - containers}" + (containers > 0 ? $"  (in {containers} container{(containers == 1 ? "" : "s")})" : "")),
            new("Quick hits", hits.Count.ToString(CultureInfo.InvariantCulture)),
            new("Cue pages", pageNames.Count <= 1 ? "1" : $"{pageNames.Count}: " + string.Join(", ", pageNames), full: pageNames.Count > 3),
            new("Quick-hit pages", hitPageNames.Count == 0 ? "1" : $"{hitPageNames.Count}: " + string.Join(", ", hitPageNames), full: hitPageNames.Count > 3),
            new("Running time", Precise(runtime) + "  (each cue once, as trimmed)"),
            new("Transition", doc.TransitionSec > 0 ? Num(doc.TransitionSec) + " s crossfade" : "none"),
            new("Master", Db(doc.MasterDb)),
            new("DIM level", Db(doc.DimDb)),
        };
        // ScriptPath returns null when the script can't be found, and the Script row then shows
        // "(missing)" beside the stored name.
        var script = ScriptPath(doc, showPath);
        if (!string.IsNullOrWhiteSpace(doc.ScriptFile))
        {
            overview.Add(new("Script", (script ?? doc.ScriptFile) + (script == null ? "  (missing)" : ""), full: true));
            if (!string.IsNullOrWhiteSpace(doc.ScriptMasterSet)) overview.Add(new("Master notes", doc.ScriptMasterSet));
            // Lists the note sets that actually exist for the script.
            if (script != null)
            {
                // Only the note sets that ScriptMarks reports as existing for the resolved script
                // are listed.
                var sets = ScriptMarks.SetNames(script).Where(n => ScriptMarks.Exists(script, n)).ToList();
                if (sets.Count > 0) overview.Add(new("Note sets", string.Join(", ", sets)));
            }
            if (doc.ScriptHiddenPages?.Count > 0) overview.Add(new("Removed pages", string.Join(", ", doc.ScriptHiddenPages)));
        }
        Fields(pdf, overview, 0);

        // Summary table.
        Section(pdf, "CUE LIST AT A GLANCE");
        // These widths are relative: Table scales them to the content width, and here they add up
        // to 532.
        var cols = new (string Head, double Width)[]
        {
            ("#", 24), ("Cue", 150), ("Play mode", 82), ("Length", 44), ("Fades", 54), ("Level", 40), ("File", 138)
        };
        // Numbers are assigned 1-based in document order before any grouping, so a cue shows the
        // same number in the table and on its card even when page grouping reorders cues.
        int number = 0;
        var numbers = new Dictionary<CueData, int>();
        foreach (var c in cues) { number++; numbers[c] = number; }

        // With one page or none, GroupByPage yields a single unnamed group, so no page subheading
        // is drawn.
        foreach (var group in GroupByPage(cues, pageNames))
        {
            if (group.Name != null) SubHeading(pdf, "PAGE: " + group.Name);
            // Container rows leave the playback columns blank and are drawn bold. Nested cues are
            // indented in the Cue column, and disabled cues are greyed.
            var rows = group.Items.Select(c => new TableRow
            {
                Cells = new[]
                {
                    numbers[c].ToString(CultureInfo.InvariantCulture),
                    (c.IsContainer ? "[CONTAINER] " : "") + Name(c) + (c.Disabled ? "  (disabled)" : ""),
                    c.IsContainer ? "" : ModeText(c),
                    c.IsContainer ? "" : Precise(PlaysFor(c)),
                    c.IsContainer || (c.FadeInSec <= 0 && c.FadeOutSec <= 0) ? "" : Num(c.FadeInSec) + " / " + Num(c.FadeOutSec),
                    c.IsContainer ? "" : Db(c.VolumeDb),
                    FileLabel(c),
                },
                Indent = c.Nested,
                Strong = c.IsContainer,
                Dim = c.Disabled,
            }).ToList();
            Table(pdf, cols, rows);
        }

        // Detailed pages.
        pdf.NewPage();
        Section(pdf, "CUES IN DETAIL");
        // total is at least 1, so the progress fraction never divides by zero for an empty show.
        // Cues and quick hits share one running count.
        int done = 0, total = Math.Max(1, cues.Count + hits.Count);
        foreach (var group in GroupByPage(cues, pageNames))
        {
            if (group.Name != null) SubHeading(pdf, "PAGE: " + group.Name);
            foreach (var c in group.Items)
            {
                Card(pdf, c, numbers[c].ToString(CultureInfo.InvariantCulture), showPath);
                done++;
                progress?.Invoke((double)done / total);
            }
        }
        if (cues.Count == 0) pdf.Text("No cues.", 10, color: PdfColor.Grey);

        if (hits.Count > 0)
        {
            pdf.NewPage();
            Section(pdf, "QUICK HITS");
            // Quick hits are grouped by page index in ascending order. An index outside the named
            // pages is labelled "Page N" using its 1-based number.
            var byPage = hits.GroupBy(h => h.Page).OrderBy(g => g.Key).ToList();
            foreach (var g in byPage)
            {
                string pageName = g.Key >= 0 && g.Key < hitPageNames.Count ? hitPageNames[g.Key] : $"Page {g.Key + 1}";
                // The page heading is skipped only when there is a single group and at most one
                // page name.
                if (byPage.Count > 1 || hitPageNames.Count > 1) SubHeading(pdf, "PAGE: " + pageName);
                int index = 0;
                // Within a page, hits are ordered by row, then column, and numbered H1, H2 and so
                // on, starting afresh on each page.
                foreach (var h in g.OrderBy(x => x.GridY).ThenBy(x => x.GridX))
                {
                    index++;
                    // The hit is passed both as the cue and as the hit, so its button position and
                    // look are added to the card.
                    Card(pdf, h, "H" + index, showPath, h);
                    done++;
                    progress?.Invoke((double)done / total);
                }
            }
        }

        // Reports completion even when there were no cues or hits to count.
        progress?.Invoke(1);
        pdf.Save(outFile);
    }

    /// <summary>
    /// Draws one cue as a tinted header strip followed by its field grid. A nested cue is shifted
    /// right by 16 points in both the strip and the fields.
    /// </summary>
    private static void Card(PdfWriter w, CueData c, string number, string? showPath, QuickHitData? hit = null)
    {
        double indent = c.Nested ? 16 : 0;
        w.Need(70);
        w.Space(4);
        double y = w.Y, left = w.Left + indent;

        // Header strip with the cue number.
        w.FillRect(left, y, w.ContentW - indent, 20, c.IsContainer ? PdfColor.FromRgb(255, 240, 205) : PdfColor.Band);
        // A 3-point bar on the strip's left edge is grey for disabled cues, amber for containers,
        // and the accent color otherwise.
        w.FillRect(left, y, 3, 20, c.Disabled ? PdfColor.Grey : (c.IsContainer ? PdfColor.Amber : PdfColor.Accent));
        w.DrawText(number, left + 8, y + 14, 10, true);
        // The name starts at least 26 points after the number, and further for wider numbers such
        // as "H12".
        double nameLeft = left + 8 + Math.Max(26, PdfWriter.Measure(number, 10, true) + 10);
        // The right-hand status is the first that applies of container, disabled and empty cue;
        // otherwise it shows the play length.
        string status = c.IsContainer ? "CONTAINER" : c.Disabled ? "DISABLED" : IsEmptyCue(c) ? "EMPTY CUE" : Precise(PlaysFor(c));
        double statusWidth = PdfWriter.Measure(status, 9, true);
        // The title gets the width left between the name start and the status plus margins. Only
        // the first wrapped line is drawn, so the strip stays one line tall.
        string title = PdfWriter.Wrap(Name(c), 10.5, true, w.Right - 10 - statusWidth - 12 - nameLeft).FirstOrDefault() ?? "";
        w.DrawText(title, nameLeft, y + 14, 10.5, true);
        w.DrawTextRight(status, w.Right - 8, y + 14, 9, true, c.Disabled ? PdfColor.Red : (c.IsContainer ? PdfColor.Amber : PdfColor.Grey));
        // Advancing 24 points leaves 4 points of space below the 20-point strip.
        w.Space(24);

        Fields(w, CueFields(c, hit), indent);
        w.Space(4);
    }

    /// <summary>
    /// Builds a card's fields in a fixed order and then hands the rest to AddOthers.
    /// </summary>
    private static List<Field> CueFields(CueData c, QuickHitData? hit)
    {
        var f = new List<Field>();

        // Anything the structured list below doesn't cover is still carried
        // in the file, so it gets written out under "Other settings".
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Name", "FilePath", "RelativePath", "StartSec", "EndSec", "FadeInSec", "FadeOutSec",
            "VolumeDb", "Pan", "Output", "FileSize", "FileTimeUtc", "FileLengthSec",
            "Mode", "LoopCount", "StopAllOthers", "StopPrevious", "StartNext",
            "StartNextDelaySec", "DuckOthers", "DuckPercent", "DuckHits", "PostWaitSec",
            "GoLockSec", "EmptyDurationSec", "Disabled", "Triggers", "Notes", "CuePage",
            "IsContainer", "Nested", "Collapsed", "TcOutOn", "TcOutStart", "TcOutEnd",
            "YouTubeUrl", "YouTubeDurationSec", "VolumeEnvelope", "VolumeEnvelopeOn",
            "PanEnvelope", "PanEnvelopeOn", "Effects", "Sends", "DmxSends", "CueId",
            "Page", "GridX", "GridY", "GridW", "GridH", "BackColor", "TextColor", "TextSize",
        };

        // Containers get only their notes, a fixed line about nesting, and any other changed
        // settings.
        if (c.IsContainer)
        {
            if (!string.IsNullOrWhiteSpace(c.Notes)) f.Add(new("Notes", c.Notes.Trim(), full: true));
            f.Add(new("Contains", "the cues indented below it"));
            AddOthers(f, c, handled);
            return f;
        }

        // The source is shown as exactly one of a YouTube link, an empty cue, or a file. A YouTube
        // URL wins even when a file path is also set.
        if (!string.IsNullOrWhiteSpace(c.YouTubeUrl))
        {
            f.Add(new("YouTube", c.YouTubeUrl, full: true));
            if (c.YouTubeDurationSec > 0) f.Add(new("Video length", Precise(c.YouTubeDurationSec)));
        }
        else if (IsEmptyCue(c))
        {
            f.Add(new("Type", "Empty cue (no audio), " + Precise(c.EmptyDurationSec) + " long"));
        }
        else
        {
            f.Add(new("File", FileName(c.FilePath), full: true));
            f.Add(new("Full path", c.FilePath ?? "", full: true));
            if (!string.IsNullOrWhiteSpace(c.RelativePath)) f.Add(new("Next to the show", c.RelativePath, full: true));
            if (c.FileLengthSec > 0) f.Add(new("File length", Precise(c.FileLengthSec)));
            if (c.FileSize > 0) f.Add(new("File size", Bytes(c.FileSize)));
        }

        if (!IsEmptyCue(c) || !string.IsNullOrWhiteSpace(c.YouTubeUrl))
        {
            // An end point at or before the start point means the cue plays to the end of its
            // source. For example, IN 5 and OUT 0 on a 60 s file shows "end of file" and plays for
            // 55 s.
            string trim = c.EndSec > c.StartSec ? Precise(c.EndSec) : "end of file";
            f.Add(new("Trim", "IN " + Precise(c.StartSec) + "   OUT " + trim));
            f.Add(new("Plays for", Precise(PlaysFor(c))));
        }
        f.Add(new("Fade in / out", Num(c.FadeInSec) + " s / " + Num(c.FadeOutSec) + " s"));
        f.Add(new("Volume", Db(c.VolumeDb)));
        f.Add(new("Pan", PanText(c.Pan)));
        // Output is listed only when routing is set and isn't the default.
        if (c.Output != null && !c.Output.IsDefault) f.Add(new("Output", RoutingText(c.Output)));
        f.Add(new("Play mode", ModeText(c)));
        // Post-wait is shown only for modes that go on to another cue. A negative value is shown
        // as a pre-wait of the same size, so -1.5 reads "Pre-wait 1.5 s (next cue starts before
        // the end)".
        if (c.Mode == CueMode.AutoFollow || c.Mode == CueMode.LoopThenNext || c.Mode == CueMode.Devamp)
        {
            f.Add(new(c.PostWaitSec < 0 ? "Pre-wait" : "Post-wait",
                Num(Math.Abs(c.PostWaitSec)) + " s" + (c.PostWaitSec < 0 ? " (next cue starts before the end)" : "")));
        }

        // Start-time actions are joined with semicolons, and the field takes a full row only when
        // there is more than one.
        var starts = new List<string>();
        if (c.StopAllOthers) starts.Add("stops all other cues");
        if (c.StopPrevious) starts.Add("stops the previous cue");
        if (c.StartNext) starts.Add("starts the next cue as well" + (c.StartNextDelaySec > 0 ? " after " + Num(c.StartNextDelaySec) + " s" : ""));
        if (c.DuckOthers) starts.Add("ducks other cues to " + Num(c.DuckPercent) + "%" + (c.DuckHits ? " (quick hits too)" : ""));
        f.Add(new("When it starts", starts.Count == 0 ? "nothing else changes" : string.Join("; ", starts), full: starts.Count > 1));
        if (c.GoLockSec > 0) f.Add(new("GO lock", Num(c.GoLockSec) + " s"));
        if (c.Disabled) f.Add(new("Disabled", "yes (skipped, doesn't play)"));

        var triggers = TriggerText(c.Triggers);
        if (triggers.Count > 0) f.Add(new("Triggers", string.Join("\n", triggers), full: true));

        // Keyframes are listed even when the envelope is switched off, with "(off)" added to the
        // label.
        if (c.VolumeEnvelope is { Length: > 0 })
            f.Add(new("Volume keyframes" + (c.VolumeEnvelopeOn ? "" : " (off)"),
                string.Join(",  ", c.VolumeEnvelope.Select(p => Precise(p.TimeSec) + " " + Db(p.Value))), full: true));
        if (c.PanEnvelope is { Length: > 0 })
            f.Add(new("Pan keyframes" + (c.PanEnvelopeOn ? "" : " (off)"),
                string.Join(",  ", c.PanEnvelope.Select(p => Precise(p.TimeSec) + " " + PanText(p.Value))), full: true));

        var fx = EffectsText(c.Effects);
        if (fx.Count > 0) f.Add(new("Effects", string.Join("\n", fx), full: true));

        // Null entries are skipped. OSC/MIDI sends come first, then DMX sends, one per line.
        var sends = (c.Sends ?? new()).Where(s => s != null).Select(SendText).ToList();
        sends.AddRange((c.DmxSends ?? new()).Where(d => d != null).Select(DmxText));
        if (sends.Count > 0) f.Add(new("Show control out", string.Join("\n", sends), full: true));
        if (c.TcOutOn) f.Add(new("Timecode out", "from " + c.TcOutStart + (string.IsNullOrWhiteSpace(c.TcOutEnd) ? "" : " to " + c.TcOutEnd)));

        if (hit != null)
        {
            // Grid position is stored 0-based and shown 1-based. A width or height below 1 is
            // shown as 1 cell.
            f.Add(new("Button", $"column {hit.GridX + 1}, row {hit.GridY + 1}, {Math.Max(1, hit.GridW)} × {Math.Max(1, hit.GridH)} cells"));
            var look = new List<string>();
            if (!string.IsNullOrWhiteSpace(hit.BackColor)) look.Add("color " + hit.BackColor);
            if (!string.IsNullOrWhiteSpace(hit.TextColor)) look.Add("text " + hit.TextColor);
            if (hit.TextSize > 0) look.Add("text size " + hit.TextSize.ToString("0.#", CultureInfo.InvariantCulture));
            if (look.Count > 0) f.Add(new("Look", string.Join(", ", look)));
        }
        // Notes come last before the catch-all, so they follow all the structured settings.
        if (!string.IsNullOrWhiteSpace(c.Notes)) f.Add(new("Notes", c.Notes.Trim(), full: true));

        AddOthers(f, c, handled);
        return f;
    }

    /// <summary>
    /// Writes every setting on the cue that differs from a freshly created cue
    /// and that nothing above already wrote, so new features appear in the
    /// report without this file needing to know about them.
    /// </summary>
    private static void AddOthers(List<Field> f, CueData c, HashSet<string> handled)
    {
        try
        {
            // The cue is serialized by its runtime type, so properties added by a subtype such as
            // a quick hit are included. It is then compared with a freshly constructed instance of
            // that same type.
            var json = JsonSerializer.SerializeToNode(c, c.GetType()) as JsonObject;
            // Activator.CreateInstance throws when the type has no parameterless constructor, and
            // the catch below then leaves the field out.
            var fresh = JsonSerializer.SerializeToNode(Activator.CreateInstance(c.GetType()), c.GetType()) as JsonObject;
            if (json == null) return;
            var lines = new List<string>();
            foreach (var prop in json)
            {
                if (handled.Contains(prop.Key)) continue;
                string now = prop.Value?.ToJsonString() ?? "null";
                // If the property is missing from the fresh instance, or the fresh instance didn't
                // serialize to an object, the value is compared against "null", so any non-null
                // value gets listed.
                string before = fresh != null && fresh.TryGetPropertyValue(prop.Key, out var node) ? (node?.ToJsonString() ?? "null") : "null";
                // Values are compared as JSON text. Quotes are stripped from strings and the key
                // is turned into words, so a changed "AutoStart" would read "Auto start: true".
                if (now != before) lines.Add(Words(prop.Key) + ": " + now.Trim('"'));
            }
            if (lines.Count > 0) f.Add(new("Other settings", string.Join("\n", lines), full: true));
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// Produces one line per enabled trigger source, in a fixed order. A null trigger set yields no
    /// lines.
    /// </summary>
    private static List<string> TriggerText(CueTriggers? t)
    {
        var lines = new List<string>();
        if (t == null) return lines;
        if (t.KeyEnabled) lines.Add("Key " + KeyText.Describe(t.Key) + " " + Act(t.KeyAction));
        // A MIDI channel of 0 or less is shown as "any".
        if (t.MidiEnabled) lines.Add($"MIDI note {t.MidiNote} ({MidiNames.NoteName(t.MidiNote)}), channel {(t.MidiChannel <= 0 ? "any" : t.MidiChannel.ToString(CultureInfo.InvariantCulture))}, {Act(t.MidiAction)}");
        if (t.ClockEnabled) lines.Add("Time of day " + t.ClockTime + " " + Act(t.ClockAction));
        if (t.TimecodeEnabled) lines.Add("Timecode " + t.Timecode + " " + Act(t.TimecodeAction) + (t.TimecodeLoopback ? " (also from VellaVia's own timecode)" : ""));
        if (t.OscEnabled) lines.Add("OSC " + t.OscAddress + " " + Act(t.OscAction));
        if (t.DmxEnabled) lines.Add($"DMX channel {t.DmxChannel} {Act(t.DmxAction)}" + (t.DmxStopOnRelease ? ", stops when released" : ""));
        return lines;
        // Any action other than Stop or Start is described as a panic fade-out.
        string Act(TriggerAction a) => a switch
        {
            TriggerAction.Stop => "stops it",
            TriggerAction.Start => "starts it",
            _ => "fades it out (panic)",
        };
    }

    private static List<string> EffectsText(CueEffects? fx)
    {
        var lines = new List<string>();
        if (fx == null) return lines;
        try
        {
            // Repair runs on the effects before they are read. An exception anywhere in this block
            // drops all effect lines, including any already built.
            fx.Repair();
            foreach (var e in fx.All)
            {
                var automation = e.Automation ?? Array.Empty<EffectToggle>();
                // An effect that is off and has no automation is left out. One that is off but
                // automated is listed with "(off at the start)".
                if (!e.Enabled && automation.Length == 0) continue;
                // Each parameter is formatted by its own formatter from the value its getter
                // returns.
                var names = e.Parameters.Select(p => p.Label + " " + p.Format(p.Getter()));
                string line = e.Title + (e.Enabled ? "" : " (off at the start)") + ": " + string.Join(", ", names);
                if (automation.Length > 0)
                    line += "; switches " + string.Join(", ", automation.Select(a => (a.IsOn ? "on" : "off") + " at " + Precise(a.TimeSec)));
                lines.Add(line);
            }
            // The bypass warning goes first, and only when there is at least one effect line for
            // it to apply to.
            if (lines.Count > 0 && fx.BypassAll) lines.Insert(0, "BYPASS ALL is on (the effects are set but not heard)");
        }
        catch
        {
            // Effects we can't read are left out rather than fail the report.
        }
        return lines;
    }

    private static string SendText(CueSend s)
    {
        string proto = s.IsMidi ? "MIDI" : "OSC";
        // A fixed time (AtSec) takes precedence over start/stop timing, and the delay is appended
        // only to start/stop timing.
        string when = s.AtSec != null ? "at " + Precise(s.AtSec.Value) : (s.OnStop ? "when it stops" : "when it starts") + (s.DelaySec > 0 ? " + " + Num(s.DelaySec) + " s" : "");
        // A blank target is reported as the default destination for the send's protocol.
        string where = string.IsNullOrWhiteSpace(s.Target) ? (s.IsMidi ? "default MIDI output" : "default destination") : s.Target;
        return $"{proto} {when} to {where}: {s.Message}" + (s.Enabled ? "" : "  (switched off)");
    }

    private static string DmxText(CueDmx d)
    {
        // As with sends, a fixed time wins over start/stop timing. The fade time is appended only
        // when it is positive.
        string when = d.AtSec != null ? "at " + Precise(d.AtSec.Value) : (d.OnStop ? "when it stops" : "when it starts");
        return $"DMX {when}: channels {d.Channels} to {d.Level}" + (d.FadeSec > 0 ? " over " + Num(d.FadeSec) + " s" : "") + (d.Enabled ? "" : "  (switched off)");
    }

    /// <summary>
    /// Channels are stored 0-based and shown 1-based. The fallback case is a stereo pair, so
    /// Channel 2 reads "outputs 3/4".
    /// </summary>
    private static string RoutingText(CueRouting r) => r.Mode switch
    {
        RoutingMode.SingleOutput => $"output {r.Channel + 1} (mono)",
        RoutingMode.Panner => $"surround panner: across {Num(r.X)}, front/back {Num(r.Y)}, width {Num(r.Width)}, LFE {Num(r.LfeLevel)}, center speaker {(r.UseCenter ? "on" : "off")}",
        RoutingMode.Native => "as recorded (each channel to its own speaker)",
        _ => $"outputs {r.Channel + 1}/{r.Channel + 2}",
    };

    /// <summary>Lays out label/value pairs two to a row (full-width values take a whole row).</summary>
    private static void Fields(PdfWriter w, List<Field> fields, double indent)
    {
        // Each column gives its label 88 points on the left and wraps the value in the rest, and
        // the two columns are 12 points apart.
        double x = w.Left + indent + 8;
        double width = w.Right - x;
        double colWidth = (width - 12) / 2;
        for (int i = 0; i < fields.Count; i++)
        {
            var a = fields[i];
            Field? b = null;
            // A field pairs with the next only when neither is full-width. For [A, B full, C, D],
            // A stands alone, B takes the whole row, and C and D share a row.
            if (!a.Full && i + 1 < fields.Count && !fields[i + 1].Full) b = fields[i + 1];

            // Only a full-width field wraps across the whole width. A half field left without a
            // partner still wraps to half width.
            double valueWidthA = b == null && a.Full ? width - 88 : colWidth - 88;
            var la = PdfWriter.Wrap(a.Value, 8.5, false, valueWidthA);
            var lb = b == null ? new List<string>() : PdfWriter.Wrap(b.Value, 8.5, false, colWidth - 88);
            // A pair uses as many lines as its longer value, and the labels appear only on the
            // first line.
            int rows = Math.Max(la.Count, lb.Count);
            for (int row = 0; row < rows; row++)
            {
                // Room is requested for each line rather than for the whole field.
                w.Need(11.05);
                double y = w.Y + 8.5;
                if (row == 0)
                {
                    w.DrawText(a.Label, x, y, 8, true, PdfColor.Grey);
                    if (b != null) w.DrawText(b.Label, x + colWidth + 12, y, 8, true, PdfColor.Grey);
                }
                if (row < la.Count) w.DrawText(la[row], x + 88, y, 8.5, false);
                if (b != null && row < lb.Count) w.DrawText(lb[row], x + colWidth + 12 + 88, y, 8.5, false);
                w.Space(11.05);
            }
            w.Space(1.5);
            // Skips the partner field that was drawn on this row.
            if (b != null) i++;
        }
    }

    private static void Section(PdfWriter w, string title)
    {
        // Asks for 60 points of room, more than the title and rule use, so the heading comes with
        // space for what follows it.
        w.Need(60);
        w.Space(8);
        w.Text(title, 13, true, PdfColor.Header);
        w.Line(w.Left, w.Y + 1, w.Right, w.Y + 1, PdfColor.Accent, 1.2);
        w.Space(8);
    }

    private static void SubHeading(PdfWriter w, string title)
    {
        // Like Section but smaller, asking for 50 points before the page heading.
        w.Need(50);
        w.Space(6);
        w.Text(title, 10.5, true, PdfColor.Accent);
        w.Space(2);
    }

    private static void Table(PdfWriter w, (string Head, double Width)[] columns, List<TableRow> rows)
    {
        // Column widths are scaled in proportion so together they fill the content width exactly.
        double scale = w.ContentW / columns.Sum(c => c.Width);
        var widths = columns.Select(c => c.Width * scale).ToArray();

        void Head()
        {
            w.FillRect(w.Left, w.Y, w.ContentW, 15, PdfColor.Header);
            double x = w.Left;
            for (int i = 0; i < columns.Length; i++)
            {
                w.DrawText(columns[i].Head.ToUpperInvariant(), x + 4, w.Y + 10.5, 7, true, PdfColor.White);
                x += widths[i];
            }
            w.Space(16);
        }
        w.Need(40);
        Head();

        bool shaded = false;
        foreach (var row in rows)
        {
            var cellLines = new List<List<string>>();
            for (int i = 0; i < columns.Length; i++)
            {
                // Missing or null cells print as empty.
                string cell = i < row.Cells.Length ? row.Cells[i] ?? "" : "";
                // Indented rows move only the Cue column in, by 10 points.
                double pad = (i == 1 && row.Indent) ? 10 : 0;
                // Each cell is capped at four wrapped lines.
                cellLines.Add(PdfWriter.Wrap(cell, 8, row.Strong, widths[i] - 8 - pad).Take(4).ToList());
            }
            // Row height fits the tallest cell at 10.4 points a line plus 4, so a three-line cell
            // gives a 35.2-point row.
            double height = cellLines.Max(l => l.Count) * 10.4 + 4;
            // A row that doesn't fit starts a new page and redraws the column header there.
            if (w.Room < height) { w.NewPage(); Head(); }

            // Rows alternate shading, with the first row of each table unshaded, and the
            // alternation carries on across page breaks.
            if (shaded) w.FillRect(w.Left, w.Y, w.ContentW, height, PdfColor.Band);
            shaded = !shaded;
            double x = w.Left;
            for (int i = 0; i < columns.Length; i++)
            {
                double pad = (i == 1 && row.Indent) ? 10 : 0;
                for (int r = 0; r < cellLines[i].Count; r++)
                    w.DrawText(cellLines[i][r], x + 4 + pad, w.Y + 2 + 8 + r * 10.4, 8, row.Strong, row.Dim ? PdfColor.Grey : PdfColor.Black);
                x += widths[i];
            }
            w.Space(height);
        }
        w.Space(6);
    }

    private sealed class TableRow { public string[] Cells = Array.Empty<string>(); public bool Indent, Strong, Dim; }
    /// <summary>
    /// Holds a page's display name (null for the single unnamed group) and its cues in document
    /// order.
    /// </summary>
    private sealed class PageGroup { public string? Name; public List<CueData> Items = new(); }

    private static List<PageGroup> GroupByPage(List<CueData> cues, List<string> pageNames)
    {
        // A show with one page name or none keeps a single unnamed group in document order.
        if (pageNames.Count <= 1) return new List<PageGroup> { new() { Name = null, Items = cues.ToList() } };
        // Negative page indexes are clamped to 0. Groups are ordered by index, an index past the
        // name list is labelled "Page N" 1-based, and cues keep document order within each group.
        return cues.GroupBy(c => Math.Max(0, c.CuePage)).OrderBy(g => g.Key)
            .Select(g => new PageGroup { Name = g.Key < pageNames.Count ? pageNames[g.Key] : $"Page {g.Key + 1}", Items = g.ToList() }).ToList();
    }

    private sealed class Field
    {
        public readonly string Label, Value;
        public readonly bool Full;
        /// <summary>
        /// Null values are stored as empty strings, so wrapping never sees null.
        /// </summary>
        public Field(string label, string value, bool full = false) { Label = label; Value = value ?? ""; Full = full; }
    }

    /// <summary>
    /// A cue counts as empty only when it has no file path, no relative path and no YouTube link.
    /// </summary>
    private static bool IsEmptyCue(CueData c) => string.IsNullOrWhiteSpace(c.FilePath) && string.IsNullOrWhiteSpace(c.RelativePath) && string.IsNullOrWhiteSpace(c.YouTubeUrl);

    private static string Name(CueData c)
    {
        if (!string.IsNullOrWhiteSpace(c.Name)) return c.Name.Trim();
        // An unnamed cue is labelled by its file name without extension, or "Empty cue" if it has
        // no source.
        return IsEmptyCue(c) ? "Empty cue" : Path.GetFileNameWithoutExtension(FileName(c.FilePath));
    }

    private static string FileLabel(CueData c)
    {
        if (c.IsContainer) return "";
        if (!string.IsNullOrWhiteSpace(c.YouTubeUrl)) return "YouTube";
        if (IsEmptyCue(c)) return "(empty cue)";
        return FileName(c.FilePath);
    }

    private static string FileName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Cuts at the last slash of either kind, so a Windows path gives its file name on any
        // platform: "C:\Show\intro.wav" gives "intro.wav".
        int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        return cut < 0 ? path : path[(cut + 1)..];
    }

    /// <summary>
    /// Containers play for 0 and empty cues for their set duration, never negative. Otherwise this
    /// is the trimmed length of the file or video: StartSec 5 with EndSec 30 gives 25, and EndSec 0
    /// on a 60 s file gives 55.
    /// </summary>
    private static double PlaysFor(CueData c)
    {
        if (c.IsContainer) return 0;
        if (IsEmptyCue(c)) return Math.Max(0, c.EmptyDurationSec);
        double length = !string.IsNullOrWhiteSpace(c.YouTubeUrl) ? c.YouTubeDurationSec : c.FileLengthSec;
        double end = c.EndSec > c.StartSec ? c.EndSec : length;
        return Math.Max(0, end - c.StartSec);
    }

    private static string ModeText(CueData c)
    {
        // Loop counts below 2 are shown as 2.
        int loops = Math.Max(2, c.LoopCount);
        // Any mode not listed here reads "Play once".
        return c.Mode switch
        {
            CueMode.AutoFollow => "Play next",
            CueMode.PlayLoop => $"Loop {loops} times",
            CueMode.LoopThenNext => $"Loop {loops} times, then next",
            CueMode.LoopForever => "Loop forever",
            CueMode.Devamp => "Devamp",
            _ => "Play once",
        };
    }

    private static string? ScriptPath(PlaylistDocument doc, string? showPath)
    {
        if (string.IsNullOrWhiteSpace(doc.ScriptFile)) return null;
        try
        {
            // Without a show path, the stored path is used only if the file exists. Otherwise
            // ResolvePath works from the stored and relative paths against the show file, and an
            // exception counts as missing.
            return string.IsNullOrEmpty(showPath)
                ? (File.Exists(doc.ScriptFile) ? doc.ScriptFile : null)
                : PlaylistDocument.ResolvePath(doc.ScriptFile, doc.ScriptRelativePath, showPath);
        }
        catch { return null; }
    }

    private static string Precise(double seconds) => TimeText.FormatPrecise(seconds);
    /// <summary>
    /// Shows up to two decimals with trailing zeros dropped, so 1.234 gives "1.23" and 2 gives "2".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// At or below -59.99 dB reads "silent", and positive levels get a plus sign, so 3 gives "+3.0
    /// dB" and -6 gives "-6.0 dB".
    /// </summary>
    private static string Db(double db) => db <= -59.99 ? "silent" : (db > 0 ? "+" : "") + db.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
    /// <summary>
    /// Within 0.005 of zero reads "center". Otherwise the side is followed by the magnitude times
    /// 100, rounded, so -0.25 gives "L 25".
    /// </summary>
    private static string PanText(double pan) => Math.Abs(pan) < 0.005 ? "center" : (pan < 0 ? "L " : "R ") + Math.Round(Math.Abs(pan) * 100).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses binary units. Under 1 MB it shows whole KB with a floor of 1, so both 500 and 1536
    /// bytes read "1 KB".
    /// </summary>
    private static string Bytes(long n) => n >= 1024L * 1024 * 1024 ? (n / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
        : n >= 1024 * 1024 ? (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : Math.Max(1, n / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
    /// <summary>
    /// Capitalizes the first letter, and puts a space before each capital that follows a
    /// non-capital, lowercasing it. "FileTimeUtc" becomes "File time utc", while a run of capitals
    /// stays together.
    /// </summary>
    private static string Words(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
            else sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
        }
        return sb.ToString();
    }
}
