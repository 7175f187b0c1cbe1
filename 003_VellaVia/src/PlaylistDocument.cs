using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVia
{
    /// <summary>
    /// Settings shared by list cues and quick hits. JSON keys are the property names, so renaming a
    /// property stops older files from filling it.
    /// </summary>
    public class SoundData
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Relative to the folder that holds the show file.
        /// </summary>
        public string RelativePath { get; set; }
        public double StartSec { get; set; }
        public double EndSec { get; set; }
        public double FadeInSec { get; set; }
        public double FadeOutSec { get; set; }
        public double VolumeDb { get; set; }
        public double Pan { get; set; }
        public CueRouting Output { get; set; }       // the cue's own output routing (null = the project default)

        /// <summary>The source file's size, time and length, so a later load can tell whether the
        /// file changed. 0 = not recorded.</summary>
        public long FileSize { get; set; }
        /// <summary>
        /// Null when no time was recorded.
        /// </summary>
        public DateTime? FileTimeUtc { get; set; }
        public double FileLengthSec { get; set; }

        /// <summary>
        /// Derived from the two paths and never written to the file.
        /// </summary>
        [JsonIgnore]
        public bool HasFile => !string.IsNullOrWhiteSpace(FilePath) || !string.IsNullOrWhiteSpace(RelativePath);

        /// <summary>Snapshots the editable, per-item properties of a cue item into this data object.</summary>
        protected void FillFrom(CueItem item, string playlistPath)
        {
            Name = item.DisplayName;
            if (item.IsMissing)
            {
                // Saved under the path it was given, so the project stays recognizable; it plays again
                // if the file comes back to that place.
                FilePath = item.MissingPath;
                RelativePath = item.MissingRelativePath;
            }
            else if (!item.IsEmpty)
            {
                FilePath = item.FilePath;
                RelativePath = PlaylistDocument.MakeRelative(item.FilePath, playlistPath);
            }
            StartSec = item.StartSec;
            EndSec = item.EndSec;
            FadeInSec = item.FadeInSec;
            FadeOutSec = item.FadeOutSec;
            VolumeDb = item.VolumeDb;
            Pan = item.Pan;
            // A default routing is saved as null. A cloned routing is saved, so later edits to the
            // item don't reach the saved data.
            Output = item.Routing != null && !item.Routing.IsDefault ? item.Routing.Clone() : null;
            // Match data is taken from a present file only when it has a measured size. A missing
            // file keeps its last values, with the time kept only if a size exists.
            if (!item.IsEmpty && !item.IsMissing && item.FileSize > 0)
            {
                FileSize = item.FileSize;
                FileTimeUtc = item.FileTimeUtc;
                FileLengthSec = item.FileLengthSec;
            }
            else if (item.IsMissing)
            {
                FileSize = item.FileSize;                   // what was last measured, so it can be matched
                FileTimeUtc = item.FileSize > 0 ? item.FileTimeUtc : null;
                FileLengthSec = item.FileLengthSec;
            }
        }

        /// <summary>
        /// Values from the file are clamped into range before they reach the item.
        /// </summary>
        public virtual void ApplyTo(CueItem item)
        {
            // A blank saved name leaves the item's current name in place.
            if (!string.IsNullOrWhiteSpace(Name))
                item.DisplayName = Name;
            if (!item.IsEmpty)
            {
                // Trims are clamped to the audio's current length. A 30 s file with a saved EndSec
                // of 45 loads with EndSec 30.
                double max = item.Duration.TotalSeconds;
                item.StartSec = Math.Max(0, Math.Min(max, StartSec));
                item.EndSec = Math.Max(0, Math.Min(max, EndSec));
                if (FileSize > 0 && FileTimeUtc.HasValue)   // record the match only if one was remembered
                {
                    item.FileSize = FileSize;
                    item.FileTimeUtc = FileTimeUtc.Value;
                    item.FileLengthSec = FileLengthSec;
                }
                // Tests the unclamped saved values. The flag is true when a trim point lay more
                // than 1 ms past the file's current length.
                item.CheckFileChange(StartSec > max + 0.001 || EndSec > max + 0.001);
            }
            else
            {
                // An empty or missing item has no length to clamp against, so only negatives are
                // removed. The saved match is kept as it is.
                item.FileSize = FileSize;                   // keep a match until the file (re)appears
                item.FileTimeUtc = FileTimeUtc ?? default;
                item.FileLengthSec = FileLengthSec;
                item.StartSec = Math.Max(0, StartSec);
                item.EndSec = Math.Max(0, EndSec);
            }
            item.FadeInSec = Math.Max(0, FadeInSec);
            item.FadeOutSec = Math.Max(0, FadeOutSec);
            // Volume is held to −60…+12 dB and pan to −1…1.
            item.VolumeDb = Math.Max(-60, Math.Min(12, VolumeDb));
            item.Pan = Math.Max(-1, Math.Min(1, Pan));
            // The saved routing is cloned before Repair, so this data object stays unchanged and
            // can be applied again.
            if (Output != null) { var r = Output.Clone(); r.Repair(); item.Routing = r; }
        }
    }

    /// <summary>
    /// A list cue's full settings on top of the shared sound settings.
    /// </summary>
    public class CueData : SoundData
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public CueMode Mode { get; set; }
        /// <summary>
        /// Initializer values such as 2 here and 50 for DuckPercent apply only when the key is
        /// absent from the file.
        /// </summary>
        public int LoopCount { get; set; } = 2;
        public bool StopAllOthers { get; set; }
        public bool StopPrevious { get; set; }
        public bool StartNext { get; set; }
        public double StartNextDelaySec { get; set; }
        public bool DuckOthers { get; set; }
        public double DuckPercent { get; set; } = 50;
        public bool DuckHits { get; set; }
        public double PostWaitSec { get; set; }
        public double GoLockSec { get; set; }
        public double EmptyDurationSec { get; set; }
        public bool Disabled { get; set; }
        public CueTriggers Triggers { get; set; }
        public string Notes { get; set; } = "";
        public int WaveformView { get; set; }
        public int CuePage { get; set; }
        public bool IsContainer { get; set; }
        public bool Nested { get; set; }
        public bool Collapsed { get; set; }
        public bool TcOutOn { get; set; }
        public string TcOutStart { get; set; }
        public string TcOutEnd { get; set; }
        public string YouTubeUrl { get; set; }          // a YouTube cue: the URL
        public double YouTubeDurationSec { get; set; }  // and its length then, so the clip can be edited at once
        public EnvelopePoint[] VolumeEnvelope { get; set; }
        public bool VolumeEnvelopeOn { get; set; }
        public EnvelopePoint[] PanEnvelope { get; set; }
        public bool PanEnvelopeOn { get; set; }
        public CueEffects Effects { get; set; }
        public List<CueSend> Sends { get; set; }
        public List<CueDmx> DmxSends { get; set; }        // this cue's own DMX messages (null = none)
        public string CueId { get; set; }               // the cue's stable identity

        public static CueData From(CueItem item, string playlistPath)
        {
            var cue = new CueData();
            cue.FillCue(item, playlistPath);
            return cue;
        }

        /// <summary>
        /// Protected so QuickHitData.From can reuse it. The shared sound fields are filled last.
        /// </summary>
        protected void FillCue(CueItem item, string playlistPath)
        {
            CueId = item.CueId;
            Mode = item.Mode;
            LoopCount = item.LoopCount;
            StopAllOthers = item.StopAllOthers;
            StopPrevious = item.StopPrevious;
            StartNext = item.StartNext;
            StartNextDelaySec = item.StartNextDelaySec;
            DuckOthers = item.DuckOthers;
            DuckPercent = item.DuckPercent;
            DuckHits = item.DuckHits;
            PostWaitSec = item.PostWaitSec;
            GoLockSec = item.GoLockSec;
            EmptyDurationSec = item.EmptyDurationSec;
            Disabled = item.Disabled;
            Triggers = item.Triggers.Clone();
            Notes = item.Notes ?? "";
            WaveformView = item.WaveformView;
            CuePage = item.CuePage;
            IsContainer = item.IsContainer;
            Nested = item.Nested;
            Collapsed = item.Collapsed;
            TcOutOn = item.TcOutOn;
            // Empty send lists are saved as null rather than as [].
            Sends = item.Sends != null && item.Sends.Count > 0 ? CueSend.CloneAll(item.Sends) : null;
            DmxSends = item.DmxSends != null && item.DmxSends.Count > 0 ? CueDmx.CloneAll(item.DmxSends) : null;
            TcOutStart = item.TcOutStart;
            TcOutEnd = item.TcOutEnd;
            // The URL is written only for YouTube cues.
            YouTubeUrl = item.IsYouTube ? item.YouTubeUrl : null;
            YouTubeDurationSec = item.YouTubeDurationSec;
            VolumeEnvelope = Envelopes.CloneAll(item.VolumeEnvelope);
            VolumeEnvelopeOn = item.VolumeEnvelopeOn;
            PanEnvelope = Envelopes.CloneAll(item.PanEnvelope);
            PanEnvelopeOn = item.PanEnvelopeOn;
            // Null effects are saved as a default set.
            Effects = (item.Effects ?? new CueEffects()).Clone();
            FillFrom(item, playlistPath);
        }

        public override void ApplyTo(CueItem item)
        {
            if (!string.IsNullOrWhiteSpace(CueId))
                item.CueId = CueId;                         // a cue keeps its identity wherever it lands
            item.EmptyDurationSec = Math.Max(0, EmptyDurationSec);
            base.ApplyTo(item);
            // A numeric Mode with no CueMode name falls back to PlayOnce.
            item.Mode = Enum.IsDefined(typeof(CueMode), Mode) ? Mode : CueMode.PlayOnce;
            // LoopCount is held to 0…999 before NormalizeLoop runs.
            item.LoopCount = Math.Max(0, Math.Min(999, LoopCount));
            item.NormalizeLoop();
            item.StopAllOthers = StopAllOthers;
            item.StopPrevious = StopPrevious;
            item.StartNext = StartNext;
            item.StartNextDelaySec = Math.Max(0, StartNextDelaySec);
            item.DuckOthers = DuckOthers;
            item.DuckPercent = Math.Max(0, Math.Min(100, DuckPercent));
            item.DuckHits = DuckHits;
            item.PostWaitSec = PostWaitSec;
            item.GoLockSec = GoLockSec;
            item.Disabled = Disabled;
            item.Triggers = Triggers != null ? Triggers.Clone() : new CueTriggers();
            item.Notes = Notes ?? "";
            // WaveformView is held to 0…2.
            item.WaveformView = Math.Max(0, Math.Min(2, WaveformView));
            item.CuePage = Math.Max(0, CuePage);
            item.IsContainer = IsContainer;
            item.Nested = Nested && !IsContainer;       // child + container = container
            item.Collapsed = Collapsed;
            item.TcOutOn = TcOutOn;
            item.Sends = CueSend.CloneAll(Sends);
            item.DmxSends = CueDmx.CloneAll(DmxSends);
            // A blank saved start leaves the item's current value. A null end becomes "".
            if (!string.IsNullOrWhiteSpace(TcOutStart))
                item.TcOutStart = TcOutStart;
            item.TcOutEnd = TcOutEnd ?? "";
            // Envelope points are sorted by time, so the file may list them in any order. The sort
            // is stable, so points with equal times keep their file order.
            item.VolumeEnvelope = Envelopes.CloneAll(VolumeEnvelope).OrderBy(p => p.TimeSec).ToArray();
            item.VolumeEnvelopeOn = VolumeEnvelopeOn;
            item.PanEnvelope = Envelopes.CloneAll(PanEnvelope).OrderBy(p => p.TimeSec).ToArray();
            item.PanEnvelopeOn = PanEnvelopeOn;
            item.Effects = (Effects ?? new CueEffects()).Clone();
            item.Effects.Repair();
            // A YouTube cue that was never opened this session: the clip trim, with its length to hand.
            if (item.IsEmpty && !item.IsMissing && !string.IsNullOrWhiteSpace(YouTubeUrl))
            {
                item.YouTubeUrl = YouTubeUrl;
                item.YouTubeDurationSec = Math.Max(0, YouTubeDurationSec);
                item.StartSec = Math.Max(0, StartSec);
                item.EndSec = Math.Max(0, EndSec);
            }
        }
    }

    /// <summary>
    /// A quick-hit button: cue settings plus its page, grid cell, size and colors.
    /// </summary>
    public class QuickHitData : CueData
    {
        public int Page { get; set; }           // the Controls quick-hit page it lives on
        public int GridX { get; set; }          // its cell where grid layout is on
        public int GridY { get; set; }
        public int GridW { get; set; }          // cells spanned (a resized button); 0 = 1
        public int GridH { get; set; }
        public string BackColor { get; set; } = "";   // "" = theme default
        public string TextColor { get; set; } = "";
        public float TextSize { get; set; }     // 0 default · -1 hidden · >0

        public static QuickHitData From(CueItem item, string playlistPath)
        {
            var q = new QuickHitData();
            q.FillCue(item, playlistPath);
            q.Page = item.HitPage;
            q.GridX = item.GridX;
            q.GridY = item.GridY;
            q.GridW = item.GridW;
            q.GridH = item.GridH;
            q.BackColor = ColorToText(item.HitBackColor);
            q.TextColor = ColorToText(item.HitTextColor);
            q.TextSize = item.HitTextSize;
            return q;
        }

        public override void ApplyTo(CueItem item)
        {
            // Runs the full cue apply first, then forces PlayOnce and no post-wait whatever the
            // file says.
            base.ApplyTo(item);
            item.Mode = CueMode.PlayOnce;
            item.PostWaitSec = 0; // a button has no post-wait
            item.HitPage = Math.Max(0, Page);
            item.GridX = Math.Max(0, GridX);
            item.GridY = Math.Max(0, GridY);
            // Width and height are not clamped; 0 means one cell.
            item.GridW = GridW;
            item.GridH = GridH;
            item.HitBackColor = TextToColor(BackColor);
            item.HitTextColor = TextToColor(TextColor);
            // Negative → −1 (hidden), 0 → default, anything else is held to 6…72. So 100 loads as
            // 72 and 3 loads as 6.
            item.HitTextSize = TextSize < 0 ? -1f : TextSize == 0 ? 0f : Math.Max(6f, Math.Min(72f, TextSize));
        }

        /// <summary>
        /// Alpha is dropped and 0 maps to "" (theme default). 0xFF336699 is written as "#336699".
        /// </summary>
        private static string ColorToText(int argb) { return argb == 0 ? "" : "#" + (argb & 0xFFFFFF).ToString("X6"); }
        /// <summary>
        /// Only exactly six hex digits parse, and alpha is forced to FF. "#000000" loads as opaque
        /// black, not 0, so black stays distinct from the default. Anything else gives 0.
        /// </summary>
        private static int TextToColor(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            string t = text.Trim().TrimStart('#');
            return t.Length == 6 && int.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int rgb) ? (rgb | unchecked((int)0xFF000000)) : 0;
        }
    }

    /// <summary>A saved show: list cues + mixer settings + quick hits, as
    /// JSON <c>.vellavia</c>. Audio file paths are stored both absolute and relative to the saved show
    /// file, so moving the show, or the whole project folder, still finds everything.</summary>
    public class PlaylistDocument
    {
        public const string FileExtension = ".vellavia";

        /// <summary>
        /// Written on save; neither Load nor FromJson checks it.
        /// </summary>
        public int FormatVersion { get; set; } = 7;
        public string ShowName { get; set; } = "";
        public double DimDb { get; set; } = -10;
        public double TransitionSec { get; set; }
        public double MasterDb { get; set; }
        public List<CueData> Cues { get; set; } = new List<CueData>();
        public List<QuickHitData> QuickHits { get; set; } = new List<QuickHitData>();
        public List<string> QuickHitPages { get; set; } = new List<string>();
        public List<CuePageData> CuePages { get; set; } = new List<CuePageData>();

        /// <summary>The message-script file this show carries (null = none): its absolute path and its
        /// relative-to-the-show path, exactly like cue audio files.</summary>
        public string ScriptFile { get; set; } = null;
        public string ScriptRelativePath { get; set; } = null;
        /// <summary>The master-file set that was loaded when the show was saved.</summary>
        public string ScriptMasterSet { get; set; } = null;
        public List<int> ScriptHiddenPages { get; set; } = null;

        /// <summary>
        /// No naming policy and case-sensitive matching: keys must match the property names
        /// exactly.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>The data folder names older builds used; a path under one of them is looked up
        /// again under the current folder — see InMovedDataFolder.</summary>
        public static readonly string[] OldDataFolderNames = { "StageCue", "CuePlayer" };

        public void Save(string fileName)
        {
            // Write-then-move: a crash or power cut mid-save must never clip the show.
            string tmp = fileName + ".tmp";
            // The temp file sits beside the target. If writing fails before the move, the previous
            // show file is left as it was.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, fileName, overwrite: true);
        }

        /// <summary>The show as JSON text.</summary>
        public string ToJson() { return JsonSerializer.Serialize(this, JsonOptions); }
        /// <summary>
        /// Keep in step with Load. A key written as an explicit null overrides the initializer, so
        /// lists are refilled here. The JSON text "null" is rejected.
        /// </summary>
        public static PlaylistDocument FromJson(string json)
        {
            var doc = JsonSerializer.Deserialize<PlaylistDocument>(json, JsonOptions);
            if (doc == null)
                throw new InvalidDataException("The file is empty or isn't a playlist.");
            if (doc.Cues == null) doc.Cues = new List<CueData>();
            if (doc.QuickHits == null) doc.QuickHits = new List<QuickHitData>();
            if (doc.QuickHitPages == null) doc.QuickHitPages = new List<string>();
            if (doc.CuePages == null) doc.CuePages = new List<CuePageData>();
            return doc;
        }

        public static PlaylistDocument Load(string fileName)
        {
            var doc = JsonSerializer.Deserialize<PlaylistDocument>(File.ReadAllText(fileName), JsonOptions);
            if (doc == null)
                throw new InvalidDataException("The file is empty or isn't a playlist.");
            if (doc.Cues == null) doc.Cues = new List<CueData>();
            if (doc.QuickHits == null) doc.QuickHits = new List<QuickHitData>();
            if (doc.QuickHitPages == null) doc.QuickHitPages = new List<string>();
            if (doc.CuePages == null) doc.CuePages = new List<CuePageData>();
            return doc;
        }

        /// <summary>
        /// Show D:\Show\a.vellavia with audio D:\Show\Audio\x.wav gives "Audio\x.wav". On another
        /// drive GetRelativePath returns the absolute path.
        /// </summary>
        public static string MakeRelative(string audioPath, string playlistPath)
        {
            string playlistDir = Path.GetDirectoryName(Path.GetFullPath(playlistPath));
            return Path.GetRelativePath(playlistDir, audioPath);
        }

        /// <summary>First the path relative to the show file, then the absolute path, then — when both
        /// fail — the same file under the current data folder if the absolute path was under an old
        /// build's data folder. Null when nothing is found.</summary>
        public static string ResolvePath(string absolutePath, string relativePath, string playlistPath)
        {
            string playlistDir = Path.GetDirectoryName(Path.GetFullPath(playlistPath));
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                // Converts backslashes so a show saved on Windows resolves on other systems.
                // Windows already accepts both separators.
                string r = Path.DirectorySeparatorChar == '\\' ? relativePath : relativePath.Replace('\\', Path.DirectorySeparatorChar);
                // GetFullPath folds any ".." segments before the existence check.
                string full = Path.GetFullPath(Path.Combine(playlistDir, r));
                if (File.Exists(full))
                    return full;
            }
            if (!string.IsNullOrWhiteSpace(absolutePath) && File.Exists(absolutePath))
                return absolutePath;
            // Tried only when both stored paths fail.
            string moved = InMovedDataFolder(absolutePath);
            return moved != null && File.Exists(moved) ? moved : null;
        }

        /// <summary>The same file under the CURRENT data folder for a path under an old build's data
        /// folder (roaming or local application data): VellaVia/X for OldName/X under the same root.
        /// Every other path comes back null.</summary>
        public static string InMovedDataFolder(string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(absolutePath)) return null;
            try
            {
                foreach (var root in new[] { Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolder.LocalApplicationData })
                {
                    string folder = Environment.GetFolderPath(root);
                    foreach (string name in OldDataFolderNames)
                    {
                        // The trailing separator keeps "StageCueX\…" from matching "StageCue".
                        string oldDir = Path.Combine(folder, name) + Path.DirectorySeparatorChar;
                        // Compared case-insensitively. %AppData%\StageCue\Sounds\a.wav maps to
                        // %AppData%\VellaVia\Sounds\a.wav.
                        if (absolutePath.StartsWith(oldDir, StringComparison.OrdinalIgnoreCase))
                            return Path.Combine(folder, "VellaVia", absolutePath.Substring(oldDir.Length));
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Always returns an item. An unresolved or unreadable file becomes a missing cue, so audio
        /// never stops a show from loading.
        /// </summary>
        public static CueItem LoadItem(SoundData data, string playlistPath)
        {
            CueItem item = null;
            if (!data.HasFile)
            {
                item = CueItem.CreateEmpty("Empty cue");    // an empty cue: no audio file, just a name and a place
            }
            else
            {
                string resolved = ResolvePath(data.FilePath, data.RelativePath, playlistPath);
                if (resolved != null)
                {
                    // A file that exists but won't open is logged and treated as missing.
                    try { item = new CueItem(resolved); }
                    catch (Exception ex) { Log.Warn("Couldn't open the sound file " + resolved, ex); item = null; }
                }
                if (item == null)
                    // A missing file doesn't block a show opening: it stays, clearly marked.
                    item = CueItem.CreateMissing(data.Name, data.FilePath, data.RelativePath);
            }
            // Virtual dispatch applies CueData or QuickHitData settings as the data's type
            // requires.
            data.ApplyTo(item);
            return item;
        }
    }

    /// <summary>A cue page: a name and a color.</summary>
    public class CuePageData
    {
        public string Name { get; set; } = "Page 1";
        public int Color { get; set; }
    }

    /// <summary>
    /// An exchange of cue definitions (File ▸ Export Cues… / Import Cues…): the cue settings only, with audio
    /// paths stored both absolute and relative to the exchange file, so cues move between shows.
    /// Importing reads the project-file cue schema (CueData).
    /// </summary>
    public class CueExchangeFile
    {
        public const string FileExtension = ".vellavias";
        /// <summary>Named by the product now; the legacy label is accepted on read.</summary>
        public string Format { get; set; } = "VellaVia cues";
        public int FormatVersion { get; set; } = 1;
        public string ExportedFrom { get; set; } = "";
        /// <summary>
        /// Local time at creation.
        /// </summary>
        public DateTime Exported { get; set; } = DateTime.Now;
        public List<CueData> Cues { get; set; } = new List<CueData>();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Same write-then-move as the show file.
        /// </summary>
        public void Save(string fileName)
        {
            string tmp = fileName + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, fileName, overwrite: true);
        }

        public static CueExchangeFile Load(string fileName)
        {
            // Both labels are accepted case-insensitively. A file with no Format key keeps the
            // initializer and passes. Null Cues are rejected here, not replaced.
            var file = JsonSerializer.Deserialize<CueExchangeFile>(File.ReadAllText(fileName), JsonOptions);
            bool vellaVia = file != null && (string.Equals(file.Format, "VellaVia cues", StringComparison.OrdinalIgnoreCase)
                || string.Equals(file.Format, "StageCue cues", StringComparison.OrdinalIgnoreCase));
            if (file == null || file.Cues == null || !vellaVia)
                throw new InvalidDataException("This isn't a VellaVia cue export (.vellavias) file.");
            return file;
        }
    }

}
