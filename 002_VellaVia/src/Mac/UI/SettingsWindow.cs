/*
 * Data types for the Settings window. PeakMatchLine is one row of a peak level match result.
 * SettingsHost bundles the delegates the window calls to read status from the rest of the program
 * and act on it, so the window never references those parts directly.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace VellaVia.Mac.UI;

// One line of a peak level match
public sealed class PeakMatchLine
{
    public int Number;
    public double OldDb;
    public double NewDb;
    public string Name = "";
    /// <summary>
    /// Negative infinity is the starting value until a peak is set.
    /// </summary>
    public double PeakDb = double.NegativeInfinity;
    public string Note = "";
}

// What the Settings window can reach
public sealed class SettingsHost
{
    public Func<string> OscLast, MidiLast, TimecodeIn, TimecodeOut, OscOutInfo, NowRunning;
    public Func<float> LtcLevel;
    public Action<bool> TimecodeRun;
    public Action<string> TimecodeLocate;
    public Func<int, byte[], (bool ok, long bytes, string info)> DmxSnapshot;
    public Func<Window, System.Threading.Tasks.Task> ExportCues, ImportCues, CueReport, CallSheet;
    public Func<bool> ProtectedRunning;
    public Func<double, bool, IProgress<string>, System.Threading.Tasks.Task<List<PeakMatchLine>>> MatchPeaks;
    /// <summary>
    /// UndoPeaks and SelectedCount return counts that the window can show.
    /// </summary>
    public Func<int> UndoPeaks, SelectedCount;
    public Action<int> TestSpeaker;
    public Func<List<OscDestination>, string, CueSend, string> TestSend;
}
