namespace VellaVia;

using System.Runtime.InteropServices;

/// <summary>Tick marks under a TrackBar drawn with TickStyle.None, placed on the thumb's own
/// path: the native channel and thumb rectangles where Windows gives them, otherwise the
/// standard geometry (the thumb's centre travels the width less one thumb and a margin).</summary>
public static class FaderTicks
{
    const int TBM_GETTHUMBRECT = 0x0419, TBM_GETCHANNELRECT = 0x041A;

    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr SendRectMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Rect lParam);

    /// <summary>Draws, on the track's parent, a mark every <paramref name="stepValue"/> from Minimum
    /// just under the track; every <paramref name="majorEvery"/>-th is strong. The lengths are logical
    /// pixels.</summary>
    public static void Draw(Graphics g, TrackBar track, int stepValue, int majorEvery, int minorLength, int majorLength)
    {
        if (track == null || !track.Visible || !track.IsHandleCreated || stepValue <= 0) return;
        int travelLeft, travel;
        if (!NativeTravel(track, out travelLeft, out travel))
        {
            int thumbW = track.LogicalToDeviceUnits(11), margin = track.LogicalToDeviceUnits(8);
            travelLeft = margin + thumbW / 2;
            travel = Math.Max(1, track.Width - 2 * margin - thumbW);
        }
        int range = Math.Max(1, track.Maximum - track.Minimum);
        int top = track.Bottom;
        using Pen minor = new(Color.FromArgb(110, 110, 124)), major = new(Color.FromArgb(170, 170, 184));
        for (int val = track.Minimum; val <= track.Maximum; val += stepValue)
        {
            int x = track.Left + travelLeft + (int)Math.Round((double)travel * (val - track.Minimum) / range);
            bool strong = (val - track.Minimum) % (stepValue * Math.Max(1, majorEvery)) == 0;
            g.DrawLine(strong ? major : minor, x, top, x, top + track.LogicalToDeviceUnits(strong ? majorLength : minorLength));
        }
    }

    // The thumb centre's start and travel, in the track's own coordinates, from the native control.
    static bool NativeTravel(TrackBar track, out int left, out int travel)
    {
        left = travel = 0;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        try
        {
            Rect channel = new(), thumb = new();
            SendRectMessage(track.Handle, TBM_GETCHANNELRECT, IntPtr.Zero, ref channel);
            SendRectMessage(track.Handle, TBM_GETTHUMBRECT, IntPtr.Zero, ref thumb);
            int thumbW = Math.Max(1, thumb.Right - thumb.Left);
            left = channel.Left + thumbW / 2;
            travel = Math.Max(1, channel.Right - channel.Left - thumbW);
            return channel.Right > channel.Left;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}
