using System.Diagnostics;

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
        // The meter is declared before the AudioManager block, so it outlives the manager and
        // keeps listening while the last entry plays out and the manager is disposed.
        using var meter = new LoopbackMeter();
        using (var audio = new AudioManager(3))
        {
            audio.OnTrackChanged += (_, e) =>
            {
                // Each announcement first takes the peak heard since the previous one, so peaks
                // runs one ahead of announced. peaks[0] covers the time before the first entry,
                // peaks[i + 1] covers the time while entry i was current, and the take after the
                // block closes the last span. With two entries, peaks ends with three values.
                peaks.Add(meter.TakePeak());
                announced.Add(e.Current.SongName);
            };
            Assert.True(await audio.PlayPlaylistAsync([.. playlist]));
        }
        peaks.Add(meter.TakePeak());

        Assert.Equal(playlist.Select(e => e.SongName), announced);
        // Each entry named in heard must peak above 0.1, and every other entry must stay at or
        // below it, so an entry that is skipped is still announced but must be silent.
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
    public async Task MusicAndVoiceAreNotRepeatedWhenTheEntryAfterThemFails()
    {
        // The music is 2 s and the voice 6 s. PlayAndHearAsync still requires both to be announced
        // once and heard, while the log must hold no plain "Playing:" line for either.
        string folder = TestAudio.NewFolder();
        // The voice outlasts the short music by more than the 4 s mix, so the entry after it is loaded.
        string log = await PlayAndHearAsync(["music", "voice"],
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "music.mp3"), 2, 440), 'M'),
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "voice.mp3"), 6, 880), 'V'),
            TestAudio.Entry(Path.Combine(folder, "missing.mp3"), 'M'));

        Assert.DoesNotContain("Playing: music [M]", log);
        Assert.DoesNotContain("Playing: voice [V]", log);
    }

    [Fact]
    public async Task MusicAfterAVoiceEndsOnTimeWhenTheEntryAfterItFails()
    {
        string folder = TestAudio.NewFolder();
        var voice = TestAudio.MakeMp3(Path.Combine(folder, "voice.mp3"), 2, 880);
        var music = TestAudio.MakeMp3(Path.Combine(folder, "music.mp3"), 12, 440);
        using var audio = new AudioManager(3);
        var sinceMix = new Stopwatch();
        // The stopwatch starts when the missing entry is announced, which begins the mix out of
        // the music, and it is read once the playlist has finished. It therefore measures how long
        // the music still sounded: about 5 s, with 4.5 to 6.5 s of slack for the real-time card.
        audio.OnTrackChanged += (_, e) => { if (e.Current.SongName == "missing") sinceMix.Start(); };

        // 12 s of music under a 2 s voice leaves 7.8 s, the last 5 s of them for the mix into the
        // missing entry.
        await audio.PlayPlaylistAsync([TestAudio.Entry(voice, 'V'), TestAudio.Entry(music, 'M'),
            TestAudio.Entry(Path.Combine(folder, "missing.mp3"), 'M')]);

        Assert.InRange(sinceMix.Elapsed.TotalSeconds, 4.5, 6.5);
    }

    [Fact]
    public async Task ANewPlaylistTakesOverAtOnce()
    {
        string folder = TestAudio.NewFolder();
        using var audio = new AudioManager(3);
        // The first playlist is 8 s long and is not awaited, so the second call comes in while it
        // is about a second in.
        var first = audio.PlayPlaylistAsync([TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "long.mp3"), 8), 'M')]);
        await Task.Delay(1000);
        var started = new TaskCompletionSource<string>();
        // The handler is added only after the first entry has been announced, so the first name it
        // sees must come from the second playlist, within 3 s of that call.
        audio.OnTrackChanged += (_, e) => started.TrySetResult(e.Current.SongName);
        var clock = Stopwatch.StartNew();

        var second = audio.PlayPlaylistAsync([TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "short.mp3"), 1), 'M')]);

        Assert.Equal("short", await started.Task);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), $"started after {clock.Elapsed}");
        // Both calls must still complete after the takeover.
        await Task.WhenAll(first, second);
    }

    [Fact]
    public async Task PauseHoldsTheEntryUntilResume()
    {
        var tone = TestAudio.MakeMp3(Path.Combine(TestAudio.NewFolder(), "tone.mp3"), 3);
        using var audio = new AudioManager(3);
        using var meter = new LoopbackMeter();
        var clock = Stopwatch.StartNew();
        var playing = audio.PlayPlaylistAsync([TestAudio.Entry(tone, 'M')]);

        await Task.Delay(1000);
        audio.Pause();
        await Task.Delay(4000);
        // This take discards the peak of the first second of play and of the paused span, so the
        // next take covers only the second after Resume.
        meter.TakePeak();
        audio.Resume();
        await Task.Delay(1000);

        Assert.True(meter.TakePeak() > 0.1f, "silent after resume");
        await playing;
        // The 3 s tone played 1 s before the pause, so with the 4 s pause held it ends near 7 s.
        // Had it kept playing through the pause, it would have ended near 3 s, and the awaits
        // above reach only about 6 s on their own, which the 6.5 s bound rules out.
        Assert.True(clock.Elapsed > TimeSpan.FromSeconds(6.5), $"ended after {clock.Elapsed}");
    }

    [Fact]
    public async Task EntryWithMissingFileIsSkippedAndTheRestPlays()
    {
        string folder = TestAudio.NewFolder();
        // The missing entry still counts: it is announced first, and because it is not in heard,
        // its span must stay silent.
        await PlayAndHearAsync(["present"],
            TestAudio.Entry(Path.Combine(folder, "missing.mp3"), 'M'),
            TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(folder, "present.mp3"), 2, 440), 'M'));
    }
}
