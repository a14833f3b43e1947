/*
 * Tests PlaylistManager against MP3 folders written by TestAudio. They cover the playlist it
 * generates from a category pattern and a length in minutes, the JSON copy it saves under
 * playlists beside the test binary, and the monthly statistics it builds from those copies under
 * stats. ReportTests also writes playlist files into that playlists folder.
 */
using System.Text.Json;

namespace MitaDor.Tests;

public class PlaylistTests
{
    private static readonly string PlaylistFolder = Path.Combine(AppContext.BaseDirectory, "playlists");

    [Fact]
    public async Task BuildsTheHoursPlaylistFromCategoryFolders()
    {
        string folder = TestAudio.NewFolder();
        // Song names come from the tags when present ("Artist - Title", or the title alone) and
        // otherwise from the file name. There the leading number is dropped, underscores become
        // spaces and the hyphen splits artist from title, as the third assert below expects.
        TestAudio.MakeMp3(Path.Combine(folder, "heavy", "hit.mp3"), 3, artist: "Heavy Artist", title: "Big Hit");
        TestAudio.MakeMp3(Path.Combine(folder, "music", "07_Some_Artist-Nice_Song.mp3"), 3.5);
        TestAudio.MakeMp3(Path.Combine(folder, "jingles", "jingle.mp3"), 4, title: "Station Jingle");
        Directory.CreateDirectory(Path.Combine(folder, "commercials"));
        var paths = new Dictionary<char, string>
        {
            ['H'] = Path.Combine(folder, "heavy"),
            ['M'] = Path.Combine(folder, "music"),
            ['J'] = Path.Combine(folder, "jingles"),
            ['C'] = Path.Combine(folder, "commercials")
        };

        // 30 minutes make ten slots, "HMCJ" three times over; the empty C folder's slots are skipped,
        // and the pattern goes round again until the half hour is filled.
        var playlist = await new PlaylistManager("Test", paths).GeneratePlaylistAsync("HMCJ", 30);

        Assert.StartsWith("HMJHMJHMJHMJ", string.Concat(playlist.Select(e => e.Category)));
        // Entries are added until the half hour is reached, so the last one can overshoot by at
        // most one entry; the longest is 4 s, well under the 0.1 minute allowed.
        Assert.InRange(playlist.Sum(e => e.Duration.TotalMinutes), 30, 30.1);
        Assert.Equal(["Heavy Artist - Big Hit", "Some Artist - Nice Song", "Station Jingle"],
            playlist.Take(3).Select(e => e.SongName));
        Assert.Equal([3.0, 3.5, 4.0], playlist.Take(3).Select(e => Math.Round(e.Duration.TotalSeconds, 1)));
        // EstimatedTime chains: each entry is due when the one before it ends.
        Assert.Equal(playlist[0].EstimatedTime + playlist[0].Duration, playlist[1].EstimatedTime);
        // The saved file is named after the current hour.
        string saved = Path.Combine(PlaylistFolder, $"{DateTime.Now:yyyy-MM-dd-HH}_playlist.json");
        var readBack = JsonSerializer.Deserialize<List<PlaylistEntry>>(File.ReadAllText(saved))!;
        Assert.Equal(playlist.Select(e => (e.Path, e.Category, e.Duration)), readBack.Select(e => (e.Path, e.Category, e.Duration)));
    }

    [Fact]
    public async Task EachFileWaitsUntilTheOthersInItsRecentWindowHavePlayed()
    {
        string folder = TestAudio.NewFolder();
        for (int i = 0; i < 6; i++)
            TestAudio.MakeMp3(Path.Combine(folder, $"song{i}.mp3"), 3, 300 + 50 * i);

        // Six 3 s files over 3 minutes give 180 / 3 = 60 picks, or 61 when the last pick
        // overshoots.
        var picks = (await new PlaylistManager("Test", new() { ['M'] = folder }).GeneratePlaylistAsync("M", 3))
            .Select(e => e.Path).ToList();

        // Six files keep a window of five, so any six picks in a row are all different.
        Assert.InRange(picks.Count, 60, 61);
        // i is the end of each run of six, from the first full run at 6 up to the last at
        // picks.Count.
        for (int i = 6; i <= picks.Count; i++)
            Assert.Equal(6, picks.Skip(i - 6).Take(6).Distinct().Count());
    }

    [Fact]
    public async Task StatisticsCountPlaysByCategoryForEachMonth()
    {
        var played = new DateTime(2024, 2, 10, 9, 0, 0);
        // All four entries fall in February 2024, so they land in one month. The three music
        // entries of 9 h each make the 27:00:00 total, and 3 of 4 plays give M its 75.0%.
        var playlist = new List<PlaylistEntry>
        {
            new() { SongName = "A - One", Category = 'M', EstimatedTime = played, Duration = TimeSpan.FromHours(9) },
            new() { SongName = "A - One", Category = 'M', EstimatedTime = played, Duration = TimeSpan.FromHours(9) },
            new() { SongName = "B - Two", Category = 'M', EstimatedTime = played, Duration = TimeSpan.FromHours(9) },
            new() { SongName = "Jingle", Category = 'J', EstimatedTime = played, Duration = TimeSpan.FromSeconds(10) }
        };
        Directory.CreateDirectory(PlaylistFolder);
        File.WriteAllText(Path.Combine(PlaylistFolder, "2024-02-10-09_playlist.json"), JsonSerializer.Serialize(playlist));

        // No category folders are needed here: the statistics are read from the saved playlist
        // files.
        await new PlaylistManager("Test", []).GenerateStatsAsync();

        string stats = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stats", "2024-02_stats.txt"));
        Assert.Contains("  J: 1 plays (25.0%)", stats);
        Assert.Contains("  M: 3 plays (75.0%) - Total duration: 27:00:00", stats);
        Assert.Contains(" 1. 2x - A - One", stats);
    }
}
