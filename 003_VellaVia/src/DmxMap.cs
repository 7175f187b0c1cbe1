namespace VellaVia
{
    /// <summary>
    /// Pure conversions between DMX levels (0–255, from a lighting controller) and the ranges a
    /// VellaVia setting uses.
    /// </summary>
    public static class DmxMap
    {
        /// <summary>The half-way DMX level, used as the trigger threshold.</summary>
        public const int TriggerLevel = 128;

        public static int ToRange(int value, int min, int max)
        {
            // Linear scale: 128 over 0–100 gives 50.
            return min + (int)Math.Round((value / 255.0) * (max - min));
        }

        public static string LevelText(int value)
        {
            // 255 gives 100 %, 128 gives 50 %.
            int percent = (int)Math.Round(value / 2.55);
            return $"{value} ({percent} %)";
        }
    }
}
