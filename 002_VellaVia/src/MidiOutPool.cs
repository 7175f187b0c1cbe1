using System;
using System.Collections.Generic;
using System.Net.Sockets;
using NAudio.Midi;

namespace VellaVia
{
    /// <summary>
    /// One opening per physical output, however many cues aim at it.
    ///
    /// Windows refuses a second open of the same MIDI port — "already in use" — so
    /// sends run through here rather than each holding their own handle.
    /// </summary>
    public static class MidiOutPool
    {
        static readonly object _gate = new object();
        /// <summary>
        /// Names are compared without case, so "Port A" and "port a" share one open handle and one
        /// use count.
        /// </summary>
        static readonly Dictionary<string, MidiOut> _open = new Dictionary<string, MidiOut>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> _users = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The names of the MIDI outputs, in the order Windows numbers them.</summary>
        public static List<string> DeviceNames()
        {
            var names = new List<string>();
            try
            {
                for (int i = 0; i < MidiOut.NumberOfDevices; i++)
                {
                    names.Add(MidiOut.DeviceInfo(i).ProductName);
                }
            }
            catch
            {
            }
            // If enumeration fails, the names gathered so far (possibly none) are returned.
            // Acquire then reports "isn't connected" instead of a driver exception.
            return names;
        }

        /// <summary>Open (or reuse) the output with this exact name. The caller releases it.</summary>
        public static MidiOut Acquire(string name)
        {
            lock (_gate)
            {
                MidiOut output;
                if (!_open.TryGetValue(name, out output))
                {
                    // The list position is the Windows device number passed to MidiOut. If two
                    // outputs share a name, the first one wins.
                    int index = DeviceNames().FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        throw new InvalidOperationException("MIDI output \"" + name + "\" isn't connected.");
                    }
                    output = new MidiOut(index);
                    _open[name] = output;
                    // The count starts at 0 and is raised just below, so a fresh open ends at 1
                    // use.
                    _users[name] = 0;
                }
                _users[name] += 1;
                return output;
            }
        }

        /// <summary>Let go of one use; the port closes when nobody is using it.</summary>
        public static void Release(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (_gate)
            {
                int n;
                // Releasing a name that was never acquired, or releasing once too often, is
                // ignored.
                if (!_users.TryGetValue(name, out n))
                {
                    return;
                }
                n -= 1;
                if (n > 0)
                {
                    _users[name] = n;
                    return;
                }
                _users.Remove(name);
                MidiOut output;
                if (_open.TryGetValue(name, out output))
                {
                    _open.Remove(name);
                    try
                    {
                        // Reset turns off any notes still sounding before the port is closed.
                        output.Reset();
                        output.Dispose();
                    }
                    catch
                    {
                        // already gone — nothing to do
                    }
                }
            }
        }

        /// <summary>Send one message: its 2–3 channel bytes, or a whole SysEx message.</summary>
        public static void Send(MidiOut output, byte[] bytes)
        {
            if (output == null || bytes == null || bytes.Length == 0)
            {
                return;
            }
            // Sends take the same lock as Release, so a port can't be disposed part-way through a
            // send.
            lock (_gate)
            {
                // 0xF0 starts a SysEx message, which goes out as a whole buffer.
                if (bytes[0] == 0xF0)
                {
                    output.SendBuffer(bytes);
                    return;
                }
                // A short message is packed status byte lowest. For example, 90 3C 7F becomes
                // 0x7F3C90.
                int raw = bytes[0] | (bytes.Length > 1 ? bytes[1] << 8 : 0) | (bytes.Length > 2 ? bytes[2] << 16 : 0);
                output.Send(raw);
            }
        }
    }
}
