using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VellaVia
{
    /// <summary>
    /// One local IP address, with the adapter it's on. This is what you pick a network card by.
    ///
    /// Adapters don't come with stable names everywhere — "Ethernet" is the USB audio adapter one
    /// day and the motherboard port the next — but the IP address is what actually identifies one,
    /// so that's what gets recorded in a show.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Address { get; set; } = "";
        public string Name { get; set; } = "";
        public string Mask { get; set; } = "";

        /// <summary>Shown in the pickers: the address first, so it's quick to line up with the lighting software.</summary>
        public string Label => Address + "   (" + Name + ")";

        private static List<NetworkAdapterInfo>? _cache;
        private static DateTime _cachedAt;
        private static readonly object CacheLock = new();

        /// <summary>Every address this PC has right now. Read at most every three seconds — well inside
        /// what anyone notices about an adapter coming or going.</summary>
        public static List<NetworkAdapterInfo> GetAll()
        {
            lock (CacheLock)
            {
                // Refreshed when nothing is cached yet or the cache is over three seconds old, so
                // the first call always reads the network stack.
                if (_cache == null || (DateTime.UtcNow - _cachedAt).TotalSeconds > 3)
                {
                    _cache = ReadAll();
                    _cachedAt = DateTime.UtcNow;
                }
                // A copy each time, so a caller that keeps the list can't see it change under them.
                return _cache.Select(a => new NetworkAdapterInfo { Address = a.Address, Name = a.Name, Mask = a.Mask }).ToList();
            }
        }

        /// <summary>
        /// Never throws: any failure while enumerating gives back whatever was collected before it.
        /// </summary>
        private static List<NetworkAdapterInfo> ReadAll()
        {
            var result = new List<NetworkAdapterInfo>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Cards that are down and the loopback are left out, so an unplugged card's
                    // address is never offered.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        // IPv4 only; a card with nothing but IPv6 addresses doesn't appear at all.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        // Mask is "" when the address has no IPv4 mask; callers that need a subnet
                        // skip such entries.
                        result.Add(new NetworkAdapterInfo
                        {
                            Address = unicast.Address.ToString(),
                            Name = nic.Name,
                            Mask = unicast.IPv4Mask == null ? "" : unicast.IPv4Mask.ToString(),
                        });
                    }
                }
            }
            catch { /* enumerating the network stack failed — the list just comes back empty */ }
            return result;
        }

        /// <summary>The part the pickers store: just the address. Accepts the bare address too, for values
        /// that weren't chosen from the list.</summary>
        public static string? AddressFromLabel(string? label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            int space = label.IndexOf(' ');
            return space > 0 ? label.Substring(0, space) : label.Trim();
        }
    }
}
