/*
 * Holds the settings window's fixed color palette and its audio backend order, plus a click
 * handler that forwards to FlowGoKeys.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VellaVia;

/// <summary>
/// The Settings window.
/// </summary>
public partial class SettingsForm : Form
{
    /// <summary>
    /// FromArgb with three arguments gives fully opaque colors.
    /// </summary>
    private static readonly Color BkTextColor = Color.FromArgb(235, 235, 240);
    private static readonly Color BkDimColor = Color.FromArgb(140, 140, 152);
    private static readonly Color BkFieldColor = Color.FromArgb(44, 44, 52);

    // The two editions, marked by color: blue = Ultimate, orange = Pro.
    private static readonly Color UltimateColor = Color.FromArgb(80, 228, 255);
    private static readonly Color ProColor      = Color.FromArgb(235, 175, 50);

    /// <summary>
    /// Fixed order of the five audio backends, shared by every instance.
    /// </summary>
    private static readonly AudioBackend[] EngineOrder =
    {
        AudioBackend.WaveOut, AudioBackend.WasapiShared, AudioBackend.WasapiExclusive, AudioBackend.Asio, AudioBackend.Dummy
    };

    /// <summary>
    /// Ignores the sender and event args and just calls FlowGoKeys.
    /// </summary>
    private void FlowGoKeys_Click(object s, EventArgs e) => FlowGoKeys();
}
