/*
 * Plain data holders for broadcast statistics: one logged play with its category letter, count and
 * duration, per-track totals with first and last play dates and per-day counts, and per-category
 * totals with the set of distinct items.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MitaDor
{
    public class BroadcastEntry
    {
        public DateTime Date { get; set; }
        public char Category { get; set; }
        public string TrackName { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public int PlayCount { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class TrackStats
    {
        public string TrackName { get; set; }
        public char Category { get; set; }
        public int TotalPlays { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public DateTime FirstPlayed { get; set; }
        public DateTime LastPlayed { get; set; }
        /// <summary>
        /// No initializer here, so this dictionary, like UniqueItems below, stays null until
        /// assigned.
        /// </summary>
        public Dictionary<DateTime, int> DailyPlays { get; set; }
    }

    public class CategoryStats
    {
        public char Category { get; set; }
        public int TotalPlays { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public HashSet<string> UniqueItems { get; set; }
    }
}
