namespace VellaVia.Mac.Platform;

/// <summary>What the timecode output sends. The order is the Settings list's, and the stored number.</summary>
public enum TimecodeOutMode { Off, Mtc, Ltc, Both, Internal }
