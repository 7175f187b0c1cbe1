using NAudio.Wave;

namespace VellaVia;

/// <summary>The machine's playback endpoints: each voice opens its own output through them.</summary>
public interface IAudioOutputs
{
    /// <summary>True when the outputs mix into one main bus rather than one device stream per voice.</summary>
    bool HasMainBus { get; }

    IPlaybackOutput Open(ISampleProvider source, int deviceNumber, bool useMain, int latencyMs = 100);
}

/// <summary>One open playback of a voice's samples.</summary>
public interface IPlaybackOutput : IDisposable
{
    /// <summary>Raised once when the playback ends: null when it ran out or was stopped, else the error.</summary>
    event Action<Exception?>? Stopped;

    PlaybackState State { get; }
    void Play();
    void Pause();
    void Stop();
}

/// <summary>A cue's audio, addressable by frame so trims and loops land on exact samples.</summary>
public interface ICueSource : ISampleProvider
{
    long TotalFrames { get; }
    void SeekToFrame(long frame);
}

/// <summary>The change link to a protected-playback engine: each engine change is sent as one message.</summary>
public interface IEngineMirror
{
    void Send(System.Text.Json.Nodes.JsonObject message);
}

/// <summary>The UI thread of whichever program hosts the core.</summary>
public interface IUiDispatcher
{
    /// <summary>False before the UI is up or after it has closed.</summary>
    bool IsAvailable { get; }
    void Post(Action action);
}

/// <summary>Keeps stored secrets (the SMTP password) unreadable in the settings file.</summary>
public interface IPasswordVault
{
    string Protect(string plain);
    string Unprotect(string stored);
}

/// <summary>The program hosting a <see cref="ScriptViewHost"/>.</summary>
public interface IScriptViewApp
{
    bool IsDesigner { get; }
    string? ScriptFile { get; }
    string? ScriptMasterSet { get; set; }
    List<int>? ScriptHiddenPages { get; }
    void Fire(string action, string id);
    void Key(string code, bool shift, bool ctrl, bool alt);
    void HideScriptPage(int page);
    void RestoreScriptPages();
    void MarksNotSaved();
    void ScriptLoad();
    void ScriptRelink();
    void ScriptMenu();
    void SetMenu();
    void ScriptPageShown(int page, string tab, int pages);
}

/// <summary>What <see cref="ShowController.CueFinished"/> found when a cue ended.</summary>
public class CueEndResult
{
    /// <summary>Another voice of the same cue is still playing.</summary>
    public bool StillPlaying { get; set; }
    /// <summary>The cue's follow is due now.</summary>
    public bool FollowNow { get; set; }
}
