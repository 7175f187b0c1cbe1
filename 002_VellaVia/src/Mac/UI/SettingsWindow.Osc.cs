/*
 * Builds five tabs of the settings window: OSC input, OSC output, show control sending, Art-Net
 * DMX and timecode. Each page method wires handlers onto controls held as fields of the partial
 * class, then returns a Tab assembled from the Group, Row and Note helpers. Some handlers keep
 * derived text current, such as the address other programs should send to and the reference of
 * what OSC output sends. Test and timecode buttons act at once through the Host callbacks, using
 * what is on screen rather than saved settings. Two DMX output checkboxes on different tabs mirror
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaVia.Mac.UI
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Builds the OSC receive tab: port, bind address, the address to give other programs with
        /// a copy button, the last message seen, and a fixed reference of every built-in address.
        /// </summary>
        SettingsPage OscPage()
        {
            // Copies the shown address to the clipboard. Nothing happens when the window has no
            // clipboard, and an empty address text copies an empty string.
            Button copy = Flat("Copy");
            copy.Click += async delegate
            {
                // The clipboard write is awaited inside an async void handler, so the click
                // returns before the copy finishes.
                if (Clipboard != null) await Clipboard.SetTextAsync(_oscThisMac.Text ?? "");
            };
            // The shown address contains the port, so it is recomputed whenever the port spinner
            // changes.
            _oscPort.ValueChanged += delegate { ShowOscAddress(); };
            // Fills the address once before the tab is shown, because ValueChanged fires only on
            // later edits.
            ShowOscAddress();
            // The command list is a single monospaced literal. It is shown to the user as help
            // text and plays no part in parsing messages.
            return Tab("OSC/Network",
                Group("Receive OSC", _oscOn,
                    Row("Port", _oscPort),
                    Row("Listen on", _oscBind),
                    Note("127.0.0.1: only programs on this Mac (Stream Deck, Companion) can send to VellaVia."),
                    Row("Send OSC to", _oscThisMac, copy, Note("this Mac's address and port, for the other program")),
                    Row("Last message", _oscLast)),
                Group("Commands", Mono(
"CUES   (n = the cue's row number)\r\n" +
"  /cue/n                         same as /cue/n/play\r\n" +
"  /cue/n/play     (or /start)    start cue n, or resume it if it's paused\r\n" +
"  /cue/n/pause                   pause cue n\r\n" +
"  /cue/n/resume                  resume cue n if it's paused\r\n" +
"  /cue/n/stop                    stop cue n\r\n" +
"  /cue/n/restart                 start cue n again from the beginning\r\n" +
"  /cue/n/panic                   fade cue n out quickly (panic fade time, Settings → Keys)\r\n" +
"  /cue/n/disable   /enable   /toggle        switch cue n off / on (a disabled cue is skipped)\r\n" +
"  /cue/n/select                  move the playhead to cue n (doesn't play it)\r\n" +
"  /cue/n/go                      move the playhead to cue n and GO\r\n" +
"  /cue/n/volume/up   /down       cue volume, 1 dB at a time\r\n" +
"  /cue/n/volume/volume <dB>      set it, e.g. -6        (also /cue/n/volume <dB>)\r\n" +
"  /cue/n/pan/up  (or /right)   /down  (or /left)      pan, one step (of 100) right / left\r\n" +
"  /cue/n/pan/pan <-100…100>      set it; a float -1.0…1.0 works too   (also /cue/n/pan <value>)\r\n" +
"  /cue/n/surround <x> <y>        surround panner position: x -1 (left) … 1 (right), y -1 (back) … 1 (front)\r\n" +
"  /cue/n/surround/x  /y  <value>         move it one way;  /width  /lfe <0…1>   stereo width, LFE send\r\n" +
"  /cue/n/surround/front  /middle  /off   front center, middle of the room, or back to front L/R\r\n" +
"                                 (surround works when Settings → Audio is set to 5.1, 7.1 or 7.2; it moves live)\r\n" +
"\r\n" +
"QUICK HITS   (name = the button's name: spaces, case and punctuation are ignored, so \"Door Slam\" is\r\n" +
"              /quickhit/doorslam.  A number instead of a name picks the nth button.  /hit/... works too.)\r\n" +
"  /quickhit/name                 same as /quickhit/name/play\r\n" +
"  /quickhit/name/play  (or /start)        play the hit, or resume it if it's paused\r\n" +
"  /quickhit/name/pause           pause it\r\n" +
"  /quickhit/name/resume          resume it if it's paused\r\n" +
"  /quickhit/name/stop            stop it\r\n" +
"  /quickhit/name/restart         play it again from the beginning\r\n" +
"  /quickhit/name/panic           fade it out quickly\r\n" +
"  /quickhit/name/disable   /enable   /toggle\r\n" +
"  /quickhit/name/volume/up   /down   /volume <dB>\r\n" +
"  /quickhit/name/pan/up   /down   /pan <-100…100>\r\n" +
"  (Hover over a quick-hit button to see its exact address.)\r\n" +
"\r\n" +
"PLAYBACK   (the whole cue list)\r\n" +
"  /playlist/start  (or /go  /play)       GO: play the cue at the playhead (resumes instead if paused)\r\n" +
"  /playlist/stop                 STOP everything (fades over the transition time)\r\n" +
"  /playlist/pause                PAUSE everything that's playing\r\n" +
"  /playlist/resume               RESUME after a pause\r\n" +
"  /playlist/panic                fade everything out quickly (panic fade time, Settings → Keys)\r\n" +
"  /playlist/stophits             stop every quick hit (fades over the transition time; again = cut)\r\n" +
"  /playlist/restart              stop everything and put the playhead back on cue 1\r\n" +
"  /playlist/next                 move the playhead down one (enabled) cue\r\n" +
"  /playlist/previous  (or /prev) move the playhead up one (enabled) cue\r\n" +
"  /playlist/undo   /redo         undo / redo the last change to the cue list (same as Ctrl+Z / Ctrl+Y)\r\n" +
"\r\n" +
"LEVELS AND FADES\r\n" +
"  /playlist/volume/up   /down    master volume, 1 dB at a time\r\n" +
"  /playlist/volume/volume <dB>   set the master volume, e.g. -6        (also /playlist/volume <dB>)\r\n" +
"  /playlist/transition <0–1.0>   transition time: 0–10 s (0.25 = 2.5 s). STOP, PAUSE and RESUME fade over it.\r\n" +
"  /playlist/transition/up   /down              half a second at a time\r\n" +
"  /playlist/dim                  toggle DIM   ·   /playlist/dim <1|0>   ·   /playlist/dim/on   /off   /toggle\r\n" +
"  /playlist/mute                 toggle MUTE (silences the main outputs)\r\n" +
"  /playlist/mute <1|0>           1 = mute, 0 = unmute    ·   /playlist/mute/on   /off   /toggle\r\n" +
"\r\n" +
"SHOW TIMER\r\n" +
"  /playlist/timer/pause   /resume  (or /start)   /toggle   /reset        show run-time timer (reset = all times)\r\n" +
"  /playlist/timer/lap   /resetcurrent           file the current part and time the next / zero just the current part\r\n" +
"  /playlist/timer/end             END the current part: file its time (and when it ended) and stop until the next cue\r\n" +
"\r\n" +
"CUE PAGES   (Ultimate)\r\n" +
"  /playlist/page <n>             show cue page n   ·   /playlist/page/next   /previous   /<name>\r\n" +
"\r\n" +
"TIMECODE OUTPUT   (Ultimate)\r\n" +
"  /timecode/start   /stop   /toggle   /run <1|0>   /locate <HH:MM:SS:FF>\r\n" +
"\r\n" +
"SCRIPT VIEW   (Ultimate; the rest work while Script View is open)\r\n" +
"  /script/open   /close   /toggle        open Script View, back to the cue list, or whichever it isn't\r\n" +
"  /script/page/next   /previous   /first   /last   /script/page/<n>    turn the pages\r\n" +
"  /script/tab/<n|name>   (also /script/page/shortcut/<n|name>)    jump to a tab, e.g. /script/tab/act 2\r\n" +
"  /script/tab/next   /previous   /first   /last    step through the tabs (in page order)\r\n" +
"  /script/scroll/auto   /follow   /off   /toggle    scrolling: auto = steady scrolling, follow = to the next cue\r\n" +
"  /script/scroll/faster   /slower    auto-scroll speed in use, 5% a step (a cue's own, or the script's)\r\n" +
"  /script/scroll/speed <s>       one page every <s> seconds (the speed in use)\r\n" +
"\r\n" +
"REHEARSAL   (Pro; commands go to the rehearsal window used last)\r\n" +
"  /rehearsal/open <n>            open cue n in rehearsal mode   (also /rehearsal/open/<n>)\r\n" +
"  /rehearsal/open/hit/<n|name>   open a quick hit in rehearsal mode   ·   /rehearsal/close\r\n" +
"  /rehearsal/play   /pause   /toggle   /stop      play, pause, play or pause, stop (back to IN)\r\n" +
"  /rehearsal/in <sec>   /out <sec>               set IN / OUT, in seconds of the file\r\n" +
"  /rehearsal/in   /out   (no value)              mark IN / OUT where it's playing   (also /markin  /markout)\r\n" +
"  /rehearsal/whole                               IN and OUT back to the whole file\r\n" +
"  /rehearsal/toin   /toout   /seek <sec>         move the playhead to IN, to OUT, or to a time\r\n" +
"  /rehearsal/loop   on | off | toggle | <1|0>    loop between IN and OUT\r\n" +
"  /rehearsal/speed <50–150>   /speed/up   /down  speed in %, pitch kept (up / down: 5% a step)\r\n" +
"  /rehearsal/pitch <-12…12>   /volume <dB>   /pan <-100…100>    each also /up   /down\r\n" +
"  /rehearsal/ramp   start | stop | toggle | <1|0>     ramped loop: faster each loop up to 100%, then once at 100%\r\n" +
"  /rehearsal/ramp/step <%>       raise the speed by this much each loop\r\n" +
"  /rehearsal/ramp/loops <n>      or reach 100% in this many loops (works out the step)\r\n" +
"  /rehearsal/ramp/mode step | loops              which of the two the next ramp uses\r\n" +
"\r\n" +
"GOOD TO KNOW\r\n" +
"  • Addresses aren't case-sensitive, and a trailing / is fine.\r\n" +
"  • A value can be the message argument or the last part of the address:\r\n" +
"    /playlist/volume/volume -6  and  /playlist/volume/volume/-6  do the same thing.\r\n" +
"  • Custom addresses (e.g. /sfx/thunder) can be given to any cue or quick hit on its editor's Triggers tab.\r\n" +
"    They're checked first, so they can even replace a built-in address.\r\n" +
"  • To SEND what's playing (cue name, time left, percent, timecode…) to Companion or other software,\r\n" +
"    see the OSC Output tab.".Replace("Ctrl+Z / Ctrl+Y", "⌘Z / ⇧⌘Z"))));
        }

        /// <summary>Shows this Mac's first LAN address with the chosen port.</summary>
        void ShowOscAddress()
        {
            // Takes the first entry OscServer.LocalAddresses returns, or falls back to the
            // loopback address when it returns none.
            string ip = OscServer.LocalAddresses().FirstOrDefault() ?? "127.0.0.1";
            _oscThisMac.Text = $"{ip}:{(int)(_oscPort.Value ?? 53000)}";
        }

        /// <summary>
        /// Builds the OSC output tab: target host and port, message format, prefix, send rate, a
        /// live view, and a reference of what is sent.
        /// </summary>
        SettingsPage OscOutputPage()
        {
            // The order of these two items matters. ShowOscOutReference maps index 1 to the
            // plain-OSC format and every other index to the Companion format.
            _outFormat.Items.Add("Companion custom variables");
            _outFormat.Items.Add("Plain OSC (/vellavia/…)");
            // Changing the format or the prefix rebuilds the reference text, so it always matches
            // the current choices.
            _outFormat.SelectionChanged += delegate { ShowOscOutReference(); };
            _outPrefix.TextChanged += delegate { ShowOscOutReference(); };
            return Tab("OSC Output",
                Group("Send what's playing", _outOn,
                    Row("Send to", _outHost, Note("port"), _outPort),
                    Row("Format", _outFormat),
                    Row("Prefix", _outPrefix, Note("Companion: variables are named prefix_cue_name and so on")),
                    Row("Rate", _outRate, Note("times a second (changes only; everything again once a second)")),
                    Row("Now", _oscOutLive)),
                Group("What's sent", _oscOutRef));
        }

        void ShowOscOutReference()
        {
            // Any index other than 1, including -1 when nothing is selected, falls through to the
            // Companion custom variable format.
            OscOutputFormat format = _outFormat.SelectedIndex == 1 ? OscOutputFormat.SplitAddress : OscOutputFormat.CompanionCustomVariable;
            // A blank or whitespace-only prefix uses "sc"; otherwise the prefix is trimmed. For
            // example, "  show " becomes "show". PlaybackStatus.Describe builds the text from the
            // format and the prefix.
            _oscOutRef.Text = PlaybackStatus.Describe(format, string.IsNullOrWhiteSpace(_outPrefix.Text) ? "sc" : _outPrefix.Text.Trim());
        }

        /// <summary>
        /// Builds the show control tab, where cues' outgoing OSC, MIDI and DMX are configured. It
        /// holds the OSC destination rows, the MIDI output with a note test, Art-Net output, the
        /// show control library, and a syntax reference.
        /// </summary>
        SettingsPage ShowControlPage()
        {
            // Each click appends a destination row filled with the same example values, so several
            // clicks give several rows with the same name until the user edits them.
            Button addDest = Flat("+ Add destination");
            addDest.Click += delegate
            {
                AddDestRow(new OscDestination { Name = "Lighting", Host = "192.168.1.10", Port = 8000 });
            };
            Button test = Flat("Test");
            ToolTip.SetTip(test, "Sends note C4 (60) on channel 1, then its note off");
            // The MIDI test checks, in this order, that cue MIDI output is switched on and that an
            // output is chosen. It stops at the first failure and reports it in _sendTestText.
            test.Click += delegate
            {
                // An empty string from Chosen is treated below as "no output chosen".
                string output = Chosen(_midiOut);
                if (!_cueMidiOn.IsChecked.GetValueOrDefault())
                {
                    _sendTestText.Text = "MIDI output from cues is off (Settings → MIDI).";
                    return;
                }
                if (output.Length == 0)
                {
                    _sendTestText.Text = "Choose a MIDI output first.";
                    return;
                }
                // TestSend returns a problem text, where an empty string means it was sent. When
                // Host or its TestSend callback is null, the result becomes "not available". It is
                // given the destinations as they are on screen now.
                string problem = Host?.TestSend?.Invoke(CurrentDestinations(), output,
                                     new CueSend { Kind = "midi", Target = output, Message = "NOTE 1 60 100" }) ?? "not available";
                // The note off goes out only after the note on succeeded, so a failed test never
                // leaves a lone note off. The note off's own result is ignored.
                if (problem.Length == 0)
                    Host?.TestSend?.Invoke(CurrentDestinations(), output, new CueSend { Kind = "midi", Target = output, Message = "NOTEOFF 1 60" });
                // The status line reports either success with the output name, or the first
                // problem behind a warning sign.
                _sendTestText.Text = problem.Length == 0 ? "Sent NOTE 1 60 to " + output + "." : "⚠ " + problem;
            };
            // The two controls with the same meaning stay in step (the lighting page has the same pair)
            _dmxOutOn.IsCheckedChanged += delegate
            {
                // Copies the value only when the two boxes differ. Once both boxes hold the same
                // value, neither handler writes again, so the mirroring settles after one round.
                if (_dmxOutOnDmxPage.IsChecked != _dmxOutOn.IsChecked) _dmxOutOnDmxPage.IsChecked = _dmxOutOn.IsChecked;
            };
            _dmxOutOnDmxPage.IsCheckedChanged += delegate
            {
                // This is the mirror of the handler above, for a change made on the Art-Net DMX
                // tab.
                if (_dmxOutOn.IsChecked != _dmxOutOnDmxPage.IsChecked) _dmxOutOn.IsChecked = _dmxOutOnDmxPage.IsChecked;
            };
            // These switches and the library button can be changed only when
            // Features.ShowControlOut is set; otherwise they stay visible but disabled.
            foreach (CheckBox locked in new[] { _cueOscOn, _cueMidiOn, _dmxOutOnDmxPage })
                locked.IsEnabled = Features.ShowControlOut;
            Button library = Flat("Show control library…");
            library.IsEnabled = Features.ShowControlOut;
            library.HorizontalAlignment = HorizontalAlignment.Left;
            // Opens the library as a modal dialog owned by this window, and the handler waits
            // until it closes.
            library.Click += async delegate { await new ShowControlLibraryWindow().ShowDialog(this); };
            return Tab("Show control",
                EditionNote(Features.ShowControlOut, "Cues sending OSC, MIDI and DMX", Edition.Ultimate),
                Group("OSC destinations (where cues' OSC messages go)", _cueOscOn, _destRows, addDest),
                Group("MIDI output",
                    Row("Output", _midiOut, test),
                    Note("Where cues' MIDI messages go unless a message names its own output. It can be the same as the MTC output.")),
                Group("DMX output (Art-Net)", _dmxOutOn,
                    Row("To", _dmxOutHost),
                    Row("Universe", _outNet, Note(":"), _outSub, Note(":"), _outUni, Note("net : subnet : universe"))),
                Group("Show control library", library,
                    Note("Saved commands and the ones used lately, offered when adding OSC, MIDI or DMX keyframes on a cue's waveform (Edit cue → OSC / MIDI / DMX KEYFRAMES).")),
                _sendTestText,
                Group("Reference", Mono(
"WHAT CUES CAN SEND   (each cue's editor → Show control tab; when the cue starts or when it stops, with an optional delay)\r\n" +
"                     or at a time in the audio: a keyframe (OSC / MIDI / DMX KEYFRAMES on the waveform; fires on every loop pass)\r\n" +
"\r\n" +
"OSC   /address  arg  arg …          numbers become int or float; \"quoted text\" (or a single word) is a string\r\n" +
"        /eos/cue/1/5/fire                       ETC Eos: fire cue 5 in list 1\r\n" +
"        /gma3/cmd \"Go+ Executor 201\"            grandMA3 command line\r\n" +
"        /composition/layers/1/clips/3/connect 1     Resolume clip\r\n" +
"        /cue/3/play                             another VellaVia (port 53000)\r\n" +
"\r\n" +
"MIDI  (ch = channel 1–16)\r\n" +
"        NOTE ch note [velocity]       note on   (note 0–127 or a name, C4 = 60;  velocity 127 if left out)\r\n" +
"        NOTEOFF ch note               note off\r\n" +
"        PC ch program                 program change, 1–128\r\n" +
"        CC ch controller value        control change, 0–127\r\n" +
"        MSC GO 5 [list]               MIDI Show Control: also STOP 5, RESUME 5, LOAD 5, FIRE macro, ALL_OFF, RESET\r\n" +
"                                      add dev=1 for a device ID (127 = all-call, the default), fmt=sound / lighting / all\r\n" +
"        HEX 90 3C 7F                  raw bytes, or a whole SysEx: HEX F0 … F7\r\n" +
"\r\n" +
"The MIDI output can be the same one as MTC timecode output: they share it. STOP and PANIC cancel messages still\r\n" +
"waiting on a delay. Problems show in the status bar and the log.")));
        }

        /// <summary>The <see cref="OscDestination"/>s named on each row, in their order.</summary>
        List<OscDestination> CurrentDestinations()
        {
            // Rows with a blank name are skipped, so a half-filled row is not sent anywhere. Names
            // and hosts are trimmed, a null host becomes an empty string, and an empty port box
            // means 8000. New objects are built on each call, in row order, so callers get a
            // snapshot of the screen.
            return _dests.Where(d => !string.IsNullOrWhiteSpace(d.Name.Text))
                         .Select(d => new OscDestination
                         {
                             Name = d.Name.Text.Trim(),
                             Host = (d.Host.Text ?? "").Trim(),
                             Port = (int)(d.Port.Value ?? 8000)
                         })
                         .ToList();
        }

        /// <summary>Sends /vellavia/test 1 to one named destination, so the host can be sanity-checked.</summary>
        void TestOscDestination(string name)
        {
            // An empty name is rejected first, because OSC messages are addressed to a destination
            // by its name.
            if (name.Length == 0) { _sendTestText.Text = "Give the destination a name first."; return; }
            // Sending also needs the cue OSC switch on; otherwise the status line explains why
            // nothing was sent.
            if (!_cueOscOn.IsChecked.GetValueOrDefault())
            {
                _sendTestText.Text = "OSC output from cues is off (the switch above the destinations).";
                return;
            }
            // The test uses the destinations as they are on screen now, saved or not.
            string problem = Host?.TestSend?.Invoke(CurrentDestinations(), Chosen(_midiOut),
                             new CueSend { Kind = "osc", Target = name, Message = "/vellavia/test 1" }) ?? "not available";
            // On success, the status line repeats the destination name in quotes. On failure, it
            // shows the problem text returned by TestSend, or "not available".
            _sendTestText.Text = problem.Length == 0 ? "Sent /vellavia/test 1 to \"" + name + "\"." : "⚠ " + problem;
        }

        /// <summary>
        /// Builds the Art-Net DMX tab: the input bind address and universe, DMX channels that drive
        /// the main-screen controls, the cue DMX output switch, and a live monitor of the universe.
        /// </summary>
        SettingsPage DmxPage()
        {
            // The saved settings are read once, here, to fill and select the bind address list.
            AppSettings cfg = AppSettings.Current;
            // AllAdapters comes first and stands for a blank saved bind address.
            _artBind.Items.Add(AllAdapters);
            // These are the bind addresses OscServer.BindChoices offers now.
            List<string> adapters = OscServer.BindChoices();
            foreach (string a in adapters) _artBind.Items.Add(a);
            // A saved address that is no longer among the current choices is still appended, so
            // the saved value shows rather than silently becoming "all adapters".
            if (!string.IsNullOrWhiteSpace(cfg.ArtNetBindAddress) && !adapters.Contains(cfg.ArtNetBindAddress))
                _artBind.Items.Add(cfg.ArtNetBindAddress);  // an address no longer fitted, so it can still be seen
            // A blank saved address selects AllAdapters; any other value selects the matching
            // item, which the steps above guarantee is in the list.
            _artBind.SelectedItem = string.IsNullOrWhiteSpace(cfg.ArtNetBindAddress) ? AllAdapters : cfg.ArtNetBindAddress;
            return Tab("Art-Net DMX",
                EditionNote(Features.Dmx, "Art-Net DMX input", Edition.Pro),
                Group("Input", _artOn,
                    Row("Listen on", _artBind),
                    Row("Universe", _artNet, Note(":"), _artSub, Note(":"), _artUni, Note("net : subnet : universe")),
                    Note("Cues with a DMX trigger start when their channel goes above half.")),
                Group("Main-screen controls",
                    Row("Master", _dmxMaster, Note("channel for the master volume (0 = none)")),
                    Row("Transition", _dmxTransition, Note("channel for the transition time (0 = none)")),
                    Row("Dim", _dmxDim, Note("channel that turns DIM on above half (0 = none)"))),
                Group("DMX output from cues",
                    EditionNote(Features.ShowControlOut, "Cues sending DMX", Edition.Ultimate),
                    _dmxOutOnDmxPage,
                    Note("Off: no cue sends DMX (start and stop messages and keyframes), whatever its Show control tab says. Where it goes (address, universe) is on the Show control tab.")),
                Group("Monitor (the universe above, as it arrives)",
                    _dmxInfo, _dmxGrid,
                    Note("Press OK to listen with changed settings. Hover over a channel for its level.")));
        }

        /// <summary>
        /// Builds the timecode tab as two equal columns, with input on the left and output on the
        /// right, above a closing note.
        /// </summary>
        SettingsPage TimecodePage()
        {
            Button run = Flat("▶ Start");
            // Start and Stop act on timecode output at once through Host.TimecodeRun, with true or
            // false; nothing waits for OK. A null Host or callback makes the click do nothing.
            run.Click += delegate { Host?.TimecodeRun?.Invoke(true); };
            Button stop = Flat("■ Stop");
            stop.Click += delegate { Host?.TimecodeRun?.Invoke(false); };
            Button locate = Flat("Locate");
            // Locate passes the trimmed text of the locate box, or an empty string when it has
            // none, straight to Host.TimecodeLocate, which is left to make sense of it.
            locate.Click += delegate { Host?.TimecodeLocate?.Invoke((_tcLocate.Text ?? "").Trim()); };
            // The transport buttons and the locate box share one horizontal row, added at the end
            // of the output column.
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(run);
            buttons.Children.Add(stop);
            buttons.Children.Add(_tcLocate);
            buttons.Children.Add(locate);
            Control input = Group("Input",
                Row("Source", _tcSource),
                Row("MTC input", _mtcIn),
                Row("LTC input", _ltcIn),
                Row("LTC channel", _ltcInChannel),
                Row("LTC level", _ltcBar),
                Row("Incoming", _tcInLive),
                Note("Cues with a timecode trigger start (or stop) as running timecode passes their time. LTC: macOS asks once to allow the input (System Settings → Privacy & Security → Microphone)."));
            Control output = Group("Output",
                EditionNote(Features.Ultimate, "Timecode output", Edition.Ultimate),
                Row("Send", _tcOutMode),
                Row("Frame rate", _tcOutRate),
                Row("MTC to", _tcOutMidi),
                Row("LTC to", _tcOutLtcDevice),
                Row("LTC channel", _tcOutLtcChannel),
                Row("LTC level", _tcOutLevel, Note("dBFS")),
                Row("Early by", _tcOutOffset, Note("ms (the sound card's delay)")),
                _tcOutFollow,
                Row("MIDI notes", _tcOutStartNote, Note("start"), _tcOutStopNote, Note("stop")),
                Row("DMX", _tcOutDmx, Note("runs it at half or more")),
                Row("Sending", _tcOutLive),
                Row("", buttons));
            // The two star columns split the width evenly, with 14 pixels between them.
            var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 14 };
            // Only the output group is moved to column 1; the input group stays in the default
            // column 0.
            Grid.SetColumn(output, 1);
            columns.Children.Add(input);
            columns.Children.Add(output);
            // Every combo box on the tab gets the same width limits, so device names of different
            // lengths don't resize the columns.
            foreach (ComboBox box in new[] { _tcSource, _mtcIn, _ltcIn, _tcOutMode, _tcOutMidi, _tcOutLtcDevice })
            {
                box.MinWidth = 220; box.MaxWidth = 260;
            }
            return Tab("Timecode",
                EditionNote(Features.Timecode, "Timecode input (MTC / LTC)", Edition.Pro),
                columns,
                Note("LTC plays on its own output so it never mixes into the show. A container with timecode output runs the clock from its start to its end; cues inside fire from it when their timecode trigger listens to VellaVia's own timecode. MIDI notes: -1 = none (on the MIDI note input)."));
        }
    }
}
