/*
 * Builds timed playlists from folders of MP3 files grouped by one-letter category, and turns saved
 * playlists into monthly text reports. GeneratePlaylistAsync first fills or reuses a cached,
 * shuffled file list per category. It then walks a category pattern, picking for each letter a
 * file not played lately, measuring its length and stamping its estimated start time until the
 * target length is reached. The cache and the per-category recently-played lists are shared state
 * guarded by one lock. Each playlist is written as JSON under the application folder, and
 * GenerateStatsAsync later reads those files back to count plays and durations per month.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MitaDor;

public class PlaylistManager
{
    private readonly Dictionary<char, string> categoryPaths;
    private readonly string stationName;
    private readonly Random random = new();
    /// <summary>
    /// Null until the first load, then replaced wholesale on each refresh; every list in it is
    /// shuffled once at load time.
    /// </summary>
    private Dictionary<char, List<string>> categoryFiles;
    /// <summary>
    /// Holds the files picked lately for each category, in pick order with the oldest first.
    /// </summary>
    private Dictionary<char, List<string>> recentlyPlayed;
    private readonly object cacheLock = new();
    /// <summary>
    /// MinValue makes the first age check exceed the refresh interval, so the first call always
    /// scans the folders.
    /// </summary>
    private DateTime lastCacheUpdate = DateTime.MinValue;
    private readonly TimeSpan cacheRefreshInterval = TimeSpan.FromMinutes(30);

    public PlaylistManager(string stationName, Dictionary<char, string> paths)
    {
        this.stationName = stationName;
        this.categoryPaths = paths;
        this.recentlyPlayed = new Dictionary<char, List<string>>();

        // Each letter gets an empty list up front, because SelectFileAsync indexes recentlyPlayed
        // by category without adding missing keys.
        string clockLetters = "HMNJCPSVLAF";
        foreach (char letter in clockLetters)
        {
            recentlyPlayed[letter] = new List<string>();
        }
    }

    /// <summary>
    /// Collects entries until their running total reaches targetMinutes, letting the last track
    /// overshoot by at most five minutes, and saves the playlist before returning it.
    /// </summary>
    public async Task<List<PlaylistEntry>> GeneratePlaylistAsync(string pattern, int targetMinutes = 60)
    {
        Logger.Log("Generating playlist with pattern: " + pattern, Logger.LogLevel.Info);

        // This must run before any selection, because SelectFileAsync reads categoryFiles, which
        // is null before the first load.
        await LoadCategoryFilesAsync();

        var playlist = new List<PlaylistEntry>();
        TimeSpan totalDuration = TimeSpan.Zero;
        TimeSpan maxDuration = TimeSpan.FromMinutes(targetMinutes);

        int patternIndex = 0;
        DateTime startTime = DateTime.Now;

        // Example: 60 minutes gives 3600 / 180 = 20 slots; the pattern is repeated until at least
        // that long, and the loop goes round it again while time is left and it has found a file.
        int trackEstimate = (targetMinutes * 60) / 180; // Assume 3 min average tracks
        // When targetMinutes is under 3, trackEstimate is 0 and the expanded pattern is empty. The
        // loop condition is then false from the start, so an empty playlist is saved.
        string expandedPattern = RepeatPattern(pattern, trackEstimate);

        // If no category has any files, the playlist stays empty, and the loop ends once every
        // pattern position has been tried once.
        while (totalDuration < maxDuration && (patternIndex < expandedPattern.Length || playlist.Any()))
        {
            // Past the end of the pattern, the modulo wraps to its start.
            char category = expandedPattern[patternIndex % expandedPattern.Length];
            string file = await SelectFileAsync(category);

            if (string.IsNullOrEmpty(file))
            {
                patternIndex++;
                continue;
            }

            var duration = await GetFileDurationAsync(file);

            // A track that would end more than five minutes past the target stops generation at
            // once, with no retry using a shorter file. For example, at 58 minutes of a 60-minute
            // target, a 6-minute track fits (64 ≤ 65), but an 8-minute one ends the loop.
            if (totalDuration + duration > maxDuration + TimeSpan.FromMinutes(5))
                break;

            var entry = new PlaylistEntry
            {
                SongName = GetFormattedTrackName(file),
                Path = file,
                Duration = duration,
                Type = Path.GetExtension(file).TrimStart('.').ToLower(),
                Category = category,
                EstimatedTime = startTime + totalDuration,
                SampleRate = GetSampleRate(file),
                IsMixable = IsMixableCategory(category)
            };

            playlist.Add(entry);
            totalDuration += duration;
            patternIndex++;
        }

        await SavePlaylistAsync(playlist);
        Logger.Log($"Generated playlist with {playlist.Count} items, duration: {totalDuration:hh\\:mm\\:ss}", Logger.LogLevel.Info);

        return playlist;
    }

    /// <summary>
    /// Appends whole copies of the pattern until the length reaches minLength. For example, a
    /// 6-letter pattern with minLength 20 gives 24 letters.
    /// </summary>
    private string RepeatPattern(string pattern, int minLength)
    {
        var result = new System.Text.StringBuilder();
        while (result.Length < minLength)
            result.Append(pattern);
        return result.ToString();
    }

    /// <summary>
    /// A cache less than 30 minutes old is reused. Otherwise every category folder is scanned at
    /// the same time, and a folder that fails or times out yields an empty list instead of an
    /// exception.
    /// </summary>
    private async Task LoadCategoryFilesAsync()
    {
        lock (cacheLock)
        {
            if (categoryFiles != null && (DateTime.Now - lastCacheUpdate) < cacheRefreshInterval)
            {
                Logger.Log("Using cached file list", Logger.LogLevel.Info);
                return;
            }
        }

        Logger.Log("Loading category files from network paths...", Logger.LogLevel.Info);
        var stopwatch = Stopwatch.StartNew();

        // The old dictionary is dropped before scanning starts; results go into the new one under
        // the lock once all scans are done.
        categoryFiles = new Dictionary<char, List<string>>();

        var tasks = categoryPaths.Select(async kvp =>
        {
            try
            {
                // Each folder gets its own 30-second token, which is passed to both the pool task
                // and the parallel query.
                var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                var files = await GetFilesAsync(kvp.Value, "*.mp3", cts.Token);
                return (category: kvp.Key, files);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error loading category {kvp.Key}: {ex.Message}", Logger.LogLevel.Warning);
                return (category: kvp.Key, files: new List<string>());
            }
        });

        // Each task already turns its own errors into an empty list, so this await does not fail
        // because of one bad path.
        var results = await Task.WhenAll(tasks);

        lock (cacheLock)
        {
            foreach (var result in results)
            {
                // Ordering by new GUIDs gives each category a random order that lasts for this
                // cache period.
                categoryFiles[result.category] = result.files.OrderBy(_ => Guid.NewGuid()).ToList();
                Logger.Log($"Category {result.category}: {result.files.Count} files loaded", Logger.LogLevel.Info);
            }
            lastCacheUpdate = DateTime.Now;
        }

        stopwatch.Stop();
        Logger.Log($"File loading completed in {stopwatch.ElapsedMilliseconds}ms", Logger.LogLevel.Info);
    }

    /// <summary>
    /// Returns null when a category has no files. Otherwise it returns a random file that is not in
    /// the recent history, and clears that history once every file in the category has been played.
    /// </summary>
    private async Task<string> SelectFileAsync(char category)
    {
        List<string> availableFiles;

        lock (cacheLock)
        {
            if (!categoryFiles.ContainsKey(category) || !categoryFiles[category].Any())
            {
                Logger.Log($"No files available for category {category}", Logger.LogLevel.Warning);
                return null;
            }

            availableFiles = categoryFiles[category]
                .Where(f => !recentlyPlayed[category].Contains(f))
                .ToList();

            if (!availableFiles.Any())
            {
                recentlyPlayed[category].Clear();
                availableFiles = categoryFiles[category];
                Logger.Log($"Reset recently played for category {category}", Logger.LogLevel.Info);
            }
        }

        string selectedFile = availableFiles[random.Next(availableFiles.Count)];

        lock (cacheLock)
        {
            recentlyPlayed[category].Add(selectedFile);

            // The history cap is at least 5 or a third of the category: 30 files allow 10, and 9
            // files allow 5. With 5 or fewer files, every file soon sits in the history, and the
            // reset above clears it.
            int maxRecent = Math.Max(5, categoryFiles[category].Count / 3);
            if (recentlyPlayed[category].Count > maxRecent)
            {
                // The list keeps the order of play, so First() is the earliest added.
                var oldestFile = recentlyPlayed[category].First();
                // One entry leaves per pick, so the history grows to the cap and then stays there
                // while the file count does not change.
                recentlyPlayed[category].Remove(oldestFile);
            }
        }

        return selectedFile;
    }

    /// <summary>
    /// Scans the folder and its subfolders on a pool thread and filters by size in parallel.
    /// Cancellation, a missing folder or any IO error each give an empty list and are logged.
    /// </summary>
    private async Task<List<string>> GetFilesAsync(string path, string pattern, System.Threading.CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Logger.Log($"Directory not found: {path}", Logger.LogLevel.Warning);
                    return new List<string>();
                }

                return Directory.EnumerateFiles(path, pattern, SearchOption.AllDirectories)
                    .AsParallel()
                    .WithCancellation(ct)
                    .Where(f => IsValidAudioFile(f))
                    .ToList();
            }
            catch (OperationCanceledException)
            {
                Logger.Log($"File enumeration timed out for path: {path}", Logger.LogLevel.Warning);
                return new List<string>();
            }
            catch (Exception ex)
            {
                Logger.Log($"Error accessing path {path}: {ex.Message}", Logger.LogLevel.Error);
                return new List<string>();
            }
        }, ct);
    }

    private bool IsValidAudioFile(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            // Accepts only files strictly between 100,000 and 100,000,000 bytes, so smaller or
            // larger files never enter rotation.
            return info.Length > 100000 && info.Length < 100000000;
        }
        catch
        {
            return false;
        }
    }

    private async Task<TimeSpan> GetFileDurationAsync(string filePath)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var reader = new AudioFileReader(filePath);
                return reader.TotalTime;
            }
            catch (Exception ex)
            {
                Logger.Log($"Error reading duration for {filePath}: {ex.Message}", Logger.LogLevel.Error);
                try
                {
                    var info = new FileInfo(filePath);
                    // When the file can't be decoded, its length is estimated at one minute per
                    // mebibyte, so a 5,242,880-byte file counts as 5 minutes. If even the size
                    // can't be read, 3 minutes is assumed.
                    return TimeSpan.FromMinutes(info.Length / (1024.0 * 1024.0));
                }
                catch
                {
                    return TimeSpan.FromMinutes(3);
                }
            }
        });
    }

    /// <summary>
    /// Opens the file a second time just to read its format, and returns 44100 when reading fails.
    /// </summary>
    private int GetSampleRate(string filePath)
    {
        try
        {
            using var reader = new AudioFileReader(filePath);
            return reader.WaveFormat.SampleRate;
        }
        catch
        {
            return 44100;
        }
    }

    private bool IsMixableCategory(char category)
    {
        // A category counts as mixable only when its letter is in this fixed set; any other
        // letter, lower case included, does not.
        return "MHNJSV".Contains(category);
    }

    /// <summary>
    /// Prefers tags: the album artist, or the performer when that is null, joined to the title. A
    /// title alone is used when there is no artist. When tags are missing or unreadable, the file
    /// name is cleaned up instead.
    /// </summary>
    private string GetFormattedTrackName(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath);

        try
        {
            var tag = TagLib.File.Create(filePath);
            var artist = tag.Tag.FirstAlbumArtist ?? tag.Tag.FirstPerformer;
            var title = tag.Tag.Title;

            if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title))
            {
                return $"{artist.Trim()} - {title.Trim()}";
            }
            else if (!string.IsNullOrWhiteSpace(title))
            {
                return title.Trim();
            }
        }
        catch { }

        // Leading digits and any spaces, dashes or underscores after them are removed; then
        // underscores become spaces and dashes get spaces around them. For example, "03 -
        // Some_Song-Live" becomes "Some Song - Live".
        var cleanName = Regex.Replace(fileName, @"^\d+[\s\-_]*", "");
        return cleanName.Replace("_", " ").Replace("-", " - ").Trim();
    }

    private async Task SavePlaylistAsync(List<PlaylistEntry> playlist)
    {
        string playlistDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playlists");
        if (!Directory.Exists(playlistDir))
            Directory.CreateDirectory(playlistDir);

        // The name holds the date and hour, so a second playlist generated within the same hour
        // overwrites the first.
        string fileName = $"{DateTime.Now:yyyy-MM-dd-HH}_playlist.json";
        string path = Path.Combine(playlistDir, fileName);

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        string json = JsonSerializer.Serialize(playlist, options);
        await File.WriteAllTextAsync(path, json);

        CleanupOldPlaylists(playlistDir);
    }

    private void CleanupOldPlaylists(string playlistDir)
    {
        try
        {
            // Files created more than seven days ago are deleted. Errors while listing or deleting
            // are logged, and deletion stops at the first failure.
            DateTime cutoffDate = DateTime.Now.AddDays(-7);
            var oldFiles = Directory.GetFiles(playlistDir, "*.json")
                .Select(f => new FileInfo(f))
                .Where(fi => fi.CreationTime < cutoffDate)
                .ToList();

            foreach (var file in oldFiles)
            {
                file.Delete();
            }

            if (oldFiles.Any())
            {
                Logger.Log($"Cleaned up {oldFiles.Count} old playlist files", Logger.LogLevel.Info);
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"Error cleaning up old playlists: {ex.Message}", Logger.LogLevel.Warning);
        }
    }

    /// <summary>
    /// Reads at most the 168 newest playlist files by creation time and groups their entries by the
    /// month of their estimated start. It then rewrites one text report per month found, with
    /// category shares, summed durations, the top 20 tracks and rotation figures.
    /// </summary>
    public async Task GenerateStatsAsync()
    {
        string statsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stats");
        if (!Directory.Exists(statsDir))
            Directory.CreateDirectory(statsDir);

        var playlistDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playlists");
        if (!Directory.Exists(playlistDir))
            return;

        var playlistFiles = Directory.GetFiles(playlistDir, "*.json")
            .OrderByDescending(f => File.GetCreationTime(f))
            .Take(168)
            .ToArray();

        var monthlyStats = new Dictionary<string, Dictionary<char, int>>();
        var trackStats = new Dictionary<string, Dictionary<string, int>>();
        // All three tables are keyed by the yyyy-MM form of each entry's estimated start time.
        var categoryDuration = new Dictionary<(string Month, char Category), TimeSpan>();

        foreach (var playlistFile in playlistFiles)
        {
            try
            {
                string json = await File.ReadAllTextAsync(playlistFile);
                // A file that fails to read or parse, or that deserializes to null, is logged and
                // skipped, and the others still count.
                var playlist = JsonSerializer.Deserialize<List<PlaylistEntry>>(json);

                foreach (var entry in playlist)
                {
                    string monthKey = entry.EstimatedTime.ToString("yyyy-MM");

                    if (!monthlyStats.ContainsKey(monthKey))
                        monthlyStats[monthKey] = new Dictionary<char, int>();

                    if (!trackStats.ContainsKey(monthKey))
                        trackStats[monthKey] = new Dictionary<string, int>();

                    if (!monthlyStats[monthKey].ContainsKey(entry.Category))
                        monthlyStats[monthKey][entry.Category] = 0;

                    monthlyStats[monthKey][entry.Category]++;

                    // Tracks are counted by display name, so different files that share a name
                    // share one count.
                    string trackKey = entry.SongName;
                    if (!trackStats[monthKey].ContainsKey(trackKey))
                        trackStats[monthKey][trackKey] = 0;

                    trackStats[monthKey][trackKey]++;

                    // Duration is summed for each month, like the play counts.
                    if (!categoryDuration.ContainsKey((monthKey, entry.Category)))
                        categoryDuration[(monthKey, entry.Category)] = TimeSpan.Zero;

                    categoryDuration[(monthKey, entry.Category)] += entry.Duration;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error processing playlist {playlistFile}: {ex.Message}", Logger.LogLevel.Error);
            }
        }

        // Only months that appear in the files get a report, and an existing report for that month
        // is overwritten.
        foreach (var month in monthlyStats.Keys)
        {
            string statsFile = Path.Combine(statsDir, $"{month}_stats.txt");

            using (StreamWriter writer = new StreamWriter(statsFile))
            {
                await writer.WriteLineAsync($"Station: {stationName}");
                await writer.WriteLineAsync($"Month: {month}");
                await writer.WriteLineAsync($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync("Category Statistics:");
                var totalCategories = monthlyStats[month].Values.Sum();
                foreach (var category in monthlyStats[month].OrderBy(x => x.Key))
                {
                    // For example, 12 plays out of 48 in the month gives 25.0%.
                    double percentage = (double)category.Value / totalCategories * 100;
                    var duration = categoryDuration.ContainsKey((month, category.Key))
                        ? categoryDuration[(month, category.Key)]
                        : TimeSpan.Zero;

                    // Hours are counted in full, so a week's total of more than a day keeps its days.
                    await writer.WriteLineAsync($"  {category.Key}: {category.Value} plays ({percentage:F1}%) - Total duration: {(int)duration.TotalHours:00}:{duration:mm\\:ss}");
                }

                await writer.WriteLineAsync();
                await writer.WriteLineAsync("Top 20 Tracks:");
                var topTracks = trackStats[month].OrderByDescending(x => x.Value).Take(20);
                int rank = 1;
                foreach (var track in topTracks)
                {
                    await writer.WriteLineAsync($"  {rank,2}. {track.Value}x - {track.Key}");
                    rank++;
                }

                await writer.WriteLineAsync();
                await writer.WriteLineAsync("Rotation Analysis:");
                // Every month in this loop has at least one counted track, so Average and Max
                // always have values to work on.
                var avgRotation = trackStats[month].Values.Average();
                var maxRotation = trackStats[month].Values.Max();
                var totalUnique = trackStats[month].Count;

                await writer.WriteLineAsync($"  Total unique tracks: {totalUnique}");
                await writer.WriteLineAsync($"  Average rotation: {avgRotation:F1} plays/track");
                await writer.WriteLineAsync($"  Maximum rotation: {maxRotation} plays");
            }
        }

        Logger.Log("Statistics generated successfully", Logger.LogLevel.Info);
    }

    /// <summary>
    /// Checks each category folder in turn, away from the calling thread, and maps each letter to
    /// whether its folder exists; an exception counts as missing.
    /// </summary>
    public async Task<Dictionary<char, bool>> ValidatePathsAsync()
    {
        var results = new Dictionary<char, bool>();

        foreach (var kvp in categoryPaths)
        {
            try
            {
                results[kvp.Key] = await Task.Run(() => Directory.Exists(kvp.Value));
            }
            catch
            {
                results[kvp.Key] = false;
            }
        }

        return results;
    }
}
