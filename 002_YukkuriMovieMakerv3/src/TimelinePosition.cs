/*
 * Holds a point on the timeline: a time for X and an integer for Y.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    public class TimelinePosition
    {
        public TimeSpan TimelineX;
        public int TimelineY;
    }
}
