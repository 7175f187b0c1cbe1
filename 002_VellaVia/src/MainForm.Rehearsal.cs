using System.Linq;

namespace VellaVia;

public partial class MainForm
{
    /// <summary>Opens (or brings up) the rehearsal window of a cue or quick hit; the window used last is the one the
    /// remote and OSC steer. Pro-locked, and only for an item with an audio file.</summary>
    private void OpenRehearsal(CueItem? item)
    {
        if (item == null) return;
        if (!Features.Rehearsal) { EditionUi.ShowLocked(this, "Rehearsal mode", Edition.Pro); return; }
        if (!OscRehearsable(item))
        {
            StageMessageBox.Show(this, "Rehearsal mode needs a cue with an audio file (not an empty cue, a container, a YouTube link or a missing file).",
                "Rehearsal mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_rehearsals.TryGetValue(item, out var open) && !open.IsDisposed)
        {
            _lastRehearsal = open;
            if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
            open.Activate();
            return;
        }
        var win = new RehearsalForm(item.DisplayName, item.FilePath, _engine.DeviceNumber, _previewDevice);
        win.FormClosed += (_, _) =>
        {
            _rehearsals.Remove(item);
            if (ReferenceEquals(_lastRehearsal, win)) _lastRehearsal = _rehearsals.Values.LastOrDefault();
        };
        win.Activated += (_, _) => _lastRehearsal = win;
        _rehearsals[item] = win;
        _lastRehearsal = win;
        win.Show(this);
    }

    /// <summary>REHEARSAL MODE on the cue and quick-hit menus: offered to show runners too.</summary>
    private void BuildRehearsalMenus()
    {
        var cueItem = mnuCueRehearsal = new ToolStripMenuItem("REHEARSAL MODE…") { ShortcutKeyDisplayString = "Ctrl+R" };
        cueItem.Click += (_, _) => { var row = MenuRow(); if (row != null) OpenRehearsal(row.Cue); };
        cmsCue.Items.Insert(1, cueItem);          // just under SET AS NEXT CUE
        cmsCue.Opening += (_, _) =>
        {
            var row = MenuRow();
            cueItem.Text = "REHEARSAL MODE…" + (Features.Rehearsal ? "" : "  (Pro)");
            cueItem.Enabled = row != null && (!Features.Rehearsal || OscRehearsable(row.Cue));
        };
        var hitItem = mnuHitRehearsal = new ToolStripMenuItem("REHEARSAL MODE…");
        hitItem.Click += (_, _) => { var hit = MenuHit(); if (hit != null) OpenRehearsal(hit.Item); };
        cmsQuickHit.Items.Insert(0, new ToolStripSeparator());
        cmsQuickHit.Items.Insert(0, hitItem);
        cmsQuickHit.Opening += (_, _) =>
        {
            var hit = MenuHit();
            hitItem.Text = "REHEARSAL MODE…" + (Features.Rehearsal ? "" : "  (Pro)");
            hitItem.Enabled = hit != null && (!Features.Rehearsal || OscRehearsable(hit.Item));
        };
    }
}
