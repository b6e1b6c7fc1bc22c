/*
 * Packs a time in seconds and a take index into one long, with 0 meaning never. Seconds 100 with
 * take 3 packs to 811; Seconds gives back 100, and Take with count 5 gives 4.
 */
using System.Globalization;

namespace Ellavex.SagaCompanions;

internal static class SocialMemory
{
    internal static long Stamp(long seconds, int take) => (seconds + 1) * 8 + take;
    internal static long Seconds(long stamp) => stamp / 8 - 1;
    internal static bool Due(long stamp, long now, float delay) =>
        stamp == 0 || now - Seconds(stamp) >= delay;
    internal static int Take(long stamp, int start, int count) =>
        stamp == 0 ? start : ((int)(stamp % 8) + 1) % count;
    internal static int Key(long id, bool conversation) =>
        ((conversation ? "zvc_spoke_" : "zvc_met_")
            + id.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
}
