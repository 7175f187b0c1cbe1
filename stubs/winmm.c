/*
 * Stand-in for winmm.dll (Windows multimedia: MIDI ports, wave in/out devices, timer resolution)
 * for running the Windows program under Mono on Linux, where no winmm exists. It answers the
 * entry points VellaVia and NAudio call as a Windows machine with no MIDI port and no wave device
 * would: every device count is 0, asking a device's capabilities or opening one fails with
 * MMSYSERR_BADDEVICEID, and the timer-resolution calls succeed. Built by stubs/build.
 */
#include <stdint.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2

typedef unsigned int MMRESULT;

#define COUNT(name) unsigned int name(void) { return 0; }
#define NO_DEVICE(name) MMRESULT name() { return MMSYSERR_BADDEVICEID; }
/* Opens also clear the handle they return (the first argument). */
#define NO_OPEN(name) MMRESULT name(void **handle) { if (handle) *handle = 0; return MMSYSERR_BADDEVICEID; }

COUNT(midiInGetNumDevs)
COUNT(midiOutGetNumDevs)
COUNT(waveInGetNumDevs)
COUNT(waveOutGetNumDevs)

NO_DEVICE(midiInGetDevCaps)
NO_DEVICE(midiInGetDevCapsA)
NO_DEVICE(midiInGetDevCapsW)
NO_DEVICE(midiOutGetDevCaps)
NO_DEVICE(midiOutGetDevCapsA)
NO_DEVICE(midiOutGetDevCapsW)
NO_DEVICE(waveInGetDevCaps)
NO_DEVICE(waveInGetDevCapsA)
NO_DEVICE(waveInGetDevCapsW)
NO_DEVICE(waveOutGetDevCaps)
NO_DEVICE(waveOutGetDevCapsA)
NO_DEVICE(waveOutGetDevCapsW)

NO_OPEN(midiInOpen)
NO_OPEN(midiOutOpen)
NO_OPEN(waveInOpen)
NO_OPEN(waveOutOpen)

MMRESULT timeBeginPeriod(unsigned int period) { (void)period; return MMSYSERR_NOERROR; }
MMRESULT timeEndPeriod(unsigned int period) { (void)period; return MMSYSERR_NOERROR; }
