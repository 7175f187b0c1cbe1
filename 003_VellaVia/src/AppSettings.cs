using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaVia;

/// <summary>
/// This computer's settings (not the show's), kept as JSON in settings.json in the VellaVia
/// application-data folder. <see cref="Current"/> is the live copy; settings dialogs edit a
/// <see cref="Clone"/> and copy it back.
/// </summary>
public class AppSettings
{
    /// <summary>Enums are kept by name, so a file stays readable and survives reordered enums.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly object SaveGate = new object();

    /// <summary>The folder of the settings and the other per-user files.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "VellaVia");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>The settings in use, set at startup from <see cref="Load"/>.</summary>
    public static AppSettings Current { get; set; } = new AppSettings();

    /// <summary>
    /// Reads the settings file. A missing file gives the defaults; an unreadable one is logged,
    /// copied aside as settings.json.bad and also gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            return Repair(JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Warn("The settings couldn't be read; the defaults are used.", ex);
            try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings file (write-then-move, so a failed write never clips it).
    /// Throws when the file can't be written.</summary>
    public void Save()
    {
        lock (SaveGate)
        {
            Directory.CreateDirectory(Folder);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, ToJson());
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>A deep copy: lists and their items are new.</summary>
    public AppSettings Clone() => Repair(JsonSerializer.Deserialize<AppSettings>(ToJson(), JsonOptions));

    /// <summary>Makes every setting a (deep) copy of <paramref name="other"/>'s.</summary>
    public void CopyFrom(AppSettings other)
    {
        AppSettings copy = other.Clone();
        foreach (PropertyInfo p in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(this, p.GetValue(copy));
    }

    /// <summary>True when every setting equals <paramref name="other"/>'s.</summary>
    public bool SameAs(AppSettings other) => other != null && ToJson() == other.ToJson();

    /// <summary>The new-cue defaults (every New* setting) as an unnamed profile.</summary>
    public DefaultsProfile CaptureCueProfile() => DefaultsProfile.Capture(this, "");

    /// <summary>
    /// How far one arrow-key press moves a waveform's playhead: the jump length in Jump mode,
    /// otherwise a small step of 1% of the visible span.
    /// </summary>
    public double PlayheadKeyStep(double visibleSpanSec) =>
        PlayheadKeysMode == (int)VellaVia.PlayheadKeysMode.Jump
            ? Math.Max(0.1, Math.Min(600, PlayheadJumpSec))
            : Math.Max(0.01, visibleSpanSec / 100);

    /// <summary>
    /// The Companion variable prefix as it can be sent: letters, digits, '_' and '-' only, with
    /// leading and trailing '_' trimmed. " fx 1 " gives "fx1".
    /// </summary>
    public static string CleanPrefix(string prefix) =>
        new string((prefix ?? "").Where(c => char.IsLetterOrDigit(c) && c < 128 || c == '_' || c == '-').ToArray()).Trim('_');

    private string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>A file that says null (or a list written as null) gives empty lists.</summary>
    private static AppSettings Repair(AppSettings? s)
    {
        s ??= new AppSettings();
        s.RecentPlaylists ??= new List<string>();
        s.OscDestinations ??= new List<OscDestination>();
        s.DefaultsProfiles ??= new List<DefaultsProfile>();
        s.ShowControlLibrary ??= new List<ShowControlLibraryItem>();
        return s;
    }

    // ---- licence and updates ----
    public string LicenseKey { get; set; } = "";
    public string LicenseActivation { get; set; } = "";
    public DateTime? LicenseLastCheckUtc { get; set; }
    /// <summary>The licence server's address; empty = none (the licence client answers as offline).</summary>
    public string LicenseServerUrl { get; set; } = "";
    /// <summary>The update server's address; empty = none (the update check answers as offline).</summary>
    public string UpdateServerUrl { get; set; } = "";
    public bool CheckUpdatesAtStartup { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string SkippedUpdateVersion { get; set; } = "";

    // ---- audio ----
    public AudioBackend AudioBackend { get; set; } = AudioBackend.WasapiShared;
    public string AudioDeviceKey { get; set; } = "";
    public int AudioBufferMs { get; set; } = 10;
    public string OutputDevice { get; set; } = "";
    public string PreviewDevice { get; set; } = "";
    public string MacOutputDevice { get; set; } = "";
    public SpeakerLayout OutputLayout { get; set; } = SpeakerLayout.Stereo;
    public double SpeakerTestDb { get; set; } = -20;
    public bool ProtectedPlayback { get; set; }

    // ---- playback and keys ----
    public double PanicFadeSec { get; set; } = 1.5;
    public bool ShowTimerKeepsRunningOnStop { get; set; }
    public bool HitClickRestarts { get; set; } = true;
    public bool CueWaveforms { get; set; } = true;
    public bool GoSpace { get; set; } = true;
    public bool GoEnter { get; set; } = true;
    public bool GoNumpadEnter { get; set; } = true;
    public bool GoNumpadPlus { get; set; } = true;
    public bool DisableEscStop { get; set; }
    public bool DisableMute { get; set; }
    public KeyCode PauseKey { get; set; } = KeyCode.P;
    /// <summary>(int)PlayheadKeysMode: what the arrow keys do to a waveform's playhead.</summary>
    public int PlayheadKeysMode { get; set; } = (int)VellaVia.PlayheadKeysMode.Scrub;
    public double PlayheadJumpSec { get; set; } = 5;

    // ---- new-cue defaults (DefaultsProfile copies every New* property) ----
    public CueMode NewMode { get; set; } = CueMode.PlayOnce;
    public int NewLoopCount { get; set; } = 2;
    public double NewFadeInSec { get; set; }
    public double NewFadeOutSec { get; set; }
    public double NewVolumeDb { get; set; }
    public double NewPostWaitSec { get; set; }
    public double NewGoLockSec { get; set; }
    public bool NewStopAllOthers { get; set; }
    public bool NewStopPrevious { get; set; }
    public bool NewStartNext { get; set; }
    public bool NewDuckOthers { get; set; }
    public double NewDuckPercent { get; set; } = 50;
    public bool NewDuckHits { get; set; }
    public bool NewMidiOn { get; set; }
    public int NewMidiChannel { get; set; }
    public int NewMidiStart { get; set; }
    public TriggerAction NewMidiAction { get; set; } = TriggerAction.Start;
    public bool NewDmxOn { get; set; }
    public int NewDmxStart { get; set; } = 1;
    public TriggerAction NewDmxAction { get; set; } = TriggerAction.Start;
    public bool NewDefaultsForHits { get; set; }
    public List<DefaultsProfile> DefaultsProfiles { get; set; } = new List<DefaultsProfile>();
    public bool AskProfileOnImport { get; set; } = true;

    // ---- files and folders ----
    public string LastPlaylist { get; set; } = "";
    public List<string> RecentPlaylists { get; set; } = new List<string>();
    public string ShowsFolder { get; set; } = "";
    public string CollectFolder { get; set; } = "";
    public string MediaFolder { get; set; } = "";
    public string FfmpegPath { get; set; } = "";
    public int BackupCopies { get; set; } = 10;
    public int AutoSaveMinutes { get; set; } = 5;

    // ---- email ----
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    /// <summary>Wrapped by <see cref="Mailer.Protect"/>, never in the clear.</summary>
    public string SmtpPassword { get; set; } = "";
    public string EmailFrom { get; set; } = "";
    public string EmailFromName { get; set; } = "VellaVia";
    public string EmailTo { get; set; } = "";

    // ---- access ----
    public UserLevel UserLevel { get; set; } = UserLevel.Designer;
    public string DesignerPassword { get; set; } = "";
    public string RecoveryCodeHash { get; set; } = "";
    public string LockPinHash { get; set; } = "";
    public bool LockBlocksRemote { get; set; }

    // ---- MIDI, timecode in ----
    public string MidiInput { get; set; } = "";
    public string MtcInput { get; set; } = "";
    public string LtcInput { get; set; } = "";
    public int LtcChannel { get; set; }
    public TimecodeSource TimecodeSource { get; set; } = TimecodeSource.None;

    // ---- timecode out: mode and rate are list indexes ----
    public int TcOutMode { get; set; }
    public int TcOutRate { get; set; } = 1;
    public string TcOutMidiDevice { get; set; } = "";
    public string TcOutLtcDevice { get; set; } = "";
    public int TcOutLtcChannel { get; set; } = 1;
    public double TcOutLtcLevelDb { get; set; } = -12;
    public int TcOutLtcOffsetMs { get; set; }
    public bool TcOutFollowCues { get; set; }
    public int TcOutMidiStartNote { get; set; } = -1;
    public int TcOutMidiStopNote { get; set; } = -1;
    public int TcOutDmxChannel { get; set; }

    // ---- OSC in and out ----
    public bool OscEnabled { get; set; }
    public int OscPort { get; set; } = 53000;
    public string OscBindAddress { get; set; } = "";
    public List<OscDestination> OscDestinations { get; set; } = new List<OscDestination>();
    public bool CueOscOutEnabled { get; set; } = true;
    public bool CueMidiOutEnabled { get; set; } = true;
    public string CueMidiOut { get; set; } = "";
    public bool OscOutEnabled { get; set; }
    public string OscOutHost { get; set; } = "127.0.0.1";
    public int OscOutPort { get; set; } = 12321;
    public OscOutputFormat OscOutFormat { get; set; } = OscOutputFormat.CompanionCustomVariable;
    public string OscOutPrefix { get; set; } = "sc";
    public int OscOutRate { get; set; } = 10;
    public List<ShowControlLibraryItem> ShowControlLibrary { get; set; } = new List<ShowControlLibraryItem>();

    // ---- Art-Net DMX in and out ----
    public bool ArtNetEnabled { get; set; }
    public string ArtNetBindAddress { get; set; } = "";
    public int ArtNetNet { get; set; }
    public int ArtNetSubnet { get; set; }
    public int ArtNetUniverse { get; set; }
    public int DmxMasterVolumeChannel { get; set; }
    public int DmxTransitionChannel { get; set; }
    public int DmxDimChannel { get; set; }
    public bool DmxOutEnabled { get; set; }
    public string DmxOutHost { get; set; } = "";
    public int DmxOutNet { get; set; }
    public int DmxOutSubnet { get; set; }
    public int DmxOutUniverse { get; set; }

    // ---- main/backup pair ----
    public RedundancyRole BackupRole { get; set; } = RedundancyRole.Off;
    public string BackupPairName { get; set; } = "VellaVia";
    public string BackupSecret { get; set; } = "";
    public int BackupPort { get; set; } = 53101;
    public string BackupPeer { get; set; } = "";
    public int BackupTakeoverMs { get; set; } = 750;
    public int BackupOffsetMs { get; set; }
    public bool BackupSendTimecodeWhileFollowing { get; set; }
    public bool BackupAutoUpdateShow { get; set; }
    public string BackupSwitchKind { get; set; } = "osc";
    public string BackupSwitchTarget { get; set; } = "";
    public string BackupSwitchMessage { get; set; } = "";

    // ---- web remote ----
    public bool WebRemoteEnabled { get; set; }
    public int WebRemotePort { get; set; } = 8080;
    public string WebRemotePin { get; set; } = "";

    // ---- windows ----
    public int WindowLeft { get; set; }
    public int WindowTop { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool YouTubeOnTop { get; set; }
    public bool YouTubeSignedIn { get; set; }
    /// <summary>The YouTube window's bounds as text ("x,y,w,h"); empty = not placed yet.</summary>
    public string YouTubeWindowBounds { get; set; } = "";
    public double ScriptSplit { get; set; } = 0.6;
    public bool ScriptOnLeft { get; set; }
    public int ScriptHitsHeight { get; set; } = 150;
    public bool ScriptDarkPages { get; set; }
    public string ScriptMarkSet { get; set; } = "";
}
