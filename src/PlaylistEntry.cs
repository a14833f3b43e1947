/*
 * A plain record for one scheduled track, filled in by the playlist generator and written to and
 * read back from the saved JSON playlist files.
 */
using System;

namespace MitaDor
{
    public class PlaylistEntry
    {
        public string SongName { get; set; }
        public string Path { get; set; }
        public TimeSpan Duration { get; set; }
        public string Type { get; set; }
        public char Category { get; set; }
        public DateTime EstimatedTime { get; set; }
        public int SampleRate { get; set; }
        public bool IsMixable { get; set; }
    }
}
