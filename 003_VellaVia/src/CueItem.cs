using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVia
{
    /// <summary>
    /// Everything the audition needs to play one cue: the file, the region to
    /// play, fades, gain, and what follows.
    ///
    /// Region model: for audio cues, <see cref="StartSec"/> is the begin point
    /// and <see cref="EndSec"/> the last sample to play; either is ignored when
    /// 0/beyond the file (no trim). For empty cues only <see cref="EmptyDurationSec"/>
    /// matters.
    /// </summary>
    public class CueItem
    {
        /// <summary>
        /// A new empty cue is named this when CreateEmpty gets no name.
        /// </summary>
        public const string EmptyCueName = "Empty cue";

        private string? _filePath;                 // null ⇒ empty cue
        private TimeSpan _fileDuration;
        private int _sampleRate;
        private int _channels;

        public string DisplayName { get; set; }

        /// <summary>Stable, file-independent identity. Unlike the file path, this survives a
        /// rename or a move to another folder. A cue loaded without one gets a fresh one, and
        /// the next save keeps it.</summary>
        public string CueId { get; set; } = Guid.NewGuid().ToString("N");

        public CueMode Mode { get; set; } = CueMode.PlayOnce;
        public int LoopCount { get; set; } = 2;
        /// <summary>Play start offset in the file, seconds.</summary>
        public double StartSec { get; set; } = 0;
        /// <summary>Play end offset in the file, seconds; 0 or ≥ duration ⇒ whole file.</summary>
        public double EndSec { get; set; } = 0;
        public double FadeInSec { get; set; } = 0;
        public double FadeOutSec { get; set; } = 0;
        public double VolumeDb { get; set; } = 0;
        /// <summary>Stereo pan, −1 (full left) … +1 (full right); 0 is centre.</summary>
        public double Pan { get; set; } = 0;
        public bool StopAllOthers { get; set; } = false;
        /// <summary>Also switch off the cue it replaces when this one is fired.</summary>
        public bool StopPrevious { get; set; } = false;
        /// <summary>Fire the next cue too; <see cref="StartNextDelaySec"/> offsets it on the timeline.</summary>
        public bool StartNext { get; set; } = false;
        /// <summary>Offset of the next cue when <see cref="StartNext"/> is on, in seconds.</summary>
        public double StartNextDelaySec { get; set; } = 0;
        public bool DuckOthers { get; set; } = false;
        /// <summary>How far the other cues drop while this one plays, as a percentage of how loud
        /// they were: 50% halves them.</summary>
        public double DuckPercent { get; set; } = 50;
        /// <summary>Also let the triggers that fire from the hit pad be ducked, when this cue plays
        /// from there — off by default.</summary>
        public bool DuckHits { get; set; } = false;

        // ---- Timeline (CueOS-style continue) ----
        /// <summary>Wait after this cue completes before running the next one.</summary>
        public double PostWaitSec { get; set; } = 0;

        // ---- Transport lock ----
        /// <summary>Seconds the Go button stays locked after this cue fires. 0 = no lock.</summary>
        public double GoLockSec { get; set; } = 0;

        // ---- Empty cue extras ----
        /// <summary>Only meaningful when <see cref="IsEmpty"/>: how long the cue holds.</summary>
        public double EmptyDurationSec { get; set; } = 0;

        /// <summary>A prepared cue that shouldn't fire just yet, without taking it out of the list.</summary>
        public bool Disabled { get; set; } = false;

        // ---- Cue Triggers (event → fire this cue; launch as a trigger) ----
        public CueTriggers Triggers { get; set; } = new CueTriggers();

        // ---- Volume envelope tab (CueOS-style time/value curve, in dB) ----
        /// <summary>Curve points over cue time; when <see cref="VolumeEnvelopeOn"/> is set,
        /// the envelope REPLACES the <see cref="VolumeDb"/> static level.</summary>
        public EnvelopePoint[] VolumeEnvelope { get; set; } = Array.Empty<EnvelopePoint>();
        public bool VolumeEnvelopeOn { get; set; } = false;

        // ---- Pan envelope tab (−1 full left … +1 full right) ----
        /// <summary>Curve points over cue time; when <see cref="PanEnvelopeOn"/> is set,
        /// the envelope REPLACES the <see cref="Pan"/> static position.</summary>
        public EnvelopePoint[] PanEnvelope { get; set; } = Array.Empty<EnvelopePoint>();
        public bool PanEnvelopeOn { get; set; } = false;

        public CueEffects Effects { get; set; } = new CueEffects();
        public List<CueSend> Sends { get; set; } = new List<CueSend>();
        public List<CueDmx> DmxSends { get; set; } = new List<CueDmx>();
        public CueRouting Routing { get; set; } = new CueRouting();

        /// <summary>Which continue-style flags to promote to the page-2 row.</summary>
        [JsonIgnore]
        public string? WaitFlag => (PlaysNext && !IsContainer && Math.Abs(PostWaitSec) >= 0.05)
            ? ((PostWaitSec > 0 ? "POST-WAIT" : "PRE-WAIT") + "\n" + (Math.Abs(PostWaitSec) >= 60 ? $"{(int)(Math.Abs(PostWaitSec) / 60)}:{Math.Abs(PostWaitSec) % 60:00.0}" : $"{Math.Abs(PostWaitSec):0.0#} s"))
            : null;

        /// <summary>Cue-trigger summary for page-2 ("+ NEXT" or "+ NEXT\n2.5 s" — no offset shown when it's 0).</summary>
        [JsonIgnore]
        public string? StartNextFlag => StartNext
            ? StartNextDelaySec >= 0.05
                ? "+ NEXT\n" + (StartNextDelaySec >= 60 ? $"{(int)(StartNextDelaySec / 60)}:{StartNextDelaySec % 60:00.0}" : $"{StartNextDelaySec:0.0#} s")
                : "+ NEXT"
            : null;

        /// <summary>True for the modes that keep the music going into the next cue, so a post-wait applies.</summary>
        [JsonIgnore]
        public bool PlaysNext => Mode == CueMode.AutoFollow || Mode == CueMode.LoopThenNext || Mode == CueMode.Devamp;

        /// <summary>Bring the loop settings in line with the Mode list: a loop count of 0 or less
        /// becomes the forever mode, 1 simply plays once (or plays on, for "Loop, then next"),
        /// and the count is kept within 2..999.</summary>
        public void NormalizeLoop()
        {
            // Only the counted loop modes are remapped. PlayOnce, AutoFollow, LoopForever and
            // Devamp keep their mode whatever the count says.
            if ((Mode == CueMode.PlayLoop || Mode == CueMode.LoopThenNext))
            {
                // The mode is decided from the count as it came in, before the clamp below
                // rewrites it. With the order swapped, every 0 or 1 would become 2, and the
                // forever and single-pass cases would be lost.
                if (LoopCount <= 0)
                {
                    Mode = CueMode.LoopForever;
                }
                else if (LoopCount == 1)
                {
                    // One pass is no loop. A count of 1 keeps only the "then next" part, so
                    // LoopThenNext becomes AutoFollow and PlayLoop becomes PlayOnce.
                    Mode = Mode == CueMode.LoopThenNext ? CueMode.AutoFollow : CueMode.PlayOnce;
                }
            }
            // This runs for every mode, so afterwards the count is always 2..999, even where the
            // mode ignores it. A count of 0 with PlayLoop ends as LoopForever with count 2, and
            // 5000 ends as 999.
            LoopCount = Math.Max(2, Math.Min(999, LoopCount));
        }

        /// <summary>How many passes the cue makes: 1 for once, the set count when looping, 0 when
        /// forever — a devamp counts as forever here.</summary>
        [JsonIgnore]
        public int Passes => Mode switch
        {
            CueMode.PlayLoop or CueMode.LoopThenNext => Math.Max(2, LoopCount),
            CueMode.LoopForever or CueMode.Devamp => 0,
            _ => 1,
        };

        // ---- Streamed source (YouTube etc.) ----
        public string? YouTubeUrl { get; set; }

        /// <summary>Known length of the streamed source, seconds; 0 keeps the
        /// <see cref="UnknownYouTubeSec"/> guess.</summary>
        public double YouTubeDurationSec { get; set; } = 0;

        /// <summary>An unknown-length YouTube video gets this, until its real length comes.</summary>
        public const double UnknownYouTubeSec = 4 * 3600;

        /// <summary>The length the cue list is to show for this cue: MISSING for a file that isn't
        /// there, "YouTube" while a video's length is still unknown, otherwise the play time.</summary>
        [JsonIgnore]
        public string IdleTimeText
            => IsMissing ? "MISSING"
               : IsYouTube && YouTubeDurationSec <= 0 ? "YouTube"
               : TimeText.Format(PlayLength);

        /// <summary>
        /// A streamed cue has no file path, so IsEmpty is true for it as well. Checks that mean a
        /// plain empty cue therefore pair IsEmpty with !IsYouTube, and Duration tests IsYouTube
        /// first.
        /// </summary>
        [JsonIgnore]
        public bool IsYouTube => !string.IsNullOrWhiteSpace(YouTubeUrl);

        /// <summary>
        /// The URL is what makes the cue streamed. Its length stays 0, so Duration uses
        /// UnknownYouTubeSec (14400 s) until YouTubeDurationSec is set.
        /// </summary>
        public static CueItem CreateYouTube(string url, string title)
        {
            return new CueItem
            {
                DisplayName = string.IsNullOrWhiteSpace(title) ? "YouTube video" : title,
                YouTubeUrl = url,
            };
        }

        // ---- Visual Controls hit area (page-2 dashboard tile) ----
        public int HitBackColor { get; set; } = 0;   // BGR; 0 = auto from cue state
        public int HitTextColor { get; set; } = 0;   // BGR; 0 = white
        public float HitTextSize { get; set; } = 0;  // em; 0 = auto
        public int WaveformView { get; set; } = 0; // 0 waveform, 1 dynamics

        // ---- Cue page: which dashboard page (0..N-1, of the App's PageCount)
        // this cue is pinned to. ----
        public int CuePage { get; set; } = 0;

        // ---- label-only container (shows no Go button) ----
        public bool IsContainer { get; set; } = false;

        /// <summary>Sits indented on the list's row margin, one step, under the row above: a
        /// member of the container named just before it.</summary>
        public bool Nested { get; set; } = false;

        // ---- container collapse (hide the cues inside while the container
        //      is closed, persisted here) ----
        public bool Collapsed { get; set; } = false;

        // ---- per-cue page-2 timecode fields (CueOS: time-out tc) ----
        public bool TcOutOn { get; set; } = false;
        public string TcOutStart { get; set; } = "01:00:00:00";
        public string TcOutEnd { get; set; } = "";

        /// <summary>
        /// A container has no file, so IsEmpty is true and its Duration is EmptyDurationSec.
        /// </summary>
        public static CueItem CreateContainer(string name) => new CueItem { DisplayName = name, IsContainer = true };

        // ---- Cue Hit Grid: which page this cue sits on ----
        public int HitPage { get; set; }
        /// <summary>
        /// GridX and GridY are restored only by RestoreFrom, while GridW and GridH travel with
        /// CopyEditorSettingsFrom.
        /// </summary>
        public int GridX { get; set; } = 0;   // book column
        public int GridY { get; set; } = 0;   // row
        public int GridW { get; set; } = 2;   // span in columns
        public int GridH { get; set; } = 2;   // span in rows

        /// <summary>A real cue file.</summary>
        public CueItem(string fileName)
        {
            // AssignFile runs before DisplayName is set. If the file can't be opened or read, the
            // exception leaves the constructor and no cue is made.
            AssignFile(fileName);
            DisplayName = Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>
        /// Used by the factory methods. _filePath stays null, so the cue starts out empty.
        /// </summary>
        private CueItem() { }

        /// <summary>A blank placeholder cue with no audio — plays for EmptyDurationSec then ends,
        /// firing whatever it's set to (a hit replacement, a timing gap in a sequence).</summary>
        public static CueItem CreateEmpty(string name = EmptyCueName) => new() { DisplayName = name };

        /// <summary>A cue whose file can't be found on disk — a portable playlist from another
        /// computer, an external drive not plugged in, a file moved or deleted. It stays in the
        /// list and shows MISSING instead of being silently dropped, so the playlist reads the
        /// same wherever it's opened and the user sees what wasn't there.</summary>
        public static CueItem CreateMissing(string name, string? savedPath, string? savedRelativePath)
        {
            // With no name given, the cue is named after the saved file without its extension.
            // With neither path saved, the name is "".
            var fileName = Path.GetFileNameWithoutExtension(savedPath ?? savedRelativePath ?? "");
            return new CueItem
            {
                DisplayName = string.IsNullOrWhiteSpace(name) ? fileName : name,
                MissingPath = savedPath,
                MissingRelativePath = savedRelativePath,
            };
        }

        /// <summary>The path the playlist remembered for a missing cue, so the name can be shown,
        /// the file looked for in another folder, or Repair open a dialog near where it used to be.</summary>
        public string? MissingPath { get; set; }
        public string? MissingRelativePath { get; set; }

        /// <summary>True for a cue whose file couldn't be found when the playlist was loaded:
        /// it shows MISSING and can't be played, but stays where it was in the list until the
        /// file comes back or Repair points it at another one.</summary>
        public bool IsMissing => IsEmpty && (!string.IsNullOrWhiteSpace(MissingPath) || !string.IsNullOrWhiteSpace(MissingRelativePath));

        /// <summary>The file name shown on a missing cue — the real thing, since the displayed
        /// name may have been renamed.</summary>
        public string MissingFileName
        {
            get
            {
                // The absolute path wins and the relative one is the fallback. With neither, the
                // result is "".
                var full = !string.IsNullOrWhiteSpace(MissingPath) ? MissingPath : MissingRelativePath ?? "";
                // Both separators are searched so that a path saved on another system still yields
                // a name: "C:\Show\act1.wav" gives "act1.wav".
                var i = Math.Max(full.LastIndexOf('/'), full.LastIndexOf('\\'));
                return i < 0 ? full : full[(i + 1)..];
            }
        }

        // ---- File ----

        public string? FilePath => _filePath;

        /// <summary>True for an empty cue: no file, but still a real cue (usable as a
        /// hit replacement or to pad timing between cues).</summary>
        public bool IsEmpty => _filePath == null;

        /// <summary>
        /// IsYouTube is tested before IsEmpty because a streamed cue is also empty. A negative
        /// EmptyDurationSec reads as 0.
        /// </summary>
        public TimeSpan Duration
            => IsYouTube
                ? TimeSpan.FromSeconds(YouTubeDurationSec > 0 ? YouTubeDurationSec : UnknownYouTubeSec)
                : (IsEmpty ? TimeSpan.FromSeconds(Math.Max(0, EmptyDurationSec)) : _fileDuration);
        public int SampleRate => _sampleRate;
        public int Channels => _channels;

        // ---- File-change stamp: the file's size, last-write time and length as they
        //      were when the cue last had the file open. Nothing here changes what the
        //      cue plays — if the file on disk has moved on since, CheckFileChange says
        //      so, and the user decides what to do about it. ----

        /// <summary>File size in bytes at the last stamp; 0 when no file has been read since startup.</summary>
        public long FileSize { get; set; }

        /// <summary>File last-write time (UTC) at the last stamp; DateTime.MinValue when never stamped.</summary>
        public DateTime FileTimeUtc { get; set; }

        /// <summary>Length in seconds at the last stamp — the number to quote the user when
        /// the file on disk has changed without having to read the file again to say what
        /// it used to be.</summary>
        public double FileLengthSec { get; set; }

        /// <summary>Null, or why the file on disk no longer matches what the cue remembered —
        /// set by <see cref="CheckFileChange"/>, cleared by a new stamp. Not part of the playlist file.</summary>
        [JsonIgnore]
        public string? FileChangedNote { get; set; }

        /// <summary>True while <see cref="FileChangedNote"/> says the file isn't what it was.</summary>
        [JsonIgnore]
        public bool FileChanged => FileChangedNote != null;

        /// <summary>Remember the file as it stands now. A file that can't be read is forgotten
        /// rather than remembered as empty, so the change check has nothing to compare against
        /// and stays quiet.</summary>
        public void StampFile()
        {
            // Cleared before the early returns, so an empty, missing or streamed cue never keeps a
            // stale note.
            FileChangedNote = null;
            if (IsEmpty || IsMissing || IsYouTube) return;
            try
            {
                var fi = new FileInfo(_filePath!);
                // A file that has gone leaves the previous stamp in place.
                if (!fi.Exists) return;
                FileSize = fi.Length;
                FileTimeUtc = fi.LastWriteTimeUtc;
                // The length comes from the last probe of the file, not from reading it here, so
                // _fileDuration must already be current when this runs.
                FileLengthSec = _fileDuration.TotalSeconds;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>True when the file on disk is no longer the one last stamped (its size changed).</summary>
        public bool FileDiffersOnDisk()
        {
            // FileSize 0 means never stamped, so there is nothing to compare and no change is
            // reported.
            if (IsEmpty || IsMissing || IsYouTube || FileSize <= 0) return false;
            try
            {
                var fi = new FileInfo(_filePath!);
                // A vanished or unreadable file reports no change here.
                if (!fi.Exists) return false;
                // Only the byte count decides. The last-write time is read only for the message.
                return fi.Length != FileSize;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>Report whether the cue's file had changed on disk since the last stamp —
        /// naming what's different, so the player isn't left wondering why the times have moved.
        /// A cue never stamped is stamped instead. <paramref name="trimCut"/> adds that the trim
        /// points were cut to the file's new end.</summary>
        public bool CheckFileChange(bool trimCut = false)
        {
            if (IsEmpty || IsMissing || IsYouTube) return false;
            // The first check on an unstamped cue takes the file as it is now as the baseline and
            // reports nothing.
            if (FileSize <= 0) { StampFile(); return false; }
            // A file back at its stamped size clears any earlier note.
            if (!FileDiffersOnDisk()) { FileChangedNote = null; return false; }

            // _fileDuration is whatever the last probe read. After ReloadChangedFile it is the new
            // file's length, while FileLengthSec is still the old one.
            var now = _fileDuration.TotalSeconds;
            DateTime when;
            // Local time, shown in the short "g" form.
            try { when = File.GetLastWriteTime(_filePath!); }
            catch (IOException) { when = DateTime.Now; }
            var message = $"The file was changed outside VellaVia ({when:g})";
            // Lengths within 0.01 s count as the same. A stamp of 180.0 s against 182.5 s now
            // reads "it was … long, now …".
            message += Math.Abs(now - FileLengthSec) > 0.01
                ? $": it was {TimeText.FormatPrecise(FileLengthSec)} long, now {TimeText.FormatPrecise(now)}."
                : ", same length.";
            // The trim hint appears only when the trim was cut or is set at all, since an
            // untrimmed cue plays the whole new file anyway.
            if (trimCut) message += " The trim went past the new end and was cut to it.";
            else if (StartSec > 0 || EndSec > 0) message += " Check the trim points: they may not fall where they did.";
            FileChangedNote = message;
            return true;
        }

        /// <summary>Set the soundfile, probing its duration/format. When
        /// <paramref name="keepTrim"/> is set, keeps StartSec/EndSec (clamped to
        /// the new length) — used when Repair puts a cue back on its file, so only
        /// the file changes and the user's trim points survive. Otherwise resets
        /// the trim to the whole file (a newly chosen file starts untrimmed).</summary>
        public void AssignFile(string fileName, bool keepTrim = false)
        {
            // The path is made absolute before probing, so the stored path doesn't depend on the
            // current directory later.
            string full = Path.GetFullPath(fileName);
            TimeSpan duration;
            int sampleRate, channels;

            // Everything is read before any field changes. If the reader throws, the cue still has
            // its previous file.
            using (var reader = new ExactAudioReader(full))
            {
                duration = reader.TotalTime;
                sampleRate = reader.WaveFormat.SampleRate;
                channels = reader.WaveFormat.Channels;
            }

            _filePath = full;
            _fileDuration = duration;
            _sampleRate = sampleRate;
            _channels = channels;
            MissingPath = null;
            MissingRelativePath = null;

            // EndSec 0 stays 0 under the clamp, so an untrimmed cue still plays to the end of the
            // new file.
            if (keepTrim)
            {
                double end = duration.TotalSeconds;
                // Example: a 120 s file with StartSec 150 gives StartSec 120.
                StartSec = Math.Max(0, Math.Min(end, StartSec));
                EndSec = Math.Max(0, Math.Min(end, EndSec));
            }
            else
            {
                StartSec = 0;
                EndSec = 0;
            }
            // This must be cleared before StampFile, which skips streamed cues. It also matters
            // because IsYouTube would otherwise win over the file in Duration.
            YouTubeUrl = null;   // a file cue is no longer a streamed one (replace-all can cross)
            StampFile();         // this is the file the cue's measurements are of now
        }

        /// <summary>Re-read the audio the cue follows, when the file on disk has changed: a track
        /// replaced at the same path, a levels pass — without redoing the cue. The length, rate and
        /// channels follow, the trim points are clamped to the new length, and the change check is
        /// done again so the message says how the new file differs. False when the file couldn't be
        /// read; otherwise the change check's answer.</summary>
        public bool ReloadChangedFile()
        {
            if (IsEmpty || IsMissing || IsYouTube) return false;
            // The stamp from before the reload is held here to put back below.
            var (size, when, len) = (FileSize, FileTimeUtc, FileLengthSec);
            var trimCut = false;
            try
            {
                using (var reader = new ExactAudioReader(_filePath!))
                {
                    _fileDuration = reader.TotalTime;
                    _sampleRate = reader.WaveFormat.SampleRate;
                    _channels = reader.WaveFormat.Channels;
                }
                var end = _fileDuration.TotalSeconds;
                // Measured before the clamp. The 1 ms of slack keeps rounding in the new length
                // from counting as a cut.
                trimCut = StartSec > end + 0.001 || EndSec > end + 0.001;
                StartSec = Math.Max(0, Math.Min(end, StartSec));
                EndSec = Math.Max(0, Math.Min(end, EndSec));
            }
            catch (Exception)
            {
                // A file that can't be read gives false and leaves the change note as it was.
                return false;
            }
            (FileSize, FileTimeUtc, FileLengthSec) = (size, when, len);   // the change check does its own stamping
            // With the old stamp back, the check compares the new file against the old size and
            // old length, so the message quotes both.
            return CheckFileChange(trimCut);
        }

        /// <summary>Back to an empty cue (used when deleting the current cue).</summary>
        public void RemoveFile()
        {
            // Clearing the URL too leaves a plain empty cue, whose Duration then comes from
            // EmptyDurationSec. The stamp fields are not cleared.
            YouTubeUrl = null;
            _filePath = null;
            _fileDuration = TimeSpan.Zero;
            _sampleRate = 0;
            _channels = 0;
            MissingPath = null;
            MissingRelativePath = null;
            StartSec = 0;
            EndSec = 0;
        }

        /// <summary>EndSec resolved: 0 or out of range ⇒ the whole file (so Duration),
        /// or the empty's set length.</summary>
        public double EffectiveEndSec
        {
            get
            {
                // An empty uses EmptyDurationSec; a YouTube cue resolves 0 to the known
                // video length (YouTubeDurationSec > 0) or the generous UnknownYouTubeSec
                // timer — either way there's no EndSec trim to speak of, so both fall
                // through to Duration (which reads YouTubeDurationSec).
                double len = Duration.TotalSeconds;
                // Example with a 180 s file and StartSec 10: EndSec 0, 200 or 5 (before the start)
                // gives 180, and EndSec 120 gives 120. PlayLength is then 170 or 110.
                return (IsEmpty && !IsYouTube) || EndSec <= StartSec || EndSec > len ? len : EndSec;
            }
        }

        /// <summary>Playable region length.</summary>
        public TimeSpan PlayLength
            => (IsEmpty && !IsYouTube)
                ? Duration
                : TimeSpan.FromSeconds(Math.Max(0, EffectiveEndSec - StartSec));

        /// <summary>
        /// A cue counts as trimmed when it starts more than 0.5 ms in, or ends more than 0.5 ms
        /// before the file's end. A plain empty cue is never trimmed.
        /// </summary>
        public bool IsTrimmed
        {
            get
            {
                if (IsEmpty && !IsYouTube) return false;
                // With the length unknown, Duration is only the 4-hour guess, so any EndSec after
                // the start counts as a trim.
                if (IsYouTube && YouTubeDurationSec <= 0)
                    return StartSec > 0.0005 || EndSec > StartSec;
                return StartSec > 0.0005 || EffectiveEndSec < Duration.TotalSeconds - 0.0005;
            }
        }

        /// <summary>
        /// Deep copy for the Cue Info backup/restore: the scalar members ride
        /// the memberwise copy (strings are immutable refs), the mutable
        /// reference members get their own copies. Don't forget to extend this
        /// when a new mutable member (e.g. envelope arrays) is added.
        /// </summary>
        public CueItem Clone()
        {
            // The memberwise copy shares every reference member with this cue. Each mutable one is
            // replaced below so that edits to the copy can't reach the original.
            CueItem c = (CueItem)MemberwiseClone();
            c.Triggers = Triggers.Clone();
            c.VolumeEnvelope = Envelopes.CloneAll(VolumeEnvelope);
            c.PanEnvelope = Envelopes.CloneAll(PanEnvelope);
            // A null Effects or Routing comes back as a fresh default rather than null.
            c.Effects = (Effects ?? new CueEffects()).Clone();
            c.Routing = (Routing ?? new CueRouting()).Clone();
            c.Sends = CueSend.CloneAll(Sends);
            c.DmxSends = CueDmx.CloneAll(DmxSends);
            return c;
        }

        /// <summary>
        /// Put back everything <see cref="CopyEditorSettingsFrom"/> copies, plus the mode, the
        /// loop count, the page, the container and nesting state and the hit-grid position —
        /// the whole of what undo and cancel send back.
        /// </summary>
        public void RestoreFrom(CueItem other)
        {
            // Settings go first. The members below are the ones CopyEditorSettingsFrom leaves
            // alone.
            CopyEditorSettingsFrom(other);
            Mode = other.Mode;
            LoopCount = other.LoopCount;
            CuePage = other.CuePage;
            IsContainer = other.IsContainer;
            Nested = other.Nested;
            Collapsed = other.Collapsed;
            HitPage = other.HitPage;
            GridX = other.GridX;
            GridY = other.GridY;
        }

        /// <summary>
        /// Copy the file, its stamp and the settings the editor/backup knows about from another
        /// cue. The mode, loop count, page, container state and hit-grid position stay as they
        /// are; <see cref="RestoreFrom"/> copies those too.
        /// </summary>
        public void CopyEditorSettingsFrom(CueItem other)
        {
            // The private file state is copied field by field, so this cue takes the other's
            // measurements without probing the file again.
            _filePath = other._filePath;
            _fileDuration = other._fileDuration;
            FileSize = other.FileSize;
            FileTimeUtc = other.FileTimeUtc;
            FileLengthSec = other.FileLengthSec;
            // The change note travels with the file, so this cue shows the same warning until it
            // is stamped again.
            FileChangedNote = other.FileChangedNote;
            _sampleRate = other._sampleRate;
            _channels = other._channels;
            MissingPath = other.MissingPath;
            MissingRelativePath = other.MissingRelativePath;

            DisplayName = other.DisplayName;
            StartSec = other.StartSec;
            EndSec = other.EndSec;
            FadeInSec = other.FadeInSec;
            FadeOutSec = other.FadeOutSec;
            VolumeDb = other.VolumeDb;
            Pan = other.Pan;
            StopAllOthers = other.StopAllOthers;
            StopPrevious = other.StopPrevious;
            StartNext = other.StartNext;
            StartNextDelaySec = other.StartNextDelaySec;
            DuckOthers = other.DuckOthers;
            DuckPercent = other.DuckPercent;
            DuckHits = other.DuckHits;
            PostWaitSec = other.PostWaitSec;
            GoLockSec = other.GoLockSec;
            EmptyDurationSec = other.EmptyDurationSec;
            Disabled = other.Disabled;
            // Reference members get their own copies, as in Clone. Sharing them would let an edit
            // on one cue change the other.
            Triggers = other.Triggers.Clone();
            VolumeEnvelope = Envelopes.CloneAll(other.VolumeEnvelope);
            VolumeEnvelopeOn = other.VolumeEnvelopeOn;
            PanEnvelope = Envelopes.CloneAll(other.PanEnvelope);
            PanEnvelopeOn = other.PanEnvelopeOn;
            Effects = (other.Effects ?? new CueEffects()).Clone();
            Routing = (other.Routing ?? new CueRouting()).Clone();
            Sends = CueSend.CloneAll(other.Sends);
            DmxSends = CueDmx.CloneAll(other.DmxSends);
            YouTubeUrl = other.YouTubeUrl;
            YouTubeDurationSec = other.YouTubeDurationSec;
            HitBackColor = other.HitBackColor;
            HitTextColor = other.HitTextColor;
            HitTextSize = other.HitTextSize;
            Notes = other.Notes;
            WaveformView = other.WaveformView;
            TcOutOn = other.TcOutOn;
            TcOutStart = other.TcOutStart;
            TcOutEnd = other.TcOutEnd;
            GridW = other.GridW;
            GridH = other.GridH;
        }

        public string Notes { get; set; } = "";
    }
}
