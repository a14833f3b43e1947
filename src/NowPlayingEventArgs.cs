/*
 * Event payloads that carry playlist entries: one holds the current and next track, the current
 * index and the upcoming entries, and the other holds a whole playlist.
 */
using System;
using System.Collections.Generic;

namespace MitaDor
{
    public class NowPlayingEventArgs : EventArgs
    {
        public PlaylistEntry Current { get; set; }
        public PlaylistEntry Next { get; set; }
        public int TrackIndex { get; set; }
        public List<PlaylistEntry> UpcomingTracks { get; set; }
    }

    public class PlaylistEventArgs : EventArgs
    {
        public List<PlaylistEntry> Playlist { get; set; }
    }
}
