using NAudio.Lame;
using NAudio.Wave;

// Playback runs in real time and the tests share the folders beside the program (playlists/,
// reports/, stats/, logs/), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MitaDor.Tests;

/// <summary>Makes the MP3 files that the tests play and list, and a fresh folder for them.</summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "mitador-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A stereo sine tone at 320 kbps (40 KB a second), tagged when a title is given.</summary>
    public static string MakeMp3(string path, double seconds, double frequency = 440, int sampleRate = 44100,
        string? artist = null, string? title = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var samples = new float[(int)(seconds * sampleRate) * 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = 0.5f * (float)Math.Sin(2 * Math.PI * frequency * (i / 2) / sampleRate);
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        using (var file = File.Create(path))
        using (var writer = new LameMP3FileWriter(file, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2), 320, null))
            writer.Write(bytes, 0, bytes.Length);
        if (title != null)
        {
            using var tagged = TagLib.File.Create(path);
            tagged.Tag.Performers = artist == null ? [] : [artist];
            tagged.Tag.Title = title;
            tagged.Save();
        }
        return path;
    }

    public static PlaylistEntry Entry(string path, char category) =>
        new() { SongName = Path.GetFileNameWithoutExtension(path), Path = path, Category = category, Type = "mp3" };
}

/// <summary>Reads what the program's Logger wrote to today's log after a mark.</summary>
internal static class Log
{
    private static string LogPath => Path.Combine(AppContext.BaseDirectory, "logs", $"{DateTime.Now:yyyy-MM-dd}_log.txt");

    public static long Mark() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    public static string Since(long mark)
    {
        using var log = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Position = mark;
        return new StreamReader(log).ReadToEnd();
    }
}

/// <summary>Listens to the sound card through the loopback capture and keeps the loudest sample.</summary>
internal sealed class LoopbackMeter : IDisposable
{
    private readonly WasapiLoopbackCapture capture = new();
    private volatile float peak;

    public LoopbackMeter()
    {
        capture.DataAvailable += (_, e) =>
        {
            var samples = new WaveBuffer(e.Buffer);
            for (int i = 0; i < e.BytesRecorded / 4; i++)
                peak = Math.Max(peak, Math.Abs(samples.FloatBuffer[i]));
        };
        capture.StartRecording();
    }

    /// <summary>The loudest sample heard since the last call, which starts the next count.</summary>
    public float TakePeak()
    {
        float heard = peak;
        peak = 0;
        return heard;
    }

    public void Dispose() => capture.Dispose();
}
