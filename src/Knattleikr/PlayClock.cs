using System;

namespace PeldeBex.Knattleikr
{
    // How long a ball stays in play, on the game's network clock (DateTime ticks, see Balls.NowTicks),
    // so every peer reads the same end time from the ball's ZDO.
    internal static class PlayClock
    {
        public const int MinSeconds = 10;
        public const int MaxSeconds = 600;

        public static int ClampSeconds(int seconds)
        {
            return seconds < MinSeconds ? MinSeconds : (seconds > MaxSeconds ? MaxSeconds : seconds);
        }

        public static long Until(long nowTicks, int seconds)
        {
            return nowTicks + seconds * TimeSpan.TicksPerSecond;
        }

        public static bool InPlay(long untilTicks, long nowTicks)
        {
            return untilTicks > nowTicks;
        }
    }
}
