namespace MitaDor.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Plays the playlist through an AudioManager, checks that each entry is announced in order and
    /// that the card plays sound while, and only while, the entries named in heard are current.
    /// Returns what was logged meanwhile.
    /// </summary>
    private static async Task<string> PlayAndHearAsync(string[] heard, params PlaylistEntry[] playlist)
    {
        long mark = Log.Mark();
        var announced = new List<string>();
        var peaks = new List<float>();
        using var meter = new LoopbackMeter();
        using (var audio = new AudioManager(3))
        {
            audio.OnTrackChanged += (_, e) =>
            {
                peaks.Add(meter.TakePeak());
                announced.Add(e.Current.SongName);
            };
            Assert.True(await audio.PlayPlaylistAsync([.. playlist]));
        }
        peaks.Add(meter.TakePeak());

        Assert.Equal(playlist.Select(e => e.SongName), announced);
        for (int i = 0; i < announced.Count; i++)
            Assert.True(heard.Contains(announced[i]) == peaks[i + 1] > 0.1f, $"{announced[i]}: peak {peaks[i + 1]}");
        return Log.Since(mark);
    }

    [Fact]
    public async Task TwoMusicTracksCrossfadeAndTheCardPlaysThem()
    {
        string folder = TestAudio.NewFolder();
        // The second track is at 48 kHz, so its channel resamples it to the mixer's 44.1 kHz.
        string log = await PlayAndHearAsync(["first", "second"],
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "first.mp3"), 4, 440), 'M'),
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "second.mp3"), 3, 660, 48000), 'M'));

        Assert.Contains("Mix completed successfully", log);
    }

    [Fact]
    public async Task VoiceAfterMusicIsLaidOverTheOutro()
    {
        string folder = TestAudio.NewFolder();
        string log = await PlayAndHearAsync(["music", "voice"],
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "music.mp3"), 4, 440), 'M'),
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "voice.mp3"), 2, 880), 'V'));

        Assert.Contains("Music with voiceover over outro completed", log);
    }

    [Fact]
    public async Task EntryWithMissingFileIsSkippedAndTheRestPlays()
    {
        string folder = TestAudio.NewFolder();
        await PlayAndHearAsync(["present"],
            TestAudio.Entry(Path.Combine(folder, "missing.mp3"), 'M'),
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "present.mp3"), 2, 440), 'M'));
    }
}
