/*
 * Wraps the network clock and the environment's day length, so callers can stamp and age clues
 * without checking for ZNet or EnvMan. Each accessor falls back to a neutral value when those are
 * absent.
 */
using UnityEngine;

namespace ValheimPathfinder.Core
{
    /// <summary>Stored times are DateTime ticks; ages are measured in seconds or days.</summary>
    internal static class GameTime
    {
        public static long NowTicks
        {
            get { return ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L; }
        }

        public static double NowSeconds
        {
            get { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        public static float DayLength
        {
            get { return EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }

        /// <summary>double.MaxValue for unset times or when no network is running.</summary>
        public static double SecondsSince(long ticks)
        {
            // NowTicks yields 0 without a network, and this treats 0 as unset, so such stamps read
            // as infinitely old.
            if (ticks <= 0L || !ZNet.instance) { return double.MaxValue; }
            return (ZNet.instance.GetTime() - new System.DateTime(ticks)).TotalSeconds;
        }

        public static double DaysSince(long ticks)
        {
            // An unset time stays huge after division, so it reads as very old in days too.
            return SecondsSince(ticks) / DayLength;
        }

        public static long TicksFromNow(double seconds)
        {
            // Example: 2.5 seconds adds 25,000,000 ticks, at 10,000,000 per second.
            return NowTicks + (long)(seconds * System.TimeSpan.TicksPerSecond);
        }
    }
}
