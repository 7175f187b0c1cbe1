namespace VellaVia;

/// <summary>How a cue plays and what it does when it ends.</summary>
public enum CueMode { PlayOnce, AutoFollow, PlayLoop, LoopThenNext, LoopForever, Devamp }

/// <summary>What a trigger (key, MIDI, OSC, DMX, clock, timecode) does to its cue.</summary>
public enum TriggerAction { Start, Stop, Panic }

/// <summary>Which engine a voice plays in, for ducking.</summary>
public enum DuckRole { Playlist, QuickHit, Preview }

/// <summary>This system's part in a main/backup pair.</summary>
public enum RedundancyRole { Off, Main, Backup }

/// <summary>
/// The address scheme of outgoing OSC feedback: Companion custom variables, every value as text
/// (Strings is the same format), or plain /vellavia/&lt;name&gt; addresses with typed values (SplitAddress).
/// The numbers are the Settings list's rows.
/// </summary>
public enum OscOutputFormat { CompanionCustomVariable, SplitAddress, Strings = CompanionCustomVariable }

/// <summary>Where incoming timecode comes from.</summary>
public enum TimecodeSource { None, Ltc, Mtc, MidiMtc, Loopback }

/// <summary>What the arrow keys do to the playhead of a playing cue.</summary>
public enum PlayheadKeysMode { Scrub, Jump }

/// <summary>The audio system the Windows program plays through; Engine is the separate engine process;
/// WaveOut is the classic engine (no shared bus: each sound on its own WaveOut output).</summary>
public enum AudioBackend { WasapiShared, WasapiExclusive, Asio, Dummy, Engine, WaveOut }
