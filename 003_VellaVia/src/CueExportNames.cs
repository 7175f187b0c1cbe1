using System;

namespace VellaVia
{
    /// <summary>Naming for a cue after it has been rendered to disk: the shared clip-name stem plus a visible
    /// "(Rendered)" suffix. Kept apart from the cue's identity (its number) so the number is never renamed - the match
    /// between a rendered clip and the cue sheet is the cue number, which a name suffix can't change.</summary>
    public static class CueExportNames
    {
        public const string RenderSuffix = " (Rendered)";

        /// <summary>The rendered name. A non-100% speed clip shows its percentage instead - "Interval (Rendered · 125% speed)" -
        /// because the suffix otherwise reads as "the file we just produced" rather than "the file as it now plays", and those
        /// diverge once a speed effect is applied.</summary>
        public static string RenderedName(string name, double speedPct = 100)
        {
            var stem = string.IsNullOrWhiteSpace(name) ? "Cue" : name.Trim();
            // Speeds within half a percent of 100 count as normal, so 99.6 gets the plain suffix.
            if (Math.Abs(speedPct - 100) < 0.5)
                return stem.EndsWith(RenderSuffix.Trim(), StringComparison.OrdinalIgnoreCase) ? stem : stem + RenderSuffix;
            // A re-export replaces the previous one rather than stacking two suffixes.
            if (stem.EndsWith(RenderSuffix.Trim(), StringComparison.OrdinalIgnoreCase))
                stem = stem.Substring(0, stem.Length - RenderSuffix.Trim().Length).TrimEnd();
            // The "0" format rounds the speed, so 125.4 shows as 125%.
            return $"{stem} (Rendered · {speedPct:0}% speed)";
        }

        /// <summary>The cue's effect speed as a percentage, clamped to 50..200 - 100 when off or within half a percent
        /// of 100, which is the normal case.</summary>
        public static double SpeedPctFor(CueItem item)
        {
            var fx = item.Effects;
            // Each of these returns normal speed: no effects, bypass, no or disabled speed effect,
            // or effects turned off globally.
            if (fx == null || fx.BypassAll || fx.Speed == null || !fx.Speed.Enabled || !Features.Effects) return 100;
            var pct = Math.Max(50, Math.Min(200, fx.Speed.SpeedPct));
            return Math.Abs(pct - 100) < 0.5 ? 100 : pct;
        }

        /// <summary>A converted copy's name: the source, marked with its format - "Interval (RIFF64)". The tag goes in
        /// the name rather than in place of the extension, because the file's extension is what an operator reads as
        /// the format. A name that already ends in the tag is kept as is.</summary>
        public static string ConvertedName(string name, string extension, string tagName = null)
        {
            var stem = string.IsNullOrWhiteSpace(name) ? "Cue" : name.Trim();
            // tagName wins when given. Otherwise the extension is used without its dot and
            // upper-cased, so ".wav" gives " (WAV)".
            var tag = " (" + (tagName ?? (extension ?? "").TrimStart('.').ToUpperInvariant()) + ")";
            return stem.EndsWith(tag, StringComparison.OrdinalIgnoreCase) ? stem : stem + tag;
        }
    }
}
