#if NETFRAMEWORK
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace VellaVia;

/// <summary>
/// The few newer framework members the core uses that .NET Framework 4.8 lacks and Polyfill doesn't give.
/// </summary>
internal static class FrameworkCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock, as TickCount64 is on newer frameworks.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}
#endif
