/*
 * Checks that a RadioStation initializes, connects its stream and logs its shutdown on disposal.
 */
namespace MitaDor.Tests;

public class StationTests
{
    [Fact]
    public async Task StartsWithItsSettingsAndShutsDownCleanly()
    {
        // Log.Since reads only what is written after this mark, skipping earlier runs.
        long mark = Log.Mark();

        using (var station = new RadioStation())
            await station.InitializeAsync();

        string log = Log.Since(mark);
        Assert.Contains("Connection established and streaming started", log);
        Assert.Contains("Radio Station initialized successfully", log);
        Assert.Contains("Scheduler stopped", log);
        Assert.Contains("Radio Station disposed", log);
    }
}
