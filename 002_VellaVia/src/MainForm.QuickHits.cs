using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Midi;

namespace VellaVia
{
    /// <summary>
    /// Cue list, transport bar, level meters, cue editing, playback wiring.
    /// </summary>
    public partial class MainForm
    {
        private void ShowYouTubeFor(bool playing)
        {
            var yt = YouTubeWindow();
            // While a video plays, or the user opened the window, it is shown normally. Otherwise
            // it stays minimized, so the player can load without covering the screen.
            if (playing || _ytOpenedByUser)
            {
                yt.ShowNormalQuietly(this);
            }
            else if (!yt.Visible || yt.WindowState != FormWindowState.Minimized)
            {
                // A window that is already showing minimized is left as it is rather than shown
                // again.
                yt.ShowMinimizedQuietly(this);
            }

            // This is started without awaiting it, so the caller carries on at once.
            yt.EnsureReadyAsync();
        }

        /// <summary>Closes the YouTube window if nothing wants it (not open, not playing, not loaded).</summary>
        private void CloseIdleYouTubeWindow()
        {
            if (_yt == null || _yt.IsDisposed)
            {
                return;
            }

            // Anything still using the window keeps it open: a live video, a standing-by preload,
            // or the user's own choice.
            if (_ytVoice != null || _ytPreloadKey != null || _ytOpenedByUser)
            {
                return;
            }

            // The bounds are captured and saved while the window still exists.
            RememberYouTubeBounds();
            SaveYouTubeBounds();
            var toClose = _yt;
            // The field is cleared before the window is closed and disposed, so nothing reaches
            // the closing window through _yt.
            _yt = null;
            toClose.CloseForGood();
            toClose.Dispose();
        }

        /// <summary>Saves the YouTube window's position/size for next launch (only when it changed).</summary>
        private void SaveYouTubeBounds()
        {
            // Empty bounds mean none have been recorded yet, so there is nothing to save.
            if (_ytBounds.IsEmpty)
            {
                return;
            }

            // The bounds are stored as "X,Y,Width,Height", e.g. "100,50,800,450".
            var encoded = $"{_ytBounds.X},{_ytBounds.Y},{_ytBounds.Width},{_ytBounds.Height}";
            // An unchanged value skips Settings.Save.
            if (Settings.YouTubeWindowBounds == encoded)
            {
                return;
            }

            Settings.YouTubeWindowBounds = encoded;
            Settings.Save();
        }

        /// <summary>Keeps the YouTube window in step with the most recently fired live YouTube cue.</summary>
        private void ServiceYouTube()
        {
            // A YouTube cue that's been panicked doesn't own the window: a YouTube cue still
            // running normally (if there is one) gets it back.
            var wanted = _engine.ActiveVoices.LastOrDefault(x => x.Cue.IsYouTube && !x.Panicked)
                         ?? _engine.ActiveVoices.LastOrDefault(x => x.Cue.IsYouTube);

            if (wanted != _ytVoice)
            {
                var previous = _ytVoice;
                _ytVoice = wanted;
                if (wanted == null)
                {
                    // The last YouTube cue just ended. Quit the video rather than leaving it on its
                    // "ended" screen, but keep the window open if the user asked for it.
                    _yt?.StopVideo();
                    if (previous != null)
                    {
                        _ytOpenedByUser = false;
                    }
                    return;
                }

                // Only one window: any other YouTube cue still running is stopped.
                foreach (var other in _engine.ActiveVoices.Where(x => x.Cue.IsYouTube && x != wanted).ToList())
                {
                    // Other voices of the wanted cue itself, such as stacked restarts, are left
                    // alone, because StopCue works per cue and would stop the wanted voice too.
                    if (other.Cue != wanted.Cue)
                    {
                        _engine.StopCue(other.Cue);
                    }
                }
                StartYouTube(wanted);
                return;
            }

            // With no owning voice or no window, there is nothing to keep in step.
            if (wanted == null || _yt == null)
            {
                return;
            }

            // Pause / resume follows the voice.
            if (wanted.IsPaused != _ytPaused)
            {
                _ytPaused = wanted.IsPaused;
                if (_ytPaused)
                {
                    _yt.PauseVideo();
                }
                else
                {
                    _yt.ResumeVideo();
                }
            }

            // Volume follows the cue's fader, fades, ducking and the master (percent, 0–100).
            var vol = YouTubeVolume(wanted);
            // The player is only told about changes of a whole percent or more, so it isn't called
            // every time this runs.
            if (Math.Abs(vol - _ytVolume) >= 1)
            {
                _ytVolume = vol;
                _yt.SetVolume(vol);
            }
        }

        /// <summary>Loads <paramref name="v"/>'s cue into the YouTube player and starts it.</summary>
        private void StartYouTube(Voice v)
        {
            var cue = v.Cue;
            // Without the feature, the cue is stopped so the engine doesn't run a voice that has
            // no video.
            if (!Features.YouTube)
            {
                ShowYouTubeMessage("\"" + cue.DisplayName + "\" is a YouTube cue: YouTube cues play in VellaVia Pro.");
                _engine.StopCue(cue);
                return;
            }

            var videoId = YouTubeLinks.VideoIdOf(cue.YouTubeUrl);
            // An unusable link stops the cue straight away with a message instead of playing
            // nothing.
            if (videoId == null)
            {
                ShowYouTubeMessage("\"" + cue.DisplayName + "\" doesn't have a valid YouTube link.");
                _engine.StopCue(cue);
                return;
            }

            // This creates the window if it is needed, which is why _yt is used with ! below.
            ShowYouTubeFor(true);
            _ytPaused = false;
            // The pass count restarts at 1 for Yt_VideoEnded's looping.
            _ytPass = 1;

            _ytVolume = YouTubeVolume(v);

            _yt!.SetStatus("Playing: " + cue.DisplayName);
            // The video joins at the voice's own position, so a voice that has already run lines
            // up: StartSec 30 and 2.5 s elapsed start the video at 32.5 s.
            _yt.Play(videoId, cue.StartSec + v.Elapsed.TotalSeconds, YouTubeEndSec(cue), _ytVolume);
            // The preload is used up, so PreloadNextYouTube will look at the list afresh.
            _ytPreloadKey = null;
        }

        /// <summary>The video time to stop at (seconds), or 0 to play to the end.</summary>
        private static double YouTubeEndSec(CueItem cue)
        {
            // An end point within 50 ms of the start or of the full length counts as no end point.
            // With StartSec 10 and Duration 180, EndSec 10.03 or 179.97 gives 0, and EndSec 120
            // gives 120.
            return cue.EndSec > cue.StartSec + 0.05 && cue.EndSec < cue.Duration.TotalSeconds - 0.05
                ? cue.EndSec
                : 0;
        }

        /// <summary>Warms up the window for the next live YouTube cue down the list, so GO starts instantly.</summary>
        private void PreloadNextYouTube()
        {
            if (!Features.YouTube)
            {
                return;
            }

            var next = FirstEnabledFrom(_playheadRow)?.Cue;
            var videoId = next != null && next.IsYouTube ? YouTubeLinks.VideoIdOf(next.YouTubeUrl) : null;

            // A YouTube cue already playing (a forced GO from its own row) isn't "next".
            if (videoId != null && _ytVoice != null && _ytVoice.Cue == next)
            {
                videoId = null;
            }

            if (videoId == null)
            {
                // CancelPreload is only called when something was actually standing by.
                if (_ytPreloadKey != null)
                {
                    _ytPreloadKey = null;
                    _ytPreloadCue = null;
                    _yt?.CancelPreload();
                }
                return;
            }

            // The key covers video, start and end to three decimals, e.g. "<id>|12.5|0". Changing
            // a cue's start or end re-preloads even when the video is the same.
            var key = $"{videoId}|{next!.StartSec:0.###}|{YouTubeEndSec(next):0.###}";
            if (key == _ytPreloadKey)
            {
                return;
            }

            _ytPreloadKey = key;
            _ytPreloadCue = next;
            // The window shows normally if a video is playing, or minimized while only buffering.
            ShowYouTubeFor(_ytVoice != null);
            if (_ytVoice == null)
            {
                // Make it obvious the cue that's standing by is this one, even before it's buffered.
                _yt!.SetStatus("Buffering next: " + next.DisplayName);
            }
            _yt!.Preload(videoId, next.StartSec, YouTubeEndSec(next));
        }

        /// <summary>The standing-by cue has buffered — say so.</summary>
        private void Yt_PreloadReady(string videoId)
        {
            // The ready message is only shown when no video is playing, so it never replaces
            // "Playing:".
            if (_ytVoice == null && _ytPreloadCue != null)
            {
                _yt!.SetStatus("Ready to GO (buffered): " + _ytPreloadCue.DisplayName);
            }
        }

        /// <summary>The YouTube player's volume for a voice right now (0–100, applied as a percentage).</summary>
        private int YouTubeVolume(Voice v)
        {
            var cue = v.Cue;
            double gain = AudioMath.DbToGain(cue.VolumeDb) * _master.Gain * _master.DuckGain(cue, DuckRole.Playlist) * v.FadeGain;

            var elapsed = v.Elapsed.TotalSeconds;
            var length = v.Length.TotalSeconds;
            if (cue.FadeInSec > 0)
            {
                // This is a linear fade-in. With FadeInSec 4 and 1 s elapsed, the factor is 0.25.
                gain *= Math.Min(1.0, elapsed / cue.FadeInSec);
            }
            if (cue.FadeOutSec > 0 && cue.YouTubeDurationSec > 0)
            {
                // The fade-out needs the video's real duration, so it only applies once the player
                // has reported one. With a length of 60 s, 58 s elapsed and FadeOutSec 4, this
                // factor is 0.5.
                gain *= Math.Max(0, Math.Min(1.0, (length - elapsed) / cue.FadeOutSec));
            }

            // The gain is clamped to 0–1 and then given as a whole percent, e.g. 0.456 becomes 46.
            return (int)Math.Round(Math.Max(0, Math.Min(1.0, gain)) * 100);
        }

        private void Yt_VideoEnded(object? sender, EventArgs e)
        {
            var v = _ytVoice;
            // An end reported while the voice is paused is ignored.
            if (v == null || v.IsPaused)
            {
                return;
            }

            // Looping and Random video cues restart the video until their passes are used up.
            if (v.Cue.Mode == CueMode.PlayLoop || v.Cue.Mode == CueMode.LoopThenNext || v.Cue.Mode == CueMode.LoopForever)
            {
                // TotalPasses 0 means loop forever. _ytPass counts passes already started from 1,
                // so TotalPasses 3 plays three passes and then ends the voice.
                if (v.TotalPasses == 0 || _ytPass < v.TotalPasses)
                {
                    _ytPass++;
                    // Each new pass goes back to the cue's start point, not to the start of the
                    // video.
                    _yt!.SeekTo(v.Cue.StartSec);
                    _yt.ResumeVideo();
                    return;
                }
            }

            // Passes are used up, or the mode doesn't loop, so the voice ends as if its audio had
            // finished.
            v.EndNaturally();
        }

        private void Yt_DurationKnown(double seconds)
        {
            var v = _ytVoice;
            if (v == null)
            {
                return;
            }

            var cue = v.Cue;
            // Differences under half a second are ignored, which saves a needless row refresh.
            if (Math.Abs(cue.YouTubeDurationSec - seconds) < 0.5)  // ignore tiny differences
            {
                return;
            }

            // The duration is stored on the cue, where the fade-out in YouTubeVolume relies on it.
            cue.YouTubeDurationSec = seconds;
            FindRow(cue)?.RefreshFromCue();
        }

        private void Yt_PlayerError(string message)
        {
            ShowYouTubeMessage(message);
            _yt?.SetStatus(message);
            if (_ytVoice != null)
            {
                // A player error stops the cue, so the cue list doesn't show a video that isn't
                // playing.
                _engine.StopCue(_ytVoice.Cue);
            }
        }

        private void Yt_HiddenByUser(object? sender, EventArgs e)
        {
            // Hiding the window by hand drops the user's claim on it and stops any video cue using
            // it.
            _ytOpenedByUser = false;
            RememberYouTubeBounds();
            if (_ytVoice != null)
            {
                _engine.StopCue(_ytVoice.Cue);
                UpdateTransportState();
            }
        }

        private void ShowYouTubeMessage(string text)
        {
            _ytMessage = "⚠ " + text;
            // The warning stays on the status line for 8 seconds.
            _ytMessageUntil = DateTime.Now.AddSeconds(8);
            UpdateStatusLine();
        }

        /// <summary>
        /// A row's progress bar, for a playing YouTube cue: the part of the video it'll play (start→end),
        /// so the bar runs 0–100% over exactly what's heard and the countdown reads to the end point.
        /// Returns false while the player hasn't reported a duration.
        /// </summary>
        private bool YouTubeRowProgress(Voice v, ref double progress, ref string timeText)
        {
            if (v != _ytVoice || _yt == null || _yt.Duration <= 0)
            {
                return false;
            }

            var cue = v.Cue;
            // A set end point is capped at the real duration, e.g. EndSec 200 on a 180 s video
            // ends at 180.
            var end = cue.EndSec > cue.StartSec + 0.05 ? Math.Min(cue.EndSec, _yt.Duration) : _yt.Duration;
            // The 0.1 s floor keeps the division from reaching zero. With start 30, end 90 and the
            // player at 45 s, at is 15, total is 60, progress is 0.25 and the text reads 45 s
            // left.
            var total = Math.Max(0.1, end - cue.StartSec);
            // This is clamped while the player sits before the start point or after the end point.
            var at = Math.Max(0, Math.Min(total, _yt.CurrentTime - cue.StartSec));
            progress = at / total;
            timeText = "-" + Theme.FormatTime(TimeSpan.FromSeconds(total - at));
            return true;
        }

        /// <summary>The Quick Hit buttons in playlist order (page by page, then top to bottom, left to right).</summary>
        private List<HitButton> GetHitButtons()
        {
            // This order, page then row then column, is also the 1-based numbering HitOscBase
            // falls back to.
            return hitGrid.Hits.OrderBy(b => b.Item.HitPage).ThenBy(b => b.Item.GridY).ThenBy(b => b.Item.GridX).ToList();
        }

        // ════════════════════════════════ quick hit buttons ════════════════════════════════

        private async void AddHits(IEnumerable<string> files)
        {
            if (!DesignerOnly())
            {
                return;
            }

            var list = files.ToList();
            if (!PickImportProfile(list.Count, out var profile))
            {
                return;
            }

            var failed = new List<string>();
            var added = false;
            var page = hitGrid.CurrentPage;
            // Stays null until the first multichannel file is answered, then the same choice is
            // reused for the rest through the ref.
            bool? multiChoice = null;
            var total = list.Count;
            var done = 0;
            if (_busyBar != null)
            {
                _busyBar.Progress = 0;  // per-file fill under the spinner while a video's audio is being pulled out
            }

            foreach (var f in list)
            {
                done++;
                SetBusy((MediaImport.IsVideo(f) ? "Extracting the audio from: " : "Importing file: ")
                       + Path.GetFileName(f) + (total > 1 ? $"  ({done} of {total})" : ""));
                if (_busyBar != null)
                {
                    // The bar shows the share of files done before this one: the third of four
                    // shows 0.5. A single file gets -1 instead.
                    _busyBar.Progress = total > 1 ? (double)(done - 1) / total : -1;
                }
                if (MediaImport.IsVideo(f) && !Features.VideoImport)
                {
                    failed.Add(Path.GetFileName(f) + " — video import is part of VellaVia Pro");
                    continue;
                }

                CueItem item;
                try
                {
                    var playable = await MediaImport.PrepareAsync(f);
                    // The form can close during the await, so nothing else is touched after that.
                    if (IsDisposed)
                    {
                        return;
                    }
                    var created = playable;
                    // The CueItem is built off the UI thread. Only the result comes back here.
                    item = await Task.Run(() => new CueItem(created));
                    if (IsDisposed)
                    {
                        return;
                    }
                    if (MediaImport.IsVideo(f))
                    {
                        item.DisplayName = Path.GetFileNameWithoutExtension(f);
                    }

                    HandleMultichannel(item, list.Count > 1, ref multiChoice);
                    ApplyDefaults(item, true, profile);
                    // Pages can change during the awaits, so the page is clamped to the last one
                    // that still exists.
                    AddHitButton(item, Math.Min(page, _hitPages.Count - 1));
                    added = true;
                }
                catch (Exception ex)
                {
                    // A failed file is noted and the loop moves on. All failures are shown
                    // together at the end.
                    failed.Add(Path.GetFileName(f) + " — " + ex.Message);
                }
            }

            if (_busyBar != null)
            {
                _busyBar.Progress = -1;
            }
            SetBusy(null);
            if (added)
            {
                // Layout and the dirty mark happen once, after all files, and only if something
                // was added.
                hitGrid.LayoutHits();
                MarkDirty();
            }

            ShowSkipped(failed);
        }

        private HitButton AddHitButton(CueItem item, int placeOnPage = -1)
        {
            // Buttons are sized in grid squares: a missing size gets the default, an oversized one is capped.
            item.GridW = item.GridW < 1 ? 2 : Math.Min(4, item.GridW);
            item.GridH = item.GridH < 1 ? 2 : Math.Min(8, item.GridH);
            // A negative page keeps the item's saved page and grid position unchanged.
            if (placeOnPage >= 0)
            {
                PlaceHit(item, placeOnPage);
            }

            var b = new HitButton(item)
            {
                ContextMenuStrip = cmsQuickHit,
                ArrangeMode = hitGrid.ArrangeMode
            };
            b.Click += HitButton_Click;
            b.GridChanged += (s, e) => MarkDirty();

            // Files dragged onto a button are handled like a drop on the panel behind it.
            b.DragEnter += hitGrid_DragOver;
            b.DragOver += hitGrid_DragOver;
            b.DragDrop += hitGrid_DragDrop;

            hitGrid.Controls.Add(b);
            UpdateHitButtonText(b);
            return b;
        }

        /// <summary>Places a loaded item on a page at its saved position if free, else the first free spot.</summary>
        private void PlaceHit(CueItem item, int page)
        {
            var spot = hitGrid.FindFreeSpot(item, page, item.GridW, item.GridH);
            item.HitPage = page;
            item.GridX = spot.X;
            item.GridY = spot.Y;
        }

        private void UpdateHitButtonText(HitButton b)
        {
            var item = b.Item;
            if (item.IsMissing)
            {
                b.Tags = "";
                tipMain.SetToolTip(b, item.MissingFileName + " wasn't found. Click to find it.");
                b.Invalidate();
                return;
            }

            var t = item.Triggers;
            var tags = new List<string>();
            if (item.Disabled)
            {
                // DISABLED goes first, so it always leads the tag line.
                tags.Add("DISABLED");   // first — a switched-off button needs to be unmistakable
            }
            if (t.KeyEnabled && t.Key != KeyCode.None)
            {
                tags.Add(KeyMap.Describe(KeyCodes.ToKeys(t.Key)));
            }
            if (t.MidiEnabled)
            {
                tags.Add("MIDI " + MidiNames.NoteName(t.MidiNote));
            }
            if (t.ClockEnabled)
            {
                tags.Add("AT " + t.ClockTime);
            }
            if (t.TimecodeEnabled)
            {
                // The loopback tag only shows with Ultimate. Otherwise any timecode trigger reads
                // TC.
                tags.Add(t.TimecodeLoopback && Features.Ultimate ? "TC LOOP" : "TC");
            }
            if (t.OscEnabled && !string.IsNullOrWhiteSpace(t.OscAddress))
            {
                tags.Add("OSC");
            }
            if (t.DmxEnabled)
            {
                tags.Add("DMX " + t.DmxChannel);
            }
            if (item.DuckOthers)
            {
                tags.Add("DUCK");
            }
            if (item.StopAllOthers)
            {
                tags.Add("STOP ALL");
            }

            b.Tags = string.Join(" · ", tags);
            tipMain.SetToolTip(b, item.DisplayName
                                  + (string.IsNullOrWhiteSpace(item.Notes) ? "" : "\r\n" + item.Notes)
                                  + "\r\nOSC: " + HitOscBase(b) + "/play  (or /stop, /pause, /restart …)"
                                  + "\r\n" + (item.Disabled
                                      ? "Disabled · right-click to edit"
                                      : "Click to play once · right-click to edit, duplicate, move or remove"));
            b.Invalidate();
        }

        /// <summary>Drives page pips, the progress bars and the elapsed/remaining readout for every Quick Hit.</summary>
        private void UpdateHitPlayStates()
        {
            var pagesPlaying = new HashSet<int>();
            foreach (var b in hitGrid.Hits)
            {
                var v = _hitEngine.GetVoice(b.Item);
                if (v == null)
                {
                    b.SetPlayState(false, false, 0);
                    continue;
                }

                // Fade-outs and panics eat time off the end — the bar should reach its right at the
                // cue's actual finish, not at its trigger point. Infinite when a forever loop's ending
                // is unknown → the bar follows the current pass instead.
                var total = v.TotalLengthSeconds;
                // Without a known finite total, the bar shows the current pass instead: 20 s into
                // a 40 s pass reads 0.5.
                var progress = double.IsInfinity(total) || total <= 0
                    ? (v.Length.TotalSeconds > 0 ? v.Elapsed.TotalSeconds / v.Length.TotalSeconds : 0)
                    : v.TotalElapsedSeconds / total;
                b.SetPlayState(true, v.IsPaused, progress);
                pagesPlaying.Add(b.Item.HitPage);
            }

            pageTabs.SetPlayingPages(pagesPlaying);
        }

        /// <summary>OSC address stem for a Quick Hit button: /quickhit/&lt;slug of its name&gt;.</summary>
        private string HitOscBase(HitButton b)
        {
            var slug = OscMessage.Slug(b.Item.DisplayName);
            if (slug.Length == 0)
            {
                // A name with no slug characters falls back to the button's position in the
                // playlist. That address changes when buttons are moved, added or removed.
                slug = (GetHitButtons().IndexOf(b) + 1).ToString();
            }

            return "/quickhit/" + slug;
        }

        /// <summary>The next (or previous) sounding Quick Hit button on the same page, for chained hits.</summary>
        private HitButton AdjacentHit(HitButton from, int direction)
        {
            var page = GetHitButtons().Where(x => x.Item.HitPage == from.Item.HitPage).ToList();
            // Disabled and missing buttons are skipped. The search stops at the page's edge and
            // never wraps.
            for (var i = page.IndexOf(from) + direction; i >= 0 && i < page.Count; i += direction)
            {
                var item = page[i].Item;
                if (!item.Disabled && !item.IsMissing)
                {
                    return page[i];
                }
            }

            // Returns null when no sounding neighbour exists. FireHit treats null as the end of a
            // chain.
            return null!;
        }

        /// <summary>Plays a Quick Hit button once, applying its stop-all / stop-previous / start-next behaviours.</summary>
        /// <param name="fromClick">True for a click (a missing file relinks instead of erroring).</param>
        private void FireHit(HitButton b, bool fromClick)
        {
            // A null button, e.g. past the end of a StartNext chain, ends here quietly.
            if (b == null || b.IsDisposed || BackupBlocks())
            {
                return;
            }

            var item = b.Item;
            if (item.IsMissing)
            {
                if (fromClick)
                {
                    Relink(item);   // relink instead of erroring
                }
                return;
            }
            if (item.Disabled)
            {
                return;
            }

            if (item.StopAllOthers)
            {
                // Queued follow-ons are dropped, so nothing starts after a stop-all.
                _pendingFollows.Clear();
                // null! excludes nothing, so the whole cue list fades.
                _engine.FadeOutAllExcept(null!, _transitionSec);
                _hitEngine.FadeOutAllExcept(item, _transitionSec);
            }
            else if (item.StopPrevious)
            {
                var prev = AdjacentHit(b, -1);
                if (prev != null)
                {
                    _hitEngine.FadeOutCue(prev.Item, _transitionSec);
                }
            }

            try
            {
                // If the hit isn't already playing, Restart returns false and a fresh one-shot is
                // fired.
                if (!_hitEngine.Restart(item))
                {
                    _hitEngine.Fire(item, 0, 1);     // one-shot
                }
                CueSendsNow(item, false);
                if (item.DuckOthers)
                {
                    _master.AddDucker(item);
                }
                b.SetPlayState(true, false, 0);
            }
            catch (Exception ex)
            {
                StageMessageBox.Show(this, "Couldn't play \"" + item.DisplayName + "\":\r\n" + ex.Message,
                    "Playback error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // A chain continues even when this button's playback threw. Each chained button may
            // chain further, up to the page's last sounding button.
            if (item.StartNext)
            {
                FireHit(AdjacentHit(b, 1), false);
            }
            UpdateTransportState();
        }

        private void HitButton_Click(object? sender, EventArgs e)
        {
            var b = (HitButton)sender!;
            // When clicks don't restart, a click on a playing button stops it instead of playing
            // it again on top.
            if (!Settings.HitClickRestarts && _hitEngine.GetVoice(b.Item) != null)
            {
                StopHit(b.Item);   // a playing button stops instead of firing on top of itself
                return;
            }
            FireHit(b, true);
        }

        /// <summary>Adds the panic widgets — a visible STOP beside the Arrange button, a tile-menu Stop item and an Enable/Disable item.</summary>
        private void AddHitStopControls()
        {
            // A big visible STOP button in the "Quick Hits" row, docked at its right. Always on
            // screen, DPI-scaled.
            btnStopHits = new Button
            {
                Text = "■  Stop",
                Dock = DockStyle.Right,
                Width = LogicalToDeviceUnits(70),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(190, 40, 40),
                ForeColor = Color.White,
                Font = btnArrangeHits.Font,
                Cursor = Cursors.Hand,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            btnStopHits.FlatAppearance.BorderSize = 0;
            tipMain.SetToolTip(btnStopHits, "Stop every quick hit, fading over the transition time (press again to cut them)");
            btnStopHits.Click += (s, e) => StopAllHits();
            pnlQuickHitsHeader.Controls.Add(btnStopHits);
            // Sending it to the back docks it outermost. The label then fills what's left.
            btnStopHits.SendToBack();           // docks outermost; the label fills what's left
            lblQuickHits.BringToFront();

            // A Stop item for a button's right-click menu (fades the same way the panic button does),
            // and a quiet way to take a button out of action without deleting it.
            mnuStopHit = new ToolStripMenuItem("Stop (fades over the transition time)");
            mnuStopHit.Click += (s, e) => { var hb = MenuHit(); if (hb != null) { StopHit(hb.Item); } };
            // Stop goes at the top of the menu.
            cmsQuickHit.Items.Insert(0, mnuStopHit);

            mnuToggleHit = new ToolStripMenuItem("Disable");
            mnuToggleHit.Click += (s, e) =>
            {
                if (!DesignerOnly()) { return; }
                var hb = MenuHit();
                if (hb == null || hb.IsDisposed)
                {
                    return;
                }
                hb.Item.Disabled = !hb.Item.Disabled;
                if (hb.Item.Disabled && _hitEngine.GetVoice(hb.Item) != null)
                {
                    StopHit(hb.Item);   // switching it off kills anything it was playing
                }
                hb.Invalidate();
                MarkDirty();
            };
            cmsQuickHit.Items.Insert(cmsQuickHit.Items.IndexOf(mnuHitSeparator), mnuToggleHit);
            cmsQuickHit.Opening += (s, e) =>
            {
                var hb = MenuHit();
                if (hb != null)
                {
                    mnuToggleHit.Text = hb.Item.Disabled ? "Enable" : "Disable";
                }
            };
        }

        /// <summary>Stops a Quick Hit button — fades over the transition time, or cuts it instantly when that's 0.</summary>
        private void StopHit(CueItem item)
        {
            var v = _hitEngine.GetVoice(item);
            if (v == null)
            {
                return;
            }

            // A first stop fades the voice. Stopping a voice that is already fading, or with a
            // transition time of 0, cuts it.
            if (_transitionSec > 0 && !v.Panicked)
            {
                _hitEngine.PanicCue(item, _transitionSec);
            }
            else
            {
                _hitEngine.StopCue(item);
            }
            UpdateTransportState();
        }

        /// <summary>Panic for the Quick Hit players: every tile fades over the transition time (press again to cut them).</summary>
        private void StopAllHits()
        {
            if (!_hitEngine.IsPlaying)
            {
                return;
            }

            // The same two steps apply to the panic button: it fades first, and a second press
            // cuts.
            if (_transitionSec > 0 && !_hitEngine.AllFadingOut)
            {
                _hitEngine.PanicAll(_transitionSec);
            }
            else
            {
                _hitEngine.StopAll();
            }
            UpdateTransportState();
        }

        private void HitEngine_CueFinished(Voice v)
        {
            // Only when the LAST voice of this cue ends (Restart/FireMore can stack several).
            if (_hitEngine.GetVoice(v.Cue) == null)
            {
                _master.RemoveDucker(v.Cue);
                CueSendsNow(v.Cue, true);

                var hit = hitGrid.Hits.FirstOrDefault(x => x.Item == v.Cue);
                if (hit != null)
                {
                    hit.SetPlayState(false, false, 0);
                    UpdateHitButtonText(hit);
                }
            }
            UpdateTransportState();
        }

        private void btnArrangeHits_Click(object? sender, EventArgs e)
        {
            if (!DesignerOnly())
            {
                return;
            }

            hitGrid.ArrangeMode = !hitGrid.ArrangeMode;
            btnArrangeHits.Text = hitGrid.ArrangeMode ? "✓ Done" : "Arrange";
            btnArrangeHits.BackColor = hitGrid.ArrangeMode ? Theme.Playhead : Theme.ControlBack;
            btnArrangeHits.ForeColor = hitGrid.ArrangeMode ? Color.Black : Theme.TextBright;
        }

        private HitButton? MenuHit()
        {
            return cmsQuickHit.SourceControl as HitButton;
        }

        private void cmsQuickHit_Opening(object? sender, CancelEventArgs e)
        {
            var b = MenuHit();
            if (b == null)
            {
                e.Cancel = true;
                return;
            }

            var designer = Access.IsDesigner;
            foreach (ToolStripItem mi in cmsQuickHit.Items)
            {
                mi.Visible = designer;
            }
            mnuRelinkHit.Visible = b.Item.IsMissing && designer;
            mnuStopHit.Visible = _hitEngine.GetVoice(b.Item) != null;
            mnuHitRehearsal.Visible = true;     // rehearsal is allowed everywhere
            if (!designer)
            {
                return;
            }
            ShowExportLock(mnuExportHit, mnuConvertHit);

            // The Move-to list is rebuilt on each opening and leaves out the button's own page.
            mnuMoveHitTo.DropDownItems.Clear();
            for (var p = 0; p < _hitPages.Count; p++)
            {
                if (p == b.Item.HitPage)
                {
                    continue;
                }

                // The page index is copied, because a for loop's variable is shared by every
                // lambda.
                var target = p;
                var mi = new ToolStripMenuItem(_hitPages[p]);
                mi.Click += (s, a) => MoveHitToPage(b, target);
                mnuMoveHitTo.DropDownItems.Add(mi);
            }
            if (mnuMoveHitTo.DropDownItems.Count > 0)
            {
                mnuMoveHitTo.DropDownItems.Add(new ToolStripSeparator());
            }

            var newPage = new ToolStripMenuItem("New page…");
            newPage.Click += (s, a) =>
            {
                var page = AddPage();
                if (page >= 0)
                {
                    MoveHitToPage(b, page);
                }
            };
            mnuMoveHitTo.DropDownItems.Add(newPage);
        }

        private void mnuEditHit_Click(object? sender, EventArgs e)
        {
            var b = MenuHit();
            if (b == null)
            {
                return;
            }

            OpenEditor(b.Item, isQuickHit: true, oscBase: HitOscBase(b), onApplied: () => HitEdited(b));
        }

        /// <summary>Keeps the button on screen and on the playlist after its settings are edited.</summary>
        private void HitEdited(HitButton b)
        {
            if (b.IsDisposed)
            {
                return;
            }

            var item = b.Item;
            AcceptChangedFileAfterEdit(item);
            // Only a button whose edited size or page now overlaps another is moved to the first
            // free spot.
            if (!hitGrid.IsFree(item, new Rectangle(item.GridX, item.GridY, item.GridW, item.GridH)))
            {
                PlaceHit(item, item.HitPage);     // size or page changed into someone's space
            }
            hitGrid.LayoutHits();
            UpdateHitButtonText(b);
        }

        private void mnuRelinkHit_Click(object? sender, EventArgs e)
        {
            var b = MenuHit();
            if (b != null)
            {
                Relink(b.Item);
            }
        }

        private void mnuDuplicateHit_Click(object? sender, EventArgs e)
        {
            if (!DesignerOnly())
            {
                return;
            }

            var b = MenuHit();
            if (b == null)
            {
                return;
            }

            var copy = b.Item.Clone();
            // The copy gets its own id, and its triggers are switched off so one key or note can't
            // fire both buttons.
            copy.CueId = Guid.NewGuid().ToString("N");
            copy.DisplayName = b.Item.DisplayName + " (copy)";
            copy.Triggers.DisableAll();
            AddHitButton(copy, b.Item.HitPage);   // lands on the original's page, in the first free spot
            hitGrid.LayoutHits();
            MarkDirty();
        }

        private void MoveHitToPage(HitButton b, int page)
        {
            if (!DesignerOnly())
            {
                return;
            }

            if (b.IsDisposed || page < 0 || page >= _hitPages.Count)
            {
                return;
            }

            PlaceHit(b.Item, page);
            hitGrid.LayoutHits();
            UpdateHitButtonText(b);
            MarkDirty();
        }

        private void mnuRemoveHit_Click(object? sender, EventArgs e)
        {
            if (!DesignerOnly())
            {
                return;
            }

            var b = MenuHit();
            if (b == null)
            {
                return;
            }

            if (StageMessageBox.Show(this, "Remove the quick hit  \"" + b.Item.DisplayName + "\"?"
                                      + "\r\n\r\n(Ctrl+Z undoes this.)",
                    "Remove quick hit", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            RemoveHit(b);
            hitGrid.LayoutHits();
            MarkDirty();
        }

        private void RemoveHit(HitButton b)
        {
            // Playback and ducking are ended, and any editor closed, before the button is
            // disposed.
            _hitEngine.StopCue(b.Item);
            _master.RemoveDucker(b.Item);
            CloseEditor(b.Item);
            hitGrid.Controls.Remove(b);
            b.Dispose();
        }

        // ════════════════════════════════ quick hit pages ════════════════════════════════

        private void RefreshPageTabs()
        {
            pageTabs.SetPages(_hitPages, hitGrid.CurrentPage);
        }

        private void pageTabs_SelectedIndexChanged(object? sender, EventArgs e)
        {
            hitGrid.CurrentPage = pageTabs.SelectedIndex;
        }

        private void pageTabs_AddClicked(object? sender, EventArgs e)
        {
            AddPage();
        }

        private void pageTabs_TabDoubleClicked(int index)
        {
            RenamePage(index);
        }

        private void pageTabs_TabRightClicked(int index, Point screenLocation)
        {
            if (!Access.IsDesigner)
            {
                return;
            }

            _menuPage = index;
            mnuPageLeft.Enabled = index > 0;
            mnuPageRight.Enabled = index < _hitPages.Count - 1;
            // The last remaining page can't be deleted.
            mnuPageDelete.Enabled = _hitPages.Count > 1;
            cmsHitPage.Show(screenLocation);
        }

        private void mnuPageRename_Click(object? sender, EventArgs e)
        {
            RenamePage(_menuPage);
        }

        private void mnuPageAdd_Click(object? sender, EventArgs e)
        {
            AddPage();
        }

        private void mnuPageLeft_Click(object? sender, EventArgs e)
        {
            MovePage(_menuPage, -1);
        }

        private void mnuPageRight_Click(object? sender, EventArgs e)
        {
            MovePage(_menuPage, +1);
        }

        private void mnuPageDelete_Click(object? sender, EventArgs e)
        {
            DeletePage(_menuPage);
        }

        // ════════════════════════════════ multi-page ════════════════════════════════

        /// <summary>A proper in-app edit box — WinForms' InputBox is a flat grey relic of VB6.</summary>
        private static string? AskPageName(string title, string current)
        {
            return StageDialog.AskText(Form.ActiveForm, title, "Page name", current);
        }
    }
}
