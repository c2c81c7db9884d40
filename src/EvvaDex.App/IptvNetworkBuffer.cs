/*
 * Turns a buffer length in seconds into a network-caching option in milliseconds and a load
 * timeout, and gives local files no option. Unlisted values become 10 seconds, so 30 seconds gives
 * 30000 for the option and a 45000 ms timeout.
 */
namespace EvvaDex.App;
using System;
internal static class IptvNetworkBuffer {
 public static readonly int[] Seconds={5,10,15,20,25,30};
 public static int Normalize(int seconds)=>Array.IndexOf(Seconds,seconds)<0?10:seconds;
 public static string? Option(Uri source,int seconds)=>source.IsFile?null:$":network-caching={Normalize(seconds)*1000}";
 public static int TimeoutMilliseconds(int seconds)=>Math.Max(25000,Normalize(seconds)*1000+15000);
}
