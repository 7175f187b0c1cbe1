namespace VellaVia;

/// <summary>
/// The cue list's host: the cue pages' strip on top, the list below it with a slim scrollbar in the
/// VellaVia palette standing in for the native one, and the list end (hint and drop area) after the last row.
/// </summary>
public partial class MainForm
{
    /// <summary>Puts the designer's list into a host panel with the slim scrollbar and the list end.</summary>
    private void SetUpPlaylistScrolling()
    {
        // The host takes the list's place, and its place in the docking order.
        int index = Controls.GetChildIndex(flpPlaylist);
        _listHost = new Panel { Dock = DockStyle.Fill, BackColor = flpPlaylist.BackColor };
        SuspendLayout();
        Controls.Remove(flpPlaylist);
        Controls.Add(_listHost);
        Controls.SetChildIndex(_listHost, index);
        flpPlaylist.Dock = DockStyle.None;
        _listHost.Controls.Add(flpPlaylist);

        _listScroll = new SlimScrollBar { Visible = false };
        _listHost.Controls.Add(_listScroll);
        _listScroll.BringToFront();
        // The bar proposes a position; the list takes it and the bar follows the list.
        _listScroll.Scrolled += value => { flpPlaylist.AutoScrollPosition = new Point(0, value); SyncListScroll(); };
        _listScroll.Wheel += delta =>
        {
            flpPlaylist.AutoScrollPosition = new Point(0, Math.Max(0, -flpPlaylist.AutoScrollPosition.Y - delta));
            SyncListScroll();
        };

        // The list end acts like the empty part of the list: drop, double-click to add, right-click menu.
        _listEnd = new ListEndPanel { AllowDrop = true, ContextMenuStrip = cmsPlaylist };
        _listEnd.DragEnter += flpPlaylist_DragOver;
        _listEnd.DragOver += flpPlaylist_DragOver;
        _listEnd.DragDrop += flpPlaylist_DragDrop;
        _listEnd.DragLeave += flpPlaylist_DragLeave;
        _listEnd.MouseDoubleClick += flpPlaylist_MouseDoubleClick;
        flpPlaylist.Controls.Add(_listEnd);

        _listHost.Resize += (_, _) => LayoutListHost();
        ResumeLayout(true);
        LayoutListHost();
        UpdateListEnd();
    }

    /// <summary>Places the page strip (when shown), the list and the slim scrollbar in the host.</summary>
    private void LayoutListHost()
    {
        if (_listHost == null) return;
        int w = _listHost.ClientSize.Width, h = _listHost.ClientSize.Height;
        int top = cuePageTabs != null && cuePageTabs.Visible ? CuePageTabsHeight : 0;
        cuePageTabs?.SetBounds(0, 0, w, CuePageTabsHeight);
        // The list is a native scrollbar wider than the host, so that bar is clipped away.
        flpPlaylist.SetBounds(0, top, w + SystemInformation.VerticalScrollBarWidth, Math.Max(0, h - top));
        int barW = LogicalToDeviceUnits(10), inset = LogicalToDeviceUnits(4);
        _listScroll?.SetBounds(w - barW - LogicalToDeviceUnits(2), top + inset, barW, Math.Max(0, h - top - 2 * inset));
        SyncListScroll();
    }

    /// <summary>Brings the slim scrollbar in step with the list (cheap: nothing repaints when nothing moved).</summary>
    private void SyncListScroll()
    {
        if (_listScroll == null) return;
        _listScroll.SetRange(flpPlaylist.DisplayRectangle.Height, flpPlaylist.ClientSize.Height, -flpPlaylist.AutoScrollPosition.Y);
    }

    /// <summary>Keeps the list end after the last row, as wide as a row, filling what the rows leave of the view.</summary>
    private void UpdateListEnd()
    {
        if (_listEnd == null || _listEnd.IsDisposed) return;
        var shown = GetRows().Where(r => r.Visible).ToList();
        _listEnd.Empty = shown.Count == 0;
        int last = flpPlaylist.Controls.Count - 1;
        if (flpPlaylist.Controls.GetChildIndex(_listEnd) != last) flpPlaylist.Controls.SetChildIndex(_listEnd, last);
        // Example: a 600 px view with 10 px padding and rows taking 400 px leaves 177 px.
        int used = shown.Sum(r => r.Height + r.Margin.Vertical);
        int room = flpPlaylist.ClientSize.Height - flpPlaylist.Padding.Vertical - used - _listEnd.Margin.Vertical;
        var size = new Size(RowWidth(), Math.Max(LogicalToDeviceUnits(shown.Count == 0 ? 160 : 64), room));
        if (_listEnd.Size != size) _listEnd.Size = size;
    }

    /// <summary>Does this key belong to the text box that has the focus (typing, editing, moving the caret)?
    /// Then it isn't a cue's trigger key. Function keys never type.</summary>
    private bool KeyIsForTyping(Keys keyData)
    {
        if (!IsTypingText()) return false;
        Keys key = keyData & Keys.KeyCode;
        return key < Keys.F1 || key > Keys.F24;
    }
}
