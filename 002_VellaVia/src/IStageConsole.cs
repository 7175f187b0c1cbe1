/*
 * Declares the contract a stage console drives: the show's cue, hit-page and hit lists, transport
 * commands with their captions, colours and toggled states, the master level with its bounds and
 * peak readout, a show timer, per-item actions addressed by string id, keyboard routing,
 * script-file management and console locking. Calls that may open a window take an IWin32Window
 * owner.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VellaVia
{
    // What the stage console works against: the show, its cues and hits, the transport,
    // the master level, the show timer and the script.
    public interface IStageConsole
    {
        string ShowName { get; }
        List<ConsoleCue> GetCues();
        List<string> GetHitPages();
        List<ConsoleHit> GetHits();

        void Go();
        string GoCaption { get; }
        Color GoBackColor { get; }
        string KeyHint(string button);
        void TogglePause();
        bool IsPaused { get; }
        void StopAll();
        void Panic();
        void StopHits();
        void ToggleDim();
        bool IsDimmed { get; }
        void ToggleMute();
        bool IsMuted { get; }

        /// <summary>
        /// Only MasterDb is settable; the bounds are read-only, so a caller learns the level's
        /// range from the implementation instead of fixing it itself.
        /// </summary>
        int MasterDb { get; set; }
        int MasterMinDb { get; }
        int MasterMaxDb { get; }
        int TransitionTenths { get; set; }
        /// <summary>
        /// Both peaks come back through the ref arguments rather than a return value, so a caller
        /// passes its own left and right variables to be filled.
        /// </summary>
        void GetPeaks(ref float peakLeft, ref float peakRight);

        string ShowTimerText { get; }
        string ShowTimerCaption { get; }
        bool ShowTimerRunning { get; }
        void ShowTimerToggle();
        void ShowTimerLap();
        void ShowTimerEnd();
        void ShowTimerReset();

        /// <summary>
        /// Each of these names its cue or hit by string id, not by list index.
        /// </summary>
        void GoCue(string id);
        void SetNextCue(string id);
        void StopCue(string id);
        void FireHit(string id);
        bool HandleKey(Keys keyData, bool numpadEnter);

        string ScriptFile { get; }
        bool CanChangeScript { get; }
        void ChooseScriptFile(IWin32Window owner);
        void RelinkScript(IWin32Window owner);
        void ChooseScriptWebPage(IWin32Window owner);
        void RemoveScript(IWin32Window owner);
        void MakeCallSheet(IWin32Window owner);
        string ScriptMasterSet { get; set; }
        /// <summary>
        /// Getter only: the hidden-page list is changed through HideScriptPage and
        /// RestoreScriptPages.
        /// </summary>
        List<int> ScriptHiddenPages { get; }
        void HideScriptPage(int pageNumber);
        void RestoreScriptPages();
        bool IsDesigner { get; }
        void MarksNotSaved();
        void ScriptPageShown(int pageNumber, string tabName, int pageCount);

        void LockConsole();
        bool IsLocked { get; }
    }
}
