/*
 * Tests StreamManager against the streaming server and now-playing API named in settings.txt, each
 * test connecting its own StreamManager from the StreamConfiguration built by ConfigurationAsync.
 * The tests cover a tone played through AudioManager and decoded from a listener's copy,
 * reconnection after the server's admin endpoint kills the source, refusal of a wrong password,
 * and the posted now-playing JSON as found in the file named by NOWPLAYING_RECORD.
 */
using System.Text.Json;
using NLayer;

namespace MitaDor.Tests;

public class StreamTests
{
    /// <summary>The stream settings of settings.txt, as RadioStation.InitializeStreamManager reads them.</summary>
    private static async Task<StreamConfiguration> ConfigurationAsync()
    {
        var settings = new SettingsManager();
        await settings.LoadAsync();
        // StationId also takes the mount value, so the API path checked below carries the mount.
        return new StreamConfiguration
        {
            ServerUrl = settings.Get("serverURL"),
            Port = int.Parse(settings.Get("serverPort")),
            Mount = settings.Get("serverMount"),
            Username = settings.Get("serverUsr"),
            Password = settings.Get("serverPass"),
            Bitrate = int.Parse(settings.Get("serverStreamBitrate")),
            StationName = settings.Get("stationName"),
            StationId = settings.Get("serverMount"),
            ApiDomain = settings.Get("apiDomain")
        };
    }

    [Fact]
    public async Task StreamsWhatTheCardPlaysToIcecast()
    {
        var config = await ConfigurationAsync();
        var tone = TestAudio.MakeMp3(Path.Combine(TestAudio.NewFolder(), "tone.mp3"), 4);
        using var stream = new StreamManager(config);
        Assert.True(await stream.ConnectAsync());
        Assert.True(stream.IsStreaming);
        using var audio = new AudioManager(3);
        // Not awaited yet, so the tone plays while the listener below reads the stream.
        var playing = audio.PlayPlaylistAsync([TestAudio.Entry(tone, 'M')]);

        using var http = new HttpClient();
        using var listener = await http.GetStreamAsync($"http://{config.ServerUrl}:{config.Port}/{config.Mount}");
        var heard = new MemoryStream();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Stops at 32 KB, at the end of the stream, or when the 20-second token cancels the read
        // and fails the test.
        for (int read; heard.Length < 32 * 1024 && (read = await listener.ReadAsync(buffer, timeout.Token)) > 0;)
            heard.Write(buffer, 0, read);
        await playing;

        heard.Position = 0;
        using var decoder = new MpegFile(heard);
        // Room for 20 decoded floats per compressed byte; at 128 kbps stereo 44.1 kHz, for
        // example, 16,000 bytes decode to 88,200 floats, about 5.5 per byte.
        var samples = new float[heard.Length * 20];
        int decoded = decoder.ReadSamples(samples, 0, samples.Length);
        // The tone peaks at 0.5, so a peak above 0.1 means sound, not silence, reached the
        // listener.
        Assert.True(samples.Take(decoded).Max(Math.Abs) > 0.1f);
    }

    [Fact]
    public async Task DroppedStreamIsReconnectedOnceWhileTheConnectionIsWatched()
    {
        var config = await ConfigurationAsync();
        using var audio = new AudioManager(3);
        await audio.PlayPlaylistAsync([TestAudio.Entry(TestAudio.MakeMp3(Path.Combine(TestAudio.NewFolder(), "tone.mp3"), 1), 'M')]);
        using var stream = new StreamManager(config);
        Assert.True(await stream.ConnectAsync());
        using var watching = new CancellationTokenSource();
        // Left running in the background until the token is cancelled.
        var watch = stream.MaintainConnectionAsync(watching.Token);

        // Icecast drops the source 6 s into the watch's 10 s wait: the error handler reconnects
        // from 8 s to 13 s, while the watch looks again at 10 s.
        await Task.Delay(6000);
        using var admin = new HttpClient();
        admin.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("admin:adminpass"u8.ToArray()));
        (await admin.GetAsync($"http://{config.ServerUrl}:{config.Port}/admin/killsource?mount=/{config.Mount}")).EnsureSuccessStatusCode();
        // Waits until 16.5 s, past the reconnect that ends at 13 s.
        await Task.Delay(10500);

        Assert.True(stream.IsConnected && stream.IsStreaming);
        watching.Cancel();
        // Awaited so the watch loop has ended before the stream is disposed.
        await watch;
    }

    [Fact]
    public async Task WrongSourcePasswordIsRefused()
    {
        var config = await ConfigurationAsync();
        config.Password += "-wrong";
        using var stream = new StreamManager(config);

        Assert.False(await stream.ConnectAsync());
        Assert.False(stream.IsStreaming);
    }

    [Fact]
    public async Task NowPlayingIsPostedAsCamelCaseJson()
    {
        var config = await ConfigurationAsync();
        // A fresh GUID lets FindLastIndex pick this post out of earlier runs in the record.
        string title = "Title " + Guid.NewGuid();
        using var stream = new StreamManager(config);

        await stream.SendNowPlayingAsync(new NowPlayingInfo { title = title, artist = "Some Artist", duration = 200, category = "M" });

        var record = File.ReadAllLines(Environment.GetEnvironmentVariable("NOWPLAYING_RECORD")!);
        int body = Array.FindLastIndex(record, line => line.Contains(title));
        // The record line just before the body holds the request path.
        Assert.Equal($"/api/station/{config.Mount}/playing", record[body - 1]);
        var json = JsonDocument.Parse(record[body]).RootElement;
        Assert.Equal("Some Artist", json.GetProperty("artist").GetString());
        Assert.Equal(200, json.GetProperty("duration").GetInt32());
    }
}
