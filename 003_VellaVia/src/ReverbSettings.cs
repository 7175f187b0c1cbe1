/*
 * Reverb settings on the shared effect base: seven plain numeric properties hold the values,
 * BuildParameters ties each to a clamped, versioned Param, and Clone makes a copy whose parameters
 * and automation do not touch the original.
 */
using System.Collections.Generic;

namespace VellaVia
{
    /// <summary>Reverb settings: room size, damping, pre-delay, width, low cut and the wet/dry mix.</summary>
    public class ReverbSettings : EffectSettings
    {
        public override string Kind => "reverb";
        public override string Title => "Reverb";

        public double RoomSize { get; set; } = 50;
        public double Damping { get; set; } = 50;
        public double PreDelayMs { get; set; } = 10;
        public double Width { get; set; } = 100;
        public double LowCutHz { get; set; } = 100;
        public double WetPct { get; set; } = 25;
        public double DryPct { get; set; } = 100;

        /// <summary>
        /// Each Param default matches its property's initializer, so ResetToDefaults leaves a fresh
        /// effect unchanged; low cut spans 20–1000 Hz, so it is scaled logarithmically.
        /// </summary>
        protected override List<EffectParameter> BuildParameters() => new()
        {
            Param("room", "Room size", 0, 100, 50, "%", 0, () => RoomSize, v => RoomSize = v),
            Param("damping", "HF damping", 0, 100, 50, "%", 0, () => Damping, v => Damping = v),
            Param("predelay", "Pre-delay", 0, 200, 10, "ms", 0, () => PreDelayMs, v => PreDelayMs = v),
            Param("width", "Width", 0, 100, 100, "%", 0, () => Width, v => Width = v),
            Param("lowcut", "Low cut", 20, 1000, 100, "Hz", 0, () => LowCutHz, v => LowCutHz = v, isLog: true),
            Param("wet", "Wet", 0, 100, 25, "%", 0, () => WetPct, v => WetPct = v),
            Param("dry", "Dry", 0, 100, 100, "%", 0, () => DryPct, v => DryPct = v),
        };

        public ReverbSettings Clone()
        {
            var copy = (ReverbSettings)MemberwiseClone();
            // The cached parameter list's getters and setters point at the original instance, so
            // without this the copy's edits would land on it.
            copy.ResetParameterCache();
            // Gives the copy its own Automation array instead of the shared one.
            copy.CopyBaseFrom(this);
            return copy;
        }
    }
}
