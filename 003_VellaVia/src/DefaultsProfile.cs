using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace VellaVia
{
    /// <summary>
    /// A set of the "New cue" defaults, captured from (and applicable to) an
    /// <see cref="AppSettings"/>. Each profile holds only the properties it was
    /// captured with, so applying it never overwrites what isn't there.
    /// </summary>
    public sealed class DefaultsProfile
    {
        /// <summary>Reflection-discovered: every public writable instance
        /// property of AppSettings named New*, so the cards' New-property
        /// set and a list's embedded profiles cannot drift apart.</summary>
        private static IEnumerable<PropertyInfo> DefaultProperties() =>
            typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.Name.StartsWith("New", StringComparison.Ordinal)
                    && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        /// <summary>
        /// Each value is stored as a JsonElement in its property's own type, so a profile can be
        /// kept, copied and saved without knowing the types. A null name becomes "".
        /// </summary>
        public static DefaultsProfile Capture(AppSettings s, string name)
        {
            var profile = new DefaultsProfile { Name = (name ?? "").Trim() };
            foreach (var p in DefaultProperties())
                profile.Values[p.Name] = JsonSerializer.SerializeToElement(p.GetValue(s), p.PropertyType);
            return profile;
        }

        /// <summary>Copy the profile's recorded defaults onto <paramref name="s"/>,
        /// leaving anything the profile doesn't mention untouched.</summary>
        public void ApplyTo(AppSettings s)
        {
            foreach (var p in DefaultProperties())
            {
                // A property the profile never recorded is skipped, leaving the value already on
                // s.
                if (Values == null || !Values.TryGetValue(p.Name, out var v)) continue;
                // Each property is set on its own. A value that no longer deserializes is logged,
                // and the rest still apply.
                try { p.SetValue(s, JsonSerializer.Deserialize(v, p.PropertyType)); }
                catch (Exception ex) { Log.Warn($"Import profile \"{Name}\": {p.Name} couldn't be read.", ex); }
            }
        }

        /// <summary>A copy of <paramref name="s"/> with this profile's defaults
        /// applied over it — props the profile doesn't mention keep the global "New cue"
        /// settings' values.</summary>
        public AppSettings Over(AppSettings s)
        {
            // ApplyTo writes to the clone, not to s.
            var applied = s.Clone();
            ApplyTo(applied);
            return applied;
        }

        /// <summary>
        /// The dictionary is new, so adding or removing entries on the copy leaves this profile's
        /// entries alone. A null Values becomes an empty one.
        /// </summary>
        public DefaultsProfile Clone() => new()
        {
            Name = Name,
            Values = new Dictionary<string, JsonElement>(Values ?? new Dictionary<string, JsonElement>()),
        };

        /// <summary>
        /// Counts below 2 show as 2, matching Passes on the cue.
        /// </summary>
        private static string ModeText(CueMode mode, int loops) => mode switch
        {
            CueMode.AutoFollow => "Play next",
            CueMode.PlayLoop => $"Loop ×{Math.Max(2, loops)}",
            CueMode.LoopThenNext => $"Loop ×{Math.Max(2, loops)}, then next",
            CueMode.LoopForever => "Loop forever",
            CueMode.Devamp => "Devamp",
            _ => "Play once",
        };

        /// <summary>Compact human summary for the defaults cards — what a fresh
        /// cue made with this profile would behave like.</summary>
        public string Summary()
        {
            // This is applied over a fresh AppSettings, so what the profile lacks shows as the
            // built-in defaults, not the current global ones. The result reads like "Loop ×3, then
            // next, 2 s wait · stop previous · fades 0.5/1 s".
            var s = Over(new AppSettings());
            var parts = new List<string>
            {
                // A wait belongs to the whole-piece modes only — the one-shot and the
                // loop forever have nothing to wait after.
                ModeText(s.NewMode, s.NewLoopCount) + (s.NewPostWaitSec > 0 && (s.NewMode == CueMode.AutoFollow || s.NewMode == CueMode.LoopThenNext) ? $", {s.NewPostWaitSec:0.##} s wait" : ""),
            };

            // Same cascade the cue itself runs.
            if (s.NewStopAllOthers) parts.Add("stop all");
            else if (s.NewStopPrevious) parts.Add("stop previous");
            if (s.NewStartNext) parts.Add("start next");
            if (s.NewDuckOthers) parts.Add($"duck {s.NewDuckPercent:0}%");
            if (s.NewFadeInSec > 0 || s.NewFadeOutSec > 0) parts.Add($"fades {s.NewFadeInSec:0.##}/{s.NewFadeOutSec:0.##} s");
            // Levels within 0.05 dB of 0 are left out. The rest carry a sign: 3 gives "+3 dB" and
            // -2.5 gives "-2.5 dB".
            if (Math.Abs(s.NewVolumeDb) > 0.05) parts.Add($"{s.NewVolumeDb:+0.#;-0.#} dB");
            return string.Join(" · ", parts);
        }

        public string Name { get; set; } = "";

        /// <summary>The defaults, by property name — only the properties captured
        /// (or hand-edited in) this profile.</summary>
        public Dictionary<string, JsonElement> Values { get; set; } = new();
    }
}
