/*
 * Tests ReportingSystem, which reads the playlist JSON files saved under playlists beside the test
 * binary and writes its reports under reports. SavePlaylist writes such a file directly, under a
 * name that ties it to a date and an hour, so each test sets up exactly the plays it then counts.
 */
using System.Text;
using System.Text.Json;

namespace MitaDor.Tests;

public class ReportTests
{
    private static readonly string PlaylistFolder = Path.Combine(AppContext.BaseDirectory, "playlists");
    private static readonly string ReportFolder = Path.Combine(AppContext.BaseDirectory, "reports");

    /// <summary>
    /// Every entry gets a 210 s duration, so two plays of a song make the 00:07:00 seen in the
    /// broadcast rows.
    /// </summary>
    private static void SavePlaylist(string name, params (char Category, string Song, DateTime At)[] entries)
    {
        Directory.CreateDirectory(PlaylistFolder);
        var playlist = entries.Select(e => new PlaylistEntry
        {
            SongName = e.Song, Category = e.Category, EstimatedTime = e.At, Duration = TimeSpan.FromSeconds(210)
        });
        File.WriteAllText(Path.Combine(PlaylistFolder, name), JsonSerializer.Serialize(playlist));
    }

    [Theory]
    [InlineData(false, "Broadcast Date,", "2025-03-04,3,30,2,M,TO,Song A,Artist A,00:07:00")]
    [InlineData(true, "Data difuzării,", "4/3/2025,3,30,2,M,TO,Song A,Artist A,00:07:00")]
    public async Task MonthOfPlaylistsMakesTheFourReports(bool romanian, string header, string firstRow)
    {
        var day = new DateTime(2025, 3, 4, 10, 0, 0);
        // The file for 10:00 on 4 March holds five plays: Song A twice, Song B, a jingle and an
        // advert.
        SavePlaylist("2025-03-04-10_playlist.json", ('M', "Artist A - Song A", day), ('H', "Artist B - Song B", day),
            ('M', "Artist A - Song A", day), ('J', "Jingle", day), ('C', "Advert", day));
        // Saved at 21:00: "-21" must not be read as a UTC offset.
        SavePlaylist("2025-03-05-21_playlist.json", ('M', "Artist A - Song A", day.AddDays(1)));

        await new ReportingSystem("TestStation").GenerateBroadcastReportAsync(2025, 3, romanian);

        byte[] csv = File.ReadAllBytes(Path.Combine(ReportFolder, "broadcast_TestStation_2025-03.csv"));
        // The CSV begins with the UTF-8 byte order mark, which is cut off before the rows are
        // split.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, csv[..3]);
        var rows = Encoding.UTF8.GetString(csv[3..]).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith(header, rows[0], StringComparison.Ordinal);
        // Music categories only: Song A twice on the 4th, Song B, Song A on the 5th.
        Assert.Equal(4, rows.Length);
        // In the Romanian form the date is day first without leading zeros; the rest of the row,
        // down to the 00:07:00 of two 210 s plays, is the same in both languages.
        Assert.Equal(firstRow, rows[1]);
        string compliance = File.ReadAllText(Path.Combine(ReportFolder, "compliance_TestStation_2025-03.txt"));
        // Of six items, the four in M and H count as music, giving 4 / 6 = 66.7%, and the one
        // advert gives 1 / 6 = 16.7%.
        Assert.Contains("Music Content: 66.7% (Target: >60%)", compliance);
        Assert.Contains("Commercial Content: 16.7% (Max: 20%)", compliance);
        var rotation = File.ReadAllLines(Path.Combine(ReportFolder, "rotation_analysis_TestStation_2025-03.csv"));
        // Song A's three plays over two days give the 1.5. Its first and last play times come from
        // the entries' EstimatedTime, so the play on the 5th shows at 10:00.
        Assert.StartsWith("Artist A - Song A,Music,3,2025-03-04 10:00,2025-03-05 10:00,2,1.5,2025-03-04,2", rotation[1]);
        string detailed = File.ReadAllText(Path.Combine(ReportFolder, "detailed_report_TestStation_2025-03.txt"));
        Assert.Contains("Total items played: 6", detailed);
        // The hourly chart counts by the hour in the file name: the play on the 5th is dated
        // 10:00, but its file ends in "-21", so it shows at 21:00. Bars scale to the busiest hour,
        // 40 blocks for 5 plays, so 1 play gets 40 × 1 / 5 = 8.
        Assert.Contains($"10:00 {new string('█', 40)} 5", detailed);
        Assert.Contains($"21:00 {new string('█', 8)} 1", detailed);
    }

    [Fact]
    public async Task DailyReportSplitsTodaysPlaylistIntoPlayedAndNext()
    {
        // Today's files from earlier runs are removed, so only the files written here are found.
        foreach (var old in Directory.GetFiles(PlaylistFolder, $"{DateTime.Today:yyyy-MM-dd}*.json"))
            File.Delete(old);
        var now = DateTime.Now;
        // A playlist is saved each hour; the report reads the latest.
        for (int hour = 0; hour < 23; hour++)
            SavePlaylist($"{now:yyyy-MM-dd}-{hour:00}_playlist.json", ('M', "Earlier", now.AddHours(-1)));
        // The 23 earlier files each hold a play from an hour ago, and none of those may be
        // counted, because the report takes only the latest file, "-23".
        SavePlaylist($"{now:yyyy-MM-dd}-23_playlist.json", ('M', "Played One", now.AddMinutes(-5)),
            ('M', "Played Two", now.AddMinutes(-2)), ('J', "Coming Up", now.AddMinutes(5)));

        await new ReportingSystem("TestStation").GenerateDailyReportAsync();

        string report = File.ReadAllText(Path.Combine(ReportFolder, $"daily_TestStation_{DateTime.Today:yyyy-MM-dd}.txt"));
        // Plays with an EstimatedTime before now count as played; later ones count as remaining.
        Assert.Contains("Items played: 2", report);
        Assert.Contains("Items remaining: 1", report);
        Assert.Contains("  Music: 2", report);
        Assert.Contains("[J] Coming Up", report);
    }

    [Fact]
    public async Task MonthWithoutPlaylistsWritesNothing()
    {
        // There are no saved playlists for 1999-01, so no report file for that month may appear.
        await new ReportingSystem("TestStation").GenerateBroadcastReportAsync(1999, 1);

        Assert.Empty(Directory.GetFiles(ReportFolder, "*1999-01*"));
    }
}
