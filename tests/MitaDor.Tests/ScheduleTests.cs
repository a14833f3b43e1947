/*
 * Tests SchedulingSystem's reading of a schedule text file of day, time, file and description.
 * They also test how it fires due items, which AudioManager then plays as breaks over the current
 * music.
 */
using System.Diagnostics;

namespace MitaDor.Tests;

public class ScheduleTests
{
    [Fact]
    public void ParsesTheCsvAndFindsTheNextTimes()
    {
        string file = Path.Combine(TestAudio.NewFolder(), "schedule.txt");
        // Only the first two data lines are kept: the header is a comment, "x" is no day number,
        // "later" is no time, and "4,12:00" names no file. The Wednesday line shows that the
        // description may be left out.
        File.WriteAllLines(file, ["# Day,Time,File,Description", "0,09:30,sunday.mp3,Sunday show", "3,18:00,wednesday.mp3",
            "x,10:00,bad-day.mp3", "2,later,bad-time.mp3", "4,12:00"]);
        var scheduler = new SchedulingSystem("fixed");

        scheduler.LoadSchedule(file);

        var upcoming = scheduler.GetUpcomingItems(10);
        Assert.Equal(["sunday.mp3", "wednesday.mp3"], upcoming.Select(e => e.FileName).Distinct().Order());
        var sunday = upcoming.First(e => e.FileName == "sunday.mp3");
        // Day 0, Sunday, is kept as 7.
        Assert.Equal((7, "Sunday show"), (sunday.DayOfWeek, sunday.Description));
        var next = scheduler.GetNextScheduledTime(sunday);
        Assert.Equal((DayOfWeek.Sunday, new TimeSpan(9, 30, 0)), (next.DayOfWeek, next.TimeOfDay));
        Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(7));
        var soonest = upcoming.MinBy(scheduler.GetNextScheduledTime);
        // Asking for one upcoming item must give back the very instance that is soonest among the
        // ten.
        Assert.Same(soonest, scheduler.GetUpcomingItems(1).Single());
    }

    [Fact]
    public async Task DueItemFiresOnceAndBreaksIntoThePlayingMusic()
    {
        string folder = TestAudio.NewFolder();
        TestAudio.MakeMp3(Path.Combine(folder, "news.mp3"), 2, 550);
        var music = TestAudio.MakeMp3(Path.Combine(folder, "music.mp3"), 10, 330);
        var due = DateTime.Now.AddSeconds(2);
        string file = Path.Combine(folder, "schedule.txt");
        // The time is written to the second, so the item falls due 2 s from now on today's
        // weekday; the scheduler looks up news.mp3 in the folder it was given.
        File.WriteAllText(file, $"{(int)due.DayOfWeek},{due:HH:mm:ss},news.mp3,News");
        var fired = new List<ScheduledItemEventArgs>();
        var scheduler = new SchedulingSystem(folder);
        scheduler.OnScheduledItemTriggered += (_, e) => { lock (fired) fired.Add(e); };
        using var audio = new AudioManager(3);
        using var meter = new LoopbackMeter();

        scheduler.LoadSchedule(file);
        scheduler.StartScheduler();
        var playing = audio.PlayPlaylistAsync([TestAudio.Entry(music, 'M')]);
        // The test waits until 1.5 s after the due time, and within that span the item must have
        // fired exactly once.
        await Task.Delay(due.AddSeconds(1.5) - DateTime.Now);
        scheduler.StopScheduler();

        var item = Assert.Single(fired).Item;
        Assert.Equal(('F', "News"), (item.Category, item.SongName));
        // The item has category 'F', the description as its song name, and the 2 s length read
        // from the file.
        Assert.Equal(2.0, Math.Round(item.Duration.TotalSeconds, 1));
        // The break plays at once, over the music, which is ducked under it.
        meter.TakePeak();
        var clock = Stopwatch.StartNew();
        await audio.InjectFixedItem(item);
        Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 3);
        // The 2 s break takes 1.9 to 3 s to play, and its own level must come through above 0.6
        // over the ducked music.
        Assert.True(meter.TakePeak() > 0.6f, "break ducked");
        // A break that can't be read leaves the music at its level.
        await Assert.ThrowsAnyAsync<IOException>(() => audio.InjectFixedItem(TestAudio.Entry(Path.Combine(folder, "gone.mp3"), 'F')));
        meter.TakePeak();
        await Task.Delay(300);
        // After a break that fails to open, the music must be back above 0.3 within 300 ms. The 10
        // s music is still playing, since only about 5.5 s have passed.
        Assert.True(meter.TakePeak() > 0.3f, "music still ducked");
        Assert.False(playing.IsCompleted);
        await playing;
    }
}
