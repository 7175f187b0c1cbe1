using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace VellaVia
{
    /// <summary>
    /// Keeps one timeline across the pair: applies a received state to this system's engines (start what the main is playing,
    /// follow its position, pause in step), correcting only when it has drifted. Lives on the UI thread.
    /// </summary>
    public sealed class RedundancySync
    {
        /// <summary>
        /// A playing voice is restarted only when it is more than 20 ms away from the main's
        /// position.
        /// </summary>
        public const double MaxDriftSec = 0.02;
        const double SettleSec = 0.5;   // give a restart a moment before judging it

        public int Corrections { get; private set; }

        public void Apply(RedundancyState s, double ageSec, double extraOffsetSec, double nowSec,
                          Func<string, bool, CueItem> find, AudioEngine playlist, AudioEngine hits, MasterBus master)
        {
            var seen = new HashSet<Voice>();
            foreach (var mv in s.Voices)
            {
                var item = find(mv.Id, mv.Hit);
                if (item == null || item.IsYouTube) continue;   // a YouTube item can't be synced to local audio
                var engine = mv.Hit ? hits : playlist;
                // Paused voices do not advance with age. For example, Pos 12.0, age 0.05 and
                // offset 0.1 give a target of 12.15 s.
                double target = mv.Pos + (mv.Paused ? 0 : ageSec) + extraOffsetSec;
                if (target < 0) target = 0;   // an offset can't reach back before the start

                var v = engine.GetVoice(item);
                if (mv.Fading)
                {
                    // The main is fading it out; match that rather than leaving the backup playing on to a hard stop.
                    if (v != null) { if (!v.Panicked) engine.PanicCue(item, Math.Max(0.05, s.TransitionSec)); seen.Add(v); }
                    continue;
                }

                // The voice is restarted when it is missing, panicked or on another pass. A Pass
                // below 1 is treated as 1.
                if (v == null || v.Panicked || v.CurrentPass != Math.Max(1, mv.Pass))
                {
                    Start(engine, item, target, mv, nowSec);
                    v = engine.GetVoice(item);
                }
                else if (!mv.Paused && !v.IsPaused && nowSec >= SettleUntil(item))
                {
                    // For example, an elapsed 12.00 s against a target of 12.03 s is 0.03 s out,
                    // which exceeds 0.02 s and causes a restart.
                    if (Math.Abs(v.Elapsed.TotalSeconds - target) > MaxDriftSec)
                    {
                        Corrections++;
                        Start(engine, item, target, mv, nowSec);
                        v = engine.GetVoice(item);
                    }
                }
                if (v == null) continue;
                seen.Add(v);

                // Pause or resume to match the main.
                if (mv.Paused && !v.IsPaused) engine.PauseCue(item);
                else if (!mv.Paused && v.IsPaused)
                {
                    // Resuming restarts the voice at the target rather than unpausing it, so the
                    // position is corrected too.
                    Start(engine, item, target, mv, nowSec);
                    v = engine.GetVoice(item); if (v != null) seen.Add(v);
                }
                if (v == null) continue;

                v.FollowFired = mv.Follow;
                if (mv.Devamp && !v.DevampReleased) v.ReleaseDevamp();
                if (item.DuckOthers && master != null) master.AddDucker(item);
            }

            // Voices the main no longer reports are stopped, except those within 0.15 s of their
            // end, which are left to finish.
            foreach (var engine in new[] { playlist, hits })
                foreach (var v in engine.ActiveVoices)
                    if (!seen.Contains(v) && v.TotalLengthSeconds - v.TotalElapsedSeconds > 0.15)
                        engine.StopCue(v.Cue);
        }

        readonly Dictionary<CueItem, double> _settleUntil = new();

        double SettleUntil(CueItem item) => _settleUntil.TryGetValue(item, out var u) ? u : 0;

        void Start(AudioEngine engine, CueItem item, double target, RedundancyVoice mv, double nowSec)
        {
            try
            {
                engine.Fire(item, target, Math.Max(1, mv.Pass));
                if (mv.Paused) engine.PauseCue(item);
            }
            catch (Exception ex) { Log.Warn($"Backup: couldn't start \"{item.DisplayName}\" to match the main.", ex); }
            // The settle window is set even when Fire threw.
            _settleUntil[item] = nowSec + SettleSec;
        }

        public void Reset()
        {
            _settleUntil.Clear();
            Corrections = 0;
        }

        public static string Fingerprint(IEnumerable<CueItem> cues, IEnumerable<CueItem> hits)
        {
            var sb = new StringBuilder();
            // The ids are taken in list order, so the same cues in another order give another
            // fingerprint.
            foreach (var c in cues) sb.Append((c.CueId)).Append(';');
            sb.Append('|');
            foreach (var h in hits) sb.Append((h.CueId)).Append(';');
            var h2 = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            return Convert.ToHexString(h2, 0, 8);   // compact, and both sides compute the same string
        }
    }
}
