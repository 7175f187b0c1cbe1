using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VellaVia
{
    /// <summary>One switch point of an effect's automation: from <see cref="TimeSec"/> on,
    /// the effect is on or off.</summary>
    public class EffectToggle
    {
        public double TimeSec { get; set; }
        public bool IsOn { get; set; }
        public AutomationMode Mode { get; set; }
        /// <summary>IsOn as a level: 1 on, 0 off; 0.5 and up switches on.</summary>
        [JsonIgnore] public double Value { get => IsOn ? 1 : 0; set => IsOn = value >= 0.5; }

        public EffectToggle Clone() => new EffectToggle { TimeSec = TimeSec, IsOn = IsOn, Mode = Mode };
    }

    /// <summary>One parameter of an effect, described once so the popups, the
    /// AOP's rows and the effect itself all agree on the range, the unit and
    /// where the value lives, and the knob scales by it: linear between Min and
    /// Max, or logarithmic when IsLog — which a 20 Hz–20 kHz range needs.
    /// Getter/Setter are the pipeline's settings fields.</summary>
    public class EffectParameter
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double DefaultValue { get; set; }
        /// <summary>The unit, as the effect's own format string uses it — "", "%", "Hz", "dB", "ms", "s", "kHz".</summary>
        public string Unit { get; set; } = "";
        public int Decimals { get; set; }
        public bool IsLog { get; set; }
        public bool IsToggle { get; set; }
        public Func<double> Getter { get; set; }
        public Action<double> Setter { get; set; }

        /// <summary>The value as the effect writes it, in its own unit ("-2.50 dB", "800 Hz").</summary>
        public string Format(double value)
        {
            // Toggles hold 0 or 1, and anything from 0.5 up reads On.
            if (IsToggle) return value >= 0.5 ? "On" : "Off";
            var v = value;
            var unit = Unit;
            // Values of 1000 Hz and up switch to kHz and ignore Decimals: 1500 gives "1.50 kHz"
            // and 12000 gives "12.0 kHz".
            if (unit == "Hz" && Math.Abs(v) >= 1000) { v /= 1000; unit = "kHz"; return v.ToString(v >= 10 ? "0.0" : "0.00") + " " + unit; }
            // Otherwise the value is fixed to Decimals places: 100 with 0 decimals gives "100 Hz".
            return v.ToString("F" + Decimals.ToString()) + (unit.Length > 0 ? " " + unit : "");
        }
    }

    /// <summary>Shared, serializable state behind an effect's popup/AOP
    /// controls. An effect described by <see cref="Parameters"/> writes only
    /// through those setters, so every place editing the parameter routes here.</summary>
    public abstract class EffectSettings
    {
        [JsonIgnore] public abstract string Kind { get; }
        [JsonIgnore] public abstract string Title { get; }

        public bool Enabled { get; set; }
        /// <summary>
        /// Bumped by every parameter setter. It isn't saved, so it starts again at 0 after loading.
        /// </summary>
        [JsonIgnore] public int Version { get; set; }
        /// <summary>When the effect switches in: from each point's time on, that point's IsOn holds;
        /// before the first point the base <see cref="Enabled"/> flag does.</summary>
        public EffectToggle[] Automation { get; set; } = [];

        // The effect's parameter surface, built once from BuildParameters.
        private List<EffectParameter>? _params;
        /// <summary>
        /// Built on first use and reused after that. The getters and setters close over this
        /// instance.
        /// </summary>
        [JsonIgnore] public List<EffectParameter> Parameters => _params ??= BuildParameters();
        protected abstract List<EffectParameter> BuildParameters();

        /// <summary>Off, or switched on after <paramref name="timeSec"/> without being switched off again since: the last
        /// <see cref="Automation"/> point at or before that time says which way, and none then is the base flag.</summary>
        public bool IsOnAt(double timeSec)
        {
            // Automation must be sorted by time, because the loop stops at the first later point.
            var on = Enabled;
            if (Automation is { } a)
                foreach (var t in a)
                {
                    // A point exactly at timeSec already applies. Example: Enabled off, with
                    // points on at 2 s and off at 5 s, gives off at 1 s, on at 3 s and off at 6 s.
                    if (t.TimeSec > timeSec) break;
                    on = t.IsOn;
                }
            return on;
        }

        /// <summary>Whether the effect is ever switched on during the cue — on at the base, or at any of its Automation's changes.</summary>
        [JsonIgnore] public bool IsEverOn => Enabled || Automation is { } a && a.Any(t => t.IsOn);

        /// <summary>One parameter in an effect's settings — the key it files under, the range its value may take, the unit it's written in, and the getter/setter pair; the setter clamps to the range and bumps <see cref="Version"/>.</summary>
        protected EffectParameter Param(string key, string label, double min, double max, double def, string unit, int decimals, Func<double> getter, Action<double> setter, bool isLog = false, bool isToggle = false) => new()
        {
            Key = key,
            Label = label,
            Min = min,
            Max = max,
            DefaultValue = def,
            Unit = unit,
            Decimals = decimals,
            IsLog = isLog,
            IsToggle = isToggle,
            Getter = getter,
            Setter = v => { setter(Math.Max(min, Math.Min(max, v))); Version++; },
        };

        /// <summary>The value each parameter holds right now, by the key it files under.</summary>
        public Dictionary<string, double> GetValues() => Parameters.ToDictionary(x => x.Key, x => x.Getter());

        /// <summary>Set every parameter from a remembered key→value row — an absent key is the parameter's own default, the same as a new effect.</summary>
        public void ApplyValues(Dictionary<string, double>? values)
        {
            // Every setter clamps and bumps Version, so one call raises Version once per
            // parameter. A stored value outside its range is pulled into it.
            foreach (var p in Parameters)
                p.Setter(values != null && values.TryGetValue(p.Key, out var v) ? v : p.DefaultValue);
        }

        /// <summary>Every parameter back to its default value.</summary>
        public void ResetToDefaults() => ApplyValues(null);

        /// <summary>Discards the cached Parameters list — the list closes over the instance
        /// it was built from, so a memberwise copy must build its own.</summary>
        protected void ResetParameterCache() => _params = null;

        /// <summary>Clone's base step: the Enabled toggle and the automation, each on
        /// its own list — the container every effect's Clone builds on.</summary>
        protected void CopyBaseFrom(EffectSettings other)
        {
            // Called after a memberwise copy, which shares the Automation array. Each toggle is
            // cloned so that the copy's automation is its own.
            Enabled = other.Enabled;
            // A null Automation comes back as an empty array.
            Automation = (other.Automation ?? []).Select(t => t.Clone()).ToArray();
        }
    }
}
