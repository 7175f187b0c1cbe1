using System.Collections.Generic;
using System.Linq;

namespace VellaVia
{
    /// <summary>
    /// Show-time model: the cue list, the Playhead (the row GO / SPACE fires next), and all the
    /// GO / pause / stop rules. The window only draws these. Pure logic + the two Voice engines;
    /// no UI or file I/O, so the playback rules stay unit-testable.
    /// </summary>
    public sealed class ShowRunner
    {
        /// <summary>
        /// The runner subscribes to both engines' finish events here and never unsubscribes, so it
        /// lives as long as the ShowController it wraps.
        /// </summary>
        public ShowRunner(ShowController show)
        {
            Show = show;
            Show.Engine.CueFinished += Engine_CueFinished;
            Show.HitEngine.CueFinished += HitEngine_CueFinished;
        }

        public ShowController Show { get; }

        /// <summary>The workspace's cues, in list order.</summary>
        public List<CueItem> Cues { get; } = new List<CueItem>();
        /// <summary>The always-present quick-hit cart.</summary>
        public List<CueItem> Hits { get; } = new List<CueItem>();

        CueItem _playhead;

        /// <summary>The row GO / SPACE fires next.</summary>
        public CueItem Playhead
        {
            get => _playhead;
            set
            {
                // Reassigning the same row raises no PlayheadChanged.
                if (_playhead == value) return;
                _playhead = value;
                PlayheadChanged?.Invoke(value);
            }
        }

        public event System.Action<CueItem> PlayheadChanged;
        public event System.Action<string> Status;

        /// <summary>Fires the START messages of a cue.</summary>
        public System.Action<CueItem> SendStartMessages { get; set; }
        /// <summary>Fires the STOP messages of a cue that wound down on its own.</summary>
        public System.Action<CueItem> SendStopMessages { get; set; }
        /// <summary>Fires when Stop or Panic is invoked directly.</summary>
        public event System.Action Stopping;

        /// <summary>Asks the workspace to start a time-code container's run — true if it handled the container.</summary>
        public System.Func<CueItem, bool> StartContainerRun { get; set; }
        public event System.Action<bool> PauseChanged;

        /// <summary>True while an output refuses everything — GO, the hit cart and SPACE then
        /// make no sound; the window calls the attempt out instead.</summary>
        public System.Func<bool> Blocked { get; set; }
        public event System.Action BlockedAttempt;
        /// <summary>
        /// With no Blocked callback set, nothing is ever refused.
        /// </summary>
        public bool IsBlocked => Blocked != null && Blocked();

        /// <summary>
        /// Every refusal raises BlockedAttempt, so the window can call out each refused GO, pause,
        /// stop or hit.
        /// </summary>
        bool Refused()
        {
            if (!IsBlocked)
                return false;
            BlockedAttempt?.Invoke();
            return true;
        }

        /// <summary>The model position of a cue (-1 when it isn't in the workspace).</summary>
        public int IndexOf(CueItem cue) => cue == null ? -1 : Cues.IndexOf(cue);

        /// <summary>Whether this list entry stands for a disabled cue or a disabled group.</summary>
        public bool IsSkipped(CueItem cue)
        {
            if (cue.Disabled)
                return true;
            // A row inside a disabled group counts as skipped even when the row itself is enabled.
            if (cue.Nested)
            {
                var parent = ContainerOf(cue);
                if (parent != null && parent.Disabled)
                    return true;
            }
            return false;
        }

        /// <summary>The group a row belongs to, or null when it is not grouped.</summary>
        public CueItem ContainerOf(CueItem cue)
        {
            var i = cue != null && cue.Nested ? IndexOf(cue) : -1;
            // Walks upward through nested rows; the first unnested row that isn't a container ends
            // the search.
            for (int k = i - 1; k >= 0; k--)
            {
                if (Cues[k].IsContainer) return Cues[k];
                if (!Cues[k].Nested) return null;
            }
            return null;
        }

        /// <summary>A group's rows, in order, without the container row itself.</summary>
        public List<CueItem> ChildrenOf(CueItem container)
        {
            var result = new List<CueItem>();
            int i = IndexOf(container);
            if (i < 0) return result;
            // A group's rows are the unbroken run of nested rows right after the container.
            for (int k = i + 1; k < Cues.Count && Cues[k].Nested; k++)
                result.Add(Cues[k]);
            return result;
        }

        /// <summary>The row after <paramref name="cue"/> that is not disabled — null at the end.</summary>
        public CueItem NextEnabled(CueItem cue)
        {
            int i = IndexOf(cue);
            if (i < 0) return null;
            for (int k = i + 1; k < Cues.Count; k++)
                if (!IsSkipped(Cues[k])) return Cues[k];
            return null;
        }

        /// <summary>The last non-disabled row before <paramref name="cue"/> — null at the top.
        /// Rows of a disabled group and container rows are skipped too.</summary>
        public CueItem PreviousEnabled(CueItem cue)
        {
            int i = IndexOf(cue);
            for (int k = i - 1; k >= 0; k--)
                if (!IsSkipped(Cues[k]) && !Cues[k].IsContainer) return Cues[k];
            return null;
        }

        /// <summary>The clicked row when it is usable, otherwise the next usable one.</summary>
        public CueItem FirstEnabledFrom(CueItem cue) =>
            cue == null ? null : IsSkipped(cue) ? NextEnabled(cue) : cue;

        /// <summary>Moves the Playhead one row up or down the workspace (UI steer keys).</summary>
        public void StepPlayhead(int step)
        {
            if (Cues.Count == 0)
                return;
            // With no Playhead, stepping down lands on the first row and stepping up on the last.
            // Otherwise the result is clamped: with 5 rows and the Playhead on row 4, a step of +1
            // stays on row 4.
            int current = Playhead == null ? (step > 0 ? -1 : Cues.Count) : IndexOf(Playhead);
            int index = System.Math.Max(0, System.Math.Min(Cues.Count - 1, current + step));
            Playhead = Cues[index];
        }

        /// <summary>Stops and discards all playback and loads a new workspace.</summary>
        public void Load(IEnumerable<CueItem> cues, IEnumerable<CueItem> hits)
        {
            Show.Engine.StopAll();
            Show.HitEngine.StopAll();
            Show.PendingFollows.Clear();
            Cues.Clear();
            Cues.AddRange(cues);
            Hits.Clear();
            Hits.AddRange(hits);
            // Clearing the field first makes the setter raise PlayheadChanged even when the new
            // first cue is the same object as the old Playhead.
            _playhead = null;
            Playhead = Cues.FirstOrDefault();
        }

        /// <summary>Raised after Cues changed (add / remove / reorder / group).</summary>
        public event System.Action ListChanged;

        /// <summary>Expands a group so its children go wherever the container is.</summary>
        public List<CueItem> WithChildren(IEnumerable<CueItem> items)
        {
            // The set drops duplicates and children that were also picked on their own.
            var set = new HashSet<CueItem>();
            foreach (var c in items)
            {
                if (c == null || IndexOf(c) < 0)
                    continue;
                set.Add(c);
                if (c.IsContainer)
                    foreach (var child in ChildrenOf(c)) set.Add(child);
            }
            return Cues.Where(set.Contains).ToList(); // keep list order
        }

        /// <summary>Put cues at a workspace slot.</summary>
        public void Insert(int index, IEnumerable<CueItem> cues)
        {
            var insert = cues.ToList();
            if (insert.Count == 0)
                return;
            if (index < 0 || index > Cues.Count)
                index = Cues.Count;

            // A cue dropped between two rows of a group joins it.
            bool inGroup = index > 0
                           && (Cues[index - 1].IsContainer || Cues[index - 1].Nested)
                           && index < Cues.Count && Cues[index].Nested;
            foreach (var c in insert)
                if (!c.IsContainer)
                    c.Nested = inGroup;

            Cues.InsertRange(index, insert);
            if (Playhead == null)
                Playhead = Cues.FirstOrDefault();
            NormalizeNesting();
            ListChanged?.Invoke();
        }

        /// <summary>Moves cues to a workspace slot (a group drags along; the nested flag follows
        /// the neighbour it lands next to).</summary>
        public void Move(IEnumerable<CueItem> items, int index)
        {
            var moving = WithChildren(items);
            if (moving.Count == 0)
                return;
            if (index < 0 || index > Cues.Count)
                index = Cues.Count;

            // First row after the drop that is not moving — the insert point in the shrunk list.
            CueItem anchor = index < Cues.Count ? Cues[index] : null;
            // Walks forward past rows that are moving themselves, so the anchor still exists after
            // they are removed.
            for (; anchor != null && moving.Contains(anchor);
                   anchor = Cues.IndexOf(anchor) + 1 < Cues.Count
                       ? Cues[Cues.IndexOf(anchor) + 1] : null)
            {
            }

            foreach (var c in moving)
                Cues.Remove(c);

            // With no anchor, the rows go to the end of the list.
            int at = anchor == null ? Cues.Count : Cues.IndexOf(anchor);
            var before = at > 0 ? Cues[at - 1] : null;
            // Rows join the group the drop lands in.
            bool inGroup = before != null
                           && ((before.IsContainer && !before.Collapsed)
                               || (!before.IsContainer && before.Nested)
                               || (before.IsContainer && before.Collapsed && anchor != null && anchor.Nested));

            if (moving.Any(c => c.IsContainer))
            {
                // A group never lands inside another one: it goes behind that group's rows.
                if (before != null && (before.IsContainer || before.Nested))
                    while (at < Cues.Count && Cues[at].Nested)
                        at++;
                inGroup = false;
            }

            foreach (var c in moving)
                if (!c.IsContainer && !(c.Nested && moving.Any(m => m.IsContainer)))
                    c.Nested = inGroup;

            Cues.InsertRange(at, moving);
            NormalizeNesting();
            ListChanged?.Invoke();
        }

        /// <summary>Groups the chosen rows (removed wherever they sat) under a new container row
        /// named <paramref name="name"/> ("Group" when blank). Returns the new container row.</summary>
        public CueItem Group(IEnumerable<CueItem> items, string name)
        {
            var picked = items.Where(c => c != null && !c.IsContainer && IndexOf(c) >= 0)
                .OrderBy(IndexOf).ToList();
            if (picked.Count == 0)
                return null;

            var container = CueItem.CreateContainer(string.IsNullOrWhiteSpace(name) ? "Group" : name);
            container.CuePage = picked[0].CuePage;

            int at = IndexOf(picked[0]);
            // When the first picked row is grouped, the new group goes behind that whole group, so
            // it never lands inside it.
            if (picked[0].Nested)
                while (at < Cues.Count && (Cues[at].Nested || picked.Contains(Cues[at])))
                    at++;
            while (at < Cues.Count && picked.Contains(Cues[at]))
                at++;
            // The anchor is the first row that is not picked, so it is still in the list after the
            // picked rows are removed.
            var anchor = at < Cues.Count ? Cues[at] : null;

            foreach (var c in picked)
                Cues.Remove(c);
            at = anchor == null ? Cues.Count : Cues.IndexOf(anchor);
            // Skipping nested rows keeps the new container from splitting an existing group. At
            // the very top of the list nothing is skipped.
            while (at > 0 && at < Cues.Count && Cues[at].Nested)
                at++;

            foreach (var c in picked)
                c.Nested = true;
            Cues.Insert(at, container);
            Cues.InsertRange(at + 1, picked);
            NormalizeNesting();
            ListChanged?.Invoke();
            return container;
        }

        /// <summary>Moves cues into a group's last row; rows already in that group are skipped.
        /// Returns how many moved.</summary>
        public int MoveIntoContainer(IEnumerable<CueItem> items, CueItem container)
        {
            if (container == null || !container.IsContainer || IndexOf(container) < 0)
                return 0;
            var picked = items.Where(c => c != null && !c.IsContainer && IndexOf(c) >= 0
                                          && !ReferenceEquals(ContainerOf(c), container))
                .OrderBy(IndexOf).ToList();
            if (picked.Count == 0)
                return 0;
            // Removing the rows first lets the container's last child be found in the shrunk list,
            // so the insert index is right.
            foreach (var c in picked)
                Cues.Remove(c);
            var children = ChildrenOf(container);
            var last = children.Count > 0 ? children[children.Count - 1] : container;
            int at = Cues.IndexOf(last) + 1;
            foreach (var c in picked)
            {
                c.Nested = true;
                c.CuePage = container.CuePage;
            }
            Cues.InsertRange(at, picked);
            NormalizeNesting();
            ListChanged?.Invoke();
            return picked.Count;
        }

        /// <summary>Breaks a group apart: its rows stay in place as normal cues.</summary>
        public void Ungroup(CueItem container)
        {
            if (container == null || !container.IsContainer || IndexOf(container) < 0)
                return;
            foreach (var child in ChildrenOf(container))
                child.Nested = false;
            if (ReferenceEquals(Playhead, container))
                Playhead = NextEnabled(container);
            Show.CancelFollowsFrom(container);
            Cues.Remove(container);
            ListChanged?.Invoke();
        }

        /// <summary>Pulls grouped rows out to their own place behind the group.</summary>
        public void TakeOutOfGroup(IEnumerable<CueItem> items)
        {
            var picked = items.Where(c => c != null && c.Nested && IndexOf(c) >= 0)
                .OrderBy(IndexOf).ToList();
            if (picked.Count == 0)
                return;
            // Working from the bottom up, each row is inserted before the ones already placed
            // behind the group, which keeps their original order.
            foreach (var c in picked.AsEnumerable().Reverse())
            {
                var container = ContainerOf(c);
                Cues.Remove(c);
                c.Nested = false;
                int at = container == null ? Cues.Count : IndexOf(container) + 1;
                // Moves past the group's remaining rows. Rows already taken out have Nested
                // cleared, so they stop the walk.
                while (at < Cues.Count && Cues[at].Nested)
                    at++;
                Cues.Insert(at, c);
            }
            NormalizeNesting();
            ListChanged?.Invoke();
        }

        /// <summary>Removes cues from the workspace, handing the Playhead on the way there.</summary>
        public void Remove(IEnumerable<CueItem> items)
        {
            var doomed = items.Where(c => IndexOf(c) >= 0).ToList();
            if (doomed.Count == 0)
                return;
            // The new Playhead is found before anything is removed: the first row after it that is
            // not being removed, or null.
            var playhead = doomed.Contains(Playhead)
                ? Cues.Skip(IndexOf(Playhead) + 1).FirstOrDefault(c => !doomed.Contains(c))
                : Playhead;
            foreach (var cue in doomed)
            {
                if (cue.IsContainer)
                    foreach (var child in ChildrenOf(cue))
                        child.Nested = false; // the rows survive, just ungrouped

                // Silence it — a removed cue must not keep playing off-screen.
                Show.Engine.StopCue(cue);
                Show.CancelFollowsFrom(cue);
                // This must run while the cue is still in the list. Otherwise NextEnabled would no
                // longer find it as any follow's target.
                Show.PendingFollows.RemoveAll(p => ReferenceEquals(NextEnabled(p.Source), cue));

                Cues.Remove(cue);
            }
            NormalizeNesting();
            // Set only after NormalizeNesting, so listeners see the final list.
            Playhead = playhead;
            ListChanged?.Invoke();
        }

        /// <summary>Sorts the workspace by page, then list order; pages are clamped to the
        /// page count and rows cut off from their group's page are ungrouped.</summary>
        public void SortByPage(int pageCount)
        {
            pageCount = System.Math.Max(1, pageCount);
            // With pageCount 3, a page of 5 becomes 2 and a page of -1 becomes 0.
            foreach (var c in Cues)
                c.CuePage = System.Math.Max(0, System.Math.Min(pageCount - 1, c.CuePage));
            // Ordering by the original index keeps rows on the same page in their old order.
            var sorted = Cues.Select((cue, i) => (cue, i)).OrderBy(x => x.cue.CuePage)
                .ThenBy(x => x.i).Select(x => x.cue).ToList();
            Cues.Clear();
            Cues.AddRange(sorted);
            CueItem container = null;
            foreach (var c in Cues)
            {
                if (c.IsContainer) container = c;
                else if (c.Nested && container != null && c.CuePage != container.CuePage) c.Nested = false;
                else if (!c.Nested) container = null;
            }
            NormalizeNesting();
            if (Playhead != null && IndexOf(Playhead) < 0)
                Playhead = Cues.FirstOrDefault();
            ListChanged?.Invoke();
        }

        /// <summary>Makes the nesting flags consistent (containers are never nested, a row
        /// that follows no group never is).</summary>
        public void NormalizeNesting()
        {
            for (int i = 0; i < Cues.Count; i++)
            {
                var c = Cues[i];
                // Rule: a row can only be nested when the row above is a container or another
                // nested row.
                if (c.IsContainer)
                    c.Nested = false;
                else if (c.Nested && (i == 0 || (!Cues[i - 1].IsContainer && !Cues[i - 1].Nested)))
                    c.Nested = false;
            }
        }

        /// <summary>Tells the workspace a cue edit changed something the window shows.</summary>
        public void NotifyChanged() => ListChanged?.Invoke();

        /// <summary>GO / SPACE: panic re-escalation, release a pending devamp, resume a pause, or
        /// fire the Playhead cue.</summary>
        public void Go()
        {
            // The order matters. Panic re-escalation, devamp release and the GO lock all come
            // before resuming a pause, and resuming comes before firing a new cue.
            if (Refused())
                return;
            if (Show.GoBounced())
                return;
            if (Show.ReleaseDevamp())
            {
                Status?.Invoke("Devamp: this pass plays to its end, then the next cue starts.");
                return;
            }
            if (Show.IsGoLocked(out double seconds, out CueItem brake))
            {
                Status?.Invoke($"GO is locked for {seconds:0.0} s by \"{brake?.DisplayName}\".");
                return;
            }
            // While paused, GO only resumes; it never also fires the Playhead cue.
            if (Show.Engine.IsPaused)
            {
                Show.Engine.ResumeAll(Show.TransitionSec);
                PauseChanged?.Invoke(false);
                return;
            }
            var cue = FirstEnabledFrom(Playhead);
            if (cue != null)
                Fire(cue, true);
        }

        /// <summary>Starts a cue; a start-next continues into its next; a group plays
        /// its first non-disabled child.</summary>
        public void Fire(CueItem cue, bool movePlayhead)
        {
            if (cue == null || Refused())
                return;
            if (cue.IsContainer)
            {
                var kids = ChildrenOf(cue);
                // A time-code container whose run the workspace takes over plays no children here.
                // The Playhead still jumps past the group's last row.
                if (!cue.Disabled && cue.TcOutOn && StartContainerRun != null && StartContainerRun(cue))
                {
                    if (movePlayhead)
                        Playhead = NextEnabled(kids.Count > 0 ? kids[kids.Count - 1] : cue);
                    return;
                }
                if (!cue.Disabled)
                    SendStartMessages?.Invoke(cue);
                // A disabled group sends no START messages and plays no child; the Playhead just
                // moves past it.
                var first = cue.Disabled ? null : kids.FirstOrDefault(k => !k.Disabled);
                if (first != null)
                {
                    Fire(first, movePlayhead);
                    return;
                }
                if (movePlayhead)
                    Playhead = NextEnabled(kids.Count > 0 ? kids[kids.Count - 1] : cue);
                return;
            }
            if (cue.Disabled)
            {
                if (movePlayhead)
                    Playhead = NextEnabled(cue);
                return;
            }
            if (cue.IsMissing)
            {
                // A rotten media link at show time must not take the list down — skip audibly.
                Status?.Invoke("\"" + cue.DisplayName + "\" can't play: its sound file is missing.");
                if (movePlayhead)
                    Playhead = NextEnabled(cue);
                return;
            }

            // A manual GO supersedes a pending start-next delay into this same cue — one start per cue.
            Show.PendingFollows.RemoveAll(p => p.WithStart && ReferenceEquals(NextEnabled(p.Source), cue));
            try
            {
                // A failed start is logged and reported, but the Playhead still advances and
                // start-next still runs, so the show can go on.
                Show.StartCue(cue, cue.StopPrevious ? PreviousEnabled(cue) : null, c => SendStartMessages?.Invoke(c));
            }
            catch (System.Exception ex)
            {
                Log.Warn($"Couldn't play \"{cue.DisplayName}\".", ex);
                Status?.Invoke($"Couldn't play \"{cue.DisplayName}\": " + ex.Message);
            }
            var next = NextEnabled(cue);
            if (movePlayhead)
                Playhead = next;
            // Delays under 0.05 s count as none. The next cue fires at once, recursively, so a
            // chain of start-next cues all go together.
            if (cue.StartNext && next != null && cue.StartNextDelaySec >= 0.05)
            {
                Log.Info($"\"{cue.DisplayName}\" has \"Start the next cue as well\": the next cue starts {cue.StartNextDelaySec:0.0#} s after it.");
                Show.QueueStartNext(cue, cue.StartNextDelaySec);
            }
            else if (cue.StartNext && next != null)
            {
                // No delay: the next one plays together with this one.
                Fire(next, movePlayhead);
            }
        }

        /// <summary>A cue's auto-continue: hand over to the cue after it.</summary>
        public void FireFollow(CueItem from)
        {
            var next = NextEnabled(from);
            if (next != null)
                Fire(next, ReferenceEquals(FirstEnabledFrom(Playhead), next));
        }

        /// <summary>Quick-Fire a cart button.</summary>
        public void FireHit(CueItem hit)
        {
            if (hit == null || hit.Disabled || hit.IsMissing || Refused())
                return;
            if (hit.StopAllOthers)
            {
                // Stop-all-others also drops every pending follow and fades the whole main list,
                // not just other hits.
                Show.PendingFollows.Clear();
                Show.Engine.FadeOutAllExcept(null, Show.TransitionSec);
                Show.HitEngine.FadeOutAllExcept(hit, Show.TransitionSec);
            }
            else if (hit.StopPrevious)
            {
                // Shortest release: the hit just before it in the cart.
                var prev = AdjacentHit(hit, -1);
                if (prev != null)
                    Show.HitEngine.FadeOutCue(prev, Show.TransitionSec);
            }
            try
            {
                // A hit that is still playing is restarted instead of getting a second voice. Only
                // when Restart returns false is a fresh voice fired.
                if (!Show.HitEngine.Restart(hit))
                    Show.HitEngine.Fire(hit, 0, 1);
                SendStartMessages?.Invoke(hit);
                if (hit.DuckOthers)
                    Show.Master.AddDucker(hit);
            }
            catch (System.Exception ex)
            {
                Log.Warn($"Couldn't play quick hit \"{hit.DisplayName}\".", ex);
                Status?.Invoke($"Couldn't play \"{hit.DisplayName}\": " + ex.Message);
            }
            // Macro: kick the next quick hit too.
            if (hit.StartNext)
                FireHit(AdjacentHit(hit, 1));
        }

        /// <summary>The hit beside this one in the cart, or null.</summary>
        CueItem AdjacentHit(CueItem hit, int step)
        {
            int at = Hits.IndexOf(hit);
            if (at < 0)
                return null;
            at += step;
            return at < 0 || at >= Hits.Count ? null : Hits[at];
        }

        //
        // Pausing, stopping, panic
        //

        /// <summary>Space key: resume all when paused, otherwise pause all.</summary>
        public void TogglePause()
        {
            if (Refused())
                return;
            if (Show.Engine.IsPaused)
            {
                Show.Engine.ResumeAll(Show.TransitionSec);
                PauseChanged?.Invoke(false);
                return;
            }
            if (Show.Engine.IsPlaying)
                Show.Engine.PauseAll(Show.TransitionSec);
            // Raised even when nothing was playing, so the window shows paused state either way.
            PauseChanged?.Invoke(true);
        }

        /// <summary>Stop = the transition-time fade to silence.</summary>
        public void Stop()
        {
            if (Refused())
                return;
            // Listeners hear about the stop before any sound is faded.
            Stopping?.Invoke();
            Show.StopAllSound();
        }

        /// <summary>Panic = a hard mute to silence in the given fade time.</summary>
        public void Panic(double fadeSec)
        {
            if (Refused())
                return;
            Stopping?.Invoke();
            Show.PanicAllSound(fadeSec);
        }

        /// <summary>Runs the named action of every trigger the rules match (cue buttons and quick
        /// hits alike). No-op while an output is blocked.</summary>
        public bool DispatchTriggers(System.Func<CueItem, TriggerAction?> test)
        {
            if (IsBlocked) return false; // the blocked-output guard: no trigger acts
            bool any = false;
            // Both loops run over copies, so a change to a list while an action runs can't break
            // the enumeration.
            foreach (var cue in Cues.ToList()) { var a = test(cue); if (a != null) { RunTrigger(cue, a.Value); any = true; } }
            foreach (var hit in Hits.ToList()) { var a = test(hit); if (a != null) { RunHitTrigger(hit, a.Value); any = true; } }
            return any;
        }

        /// <summary>Runs one trigger action on a cue button.</summary>
        public void RunTrigger(CueItem cue, TriggerAction action)
        {
            if (cue == null || cue.Disabled)
                return;
            switch (action)
            {
                case TriggerAction.Start:
                    // Trigger starts never move the Playhead.
                    Fire(cue, false);
                    break;
                case TriggerAction.Stop:
                    Show.CancelFollowsFrom(cue);
                    Show.Engine.StopCue(cue);
                    break;
                case TriggerAction.Panic:
                    Show.CancelFollowsFrom(cue);
                    Show.Engine.PanicCue(cue, PanicFadeSec);
                    break;
            }
        }

        /// <summary>The panic fade for trigger panics.</summary>
        public double PanicFadeSec { get; set; } = 1.5;

        /// <summary>Quick hits honour the same three actions (a hit cannot wait for GO, so Start
        /// fires it immediately).</summary>
        public void RunHitTrigger(CueItem hit, TriggerAction action)
        {
            if (hit == null || hit.Disabled || hit.IsMissing)
                return;
            switch (action)
            {
                case TriggerAction.Start:
                    FireHit(hit);
                    break;
                case TriggerAction.Stop:
                    Show.HitEngine.FadeOutCue(hit, Show.TransitionSec);
                    break;
                case TriggerAction.Panic:
                    Show.HitEngine.PanicCue(hit, PanicFadeSec);
                    break;
            }
        }

        /// <summary>A DMX channel changed: rising past the threshold fires the Start triggers,
        /// falling below fires the stop-on-release cues.</summary>
        public void DmxChanged(int channel, int oldValue, int newValue)
        {
            // Only crossings of 128 count. A move from 100 to 200 is rising; 200 to 150 does
            // nothing, and so does holding a level.
            bool rising = oldValue < 128 && newValue >= 128;
            bool falling = oldValue >= 128 && newValue < 128;
            if (rising)
                DispatchTriggers(c => TriggerRules.MatchIf(c.Triggers.DmxEnabled
                    && c.Triggers.DmxChannel == channel, c.Triggers.DmxAction));
            else if (falling)
                DispatchTriggers(c => TriggerRules.MatchIf(c.Triggers.DmxEnabled
                    && c.Triggers.DmxChannel == channel && c.Triggers.DmxStopOnRelease
                    && c.Triggers.DmxAction == TriggerAction.Start, TriggerAction.Stop));
        }

        //
        // Tick (playing state and on-completion follows)
        //

        /// <summary>Advances the engines and resolves early on-completion follows; dt in seconds.</summary>
        public void Tick(double dt)
        {
            // The engines keep being serviced while blocked, so fades and finished voices still
            // resolve.
            Show.Engine.Service();
            Show.HitEngine.Service();
            if (IsBlocked)
                return; // an output refuses everything — no follows firing either
            foreach (var v in Show.Engine.ActiveVoices)
            {
                if (Show.CheckEarlyFollow(v))
                    FireFollow(v.Cue);
            }
            // Post-wait countdowns and start-next delays counting down.
            Show.CountDownFollows(dt, OnFollowResolved);
        }

        void OnFollowResolved(PendingFollow p)
        {
            if (p.WithStart)
                Log.Info($"\"{p.Source.DisplayName}\" started {p.Source.StartNextDelaySec:0.0#} s ago: \"Start the next cue as well\" starts the next cue.");
            else
                Log.Info($"Post-wait done after \"{p.Source.DisplayName}\": the next cue starts.");
            FireFollow(p.Source);
        }

        void Engine_CueFinished(Voice v)
        {
            // A cue that was removed still gets its ducking cleared, but only once no other voice
            // of it remains.
            if (IndexOf(v.Cue) < 0)
            {
                // A cue that left its workspace — still clear its ducking.
                if (Show.Engine.GetVoice(v.Cue) == null)
                    Show.Master.RemoveDucker(v.Cue);
                return;
            }
            var result = Show.CueFinished(v);
            // The finish is always booked in Show first. Only the STOP messages and the follow are
            // held back while blocked.
            if (IsBlocked)
                return;
            if (!result.StillPlaying)
                SendStopMessages?.Invoke(v.Cue); // a devamp keeps going — STOP only when it winds down
            var pending = Show.PendingFollowAfter(v.Cue);
            if (pending != null)
                Log.Info($"\"{v.Cue.DisplayName}\" ended: the next cue starts after its {v.Cue.PostWaitSec:0.0#} s post-wait.");
            if (result.FollowNow)
                FireFollow(v.Cue);
        }

        void HitEngine_CueFinished(Voice v)
        {
            // With several copies of a hit playing, only the last one to finish clears the ducking
            // and sends STOP.
            if (Show.HitEngine.GetVoice(v.Cue) != null)
                return; // another copy still plays
            Show.Master.RemoveDucker(v.Cue);
            if (!IsBlocked)
                SendStopMessages?.Invoke(v.Cue);
        }

        //
        // Now playing display
        //

        /// <summary>The panel's wait read-out for this cue — “NEXT IN …” while a start-next delay
        /// counts down, “POST-WAIT …” while a post-wait counts down, “PRE-WAIT …” while a
        /// negative post-wait counts down to the cue's end, or null when nothing is waiting.</summary>
        public string WaitCountdown(CueItem cue)
        {
            var followNext = Show.PendingStartNextAfter(cue);
            if (followNext != null)
                return "NEXT IN\n" + WaitText(followNext.Remaining);
            // Post-wait counters are only shown for cues that continue into the next cue. A wait
            // under 0.05 s either way counts as none.
            if (!cue.PlaysNext || cue.IsContainer || System.Math.Abs(cue.PostWaitSec) < 0.05)
                return null;
            var pending = Show.PendingFollowAfter(cue);
            if (pending != null)
                return "POST-WAIT\n" + WaitText(pending.Remaining);
            var v = Show.Engine.GetVoice(cue);
            // Only for a negative post-wait, and only on an auto-follow cue or on the last pass of
            // a looping one.
            if (cue.PostWaitSec < 0 && v != null && !v.FollowFired && !v.IsPaused
                && (cue.Mode == CueMode.AutoFollow
                    || (v.TotalPasses > 0 && v.CurrentPass >= v.TotalPasses)))
            {
                // With a length of 30 s, 25 s elapsed and a post-wait of -2 s, the read-out shows
                // 3.0 s.
                double preWait = (v.Length - v.Elapsed).TotalSeconds + cue.PostWaitSec;
                if (preWait > 0)
                    return "PRE-WAIT\n" + WaitText(preWait);
            }
            return null;
        }

        public static string WaitText(double sec)
        {
            sec = System.Math.Max(0, sec);
            // 75.3 s reads "1:15.3"; 42.26 s reads "42.3 s"; a negative value reads "0.0 s".
            return sec >= 60 ? (int)(sec / 60) + ":" + (sec % 60).ToString("00.0")
                             : sec.ToString("0.0") + " s";
        }

        /// <summary>The most recently started cue that is still playing, or null.</summary>
        public CueItem NowPlaying
        {
            get
            {
                Voice oldest = null;
                // The voice with the least total elapsed time is the one that started last.
                foreach (var v in Show.Engine.ActiveVoices)
                    if (oldest == null || v.TotalElapsedSeconds < oldest.TotalElapsedSeconds)
                        oldest = v;
                return oldest?.Cue;
            }
        }
    }
}
