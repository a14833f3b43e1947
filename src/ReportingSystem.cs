/*
 * Builds monthly and daily broadcast reports from JSON playlist files kept in a playlists folder
 * beside the application, and writes them to a reports folder there. GenerateBroadcastReportAsync
 * picks the month's files by the date parsed from each filename and runs every file through
 * ProcessPlaylist. ProcessPlaylist fills three shared collections: a per-file list of
 * BroadcastEntry rows, per-track totals keyed "category:song", and per-category totals. The four
 * monthly writers then run one after another, each reading those collections and writing one file.
 * GenerateDailyReportAsync works on its own, reading only today's latest playlist file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MitaDor
{
    /// <summary>
    /// Each report file name carries stationName plus the period, so a later run for the same
    /// station and period overwrites the earlier files.
    /// </summary>
    public class ReportingSystem
    {
        /// <summary>
        /// Source of the *.json playlist files; Directory.GetFiles throws
        /// DirectoryNotFoundException if this folder is missing, since only the reports folder is
        /// created.
        /// </summary>
        private readonly string playlistDirectory;
        private readonly string reportsDirectory;
        private readonly string stationName;

        /// <summary>
        /// Both folders sit under the application base directory, so the working directory does not
        /// matter.
        /// </summary>
        public ReportingSystem(string stationName)
        {
            this.stationName = stationName;
            playlistDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playlists");
            reportsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");
            // CreateDirectory does nothing if the folder already exists, so constructing this
            // class more than once is harmless.
            Directory.CreateDirectory(reportsDirectory);
        }

        /// <summary>
        /// Month selection uses only the filename date, not the EstimatedTime values inside the
        /// files. A bad file is logged and skipped, and the reports are then written from whatever
        /// the other files gave. The four writers run in sequence on the same collections.
        /// </summary>
        public async Task GenerateBroadcastReportAsync(int year, int month, bool useRomanianHeaders = false)
        {
            Logger.Log($"Generating broadcast report for {year}-{month:00}", Logger.LogLevel.Info);

            // Throws ArgumentOutOfRangeException for a month outside 1 to 12, before any file is
            // touched.
            var startDate = new DateTime(year, month, 1);
            var endDate = startDate.AddMonths(1).AddDays(-1);
            
            // Gather all playlist files for the month
            var playlistFiles = Directory.GetFiles(playlistDirectory, "*.json")
                .Select(f => new { Path = f, Date = ParseDateFromFilename(f) })
                .Where(f => f.Date?.Year == year && f.Date?.Month == month)
                .OrderBy(f => f.Date)
                .ToList();

            // Files whose names do not parse give a null Date, which fails the year test and drops
            // out, so this also catches a folder of only unparsable names.
            if (!playlistFiles.Any())
            {
                Logger.Log($"No playlist files found for {year}-{month:00}", Logger.LogLevel.Warning);
                return;
            }

            // Filled by ProcessPlaylist with one row per distinct track per file.
            var broadcastData = new List<BroadcastEntry>();
            // Keyed "category:song", so the same song under two categories keeps two separate
            // entries.
            var trackStatistics = new Dictionary<string, TrackStats>();
            var categoryStatistics = new Dictionary<char, CategoryStats>();

            // Process each playlist
            foreach (var file in playlistFiles)
            {
                try
                {
                    // Files are read in date order, which makes each track's FirstPlayed come from
                    // its earliest file and its LastPlayed from its latest.
                    var json = await File.ReadAllTextAsync(file.Path);
                    var playlist = JsonSerializer.Deserialize<List<PlaylistEntry>>(json);
                    
                    // Date is never null here, since the filter above kept only files with a
                    // parsed year and month.
                    ProcessPlaylist(playlist!, file.Date!.Value, broadcastData, trackStatistics, categoryStatistics);
                }
                catch (Exception ex)
                {
                    // Catches read, JSON and processing errors alike, so one bad file never stops
                    // the month's report.
                    Logger.Log($"Error processing {file.Path}: {ex.Message}", Logger.LogLevel.Error);
                }
            }

            // Generate different report formats
            await GenerateBroadcastCSV(broadcastData, year, month, useRomanianHeaders);
            // Each writer opens its own file, so these calls must stay sequential only because
            // they share the collections, not a writer.
            await GenerateDetailedReport(broadcastData, trackStatistics, categoryStatistics, year, month);
            await GenerateComplianceReport(broadcastData, categoryStatistics, year, month);
            await GenerateRotationAnalysis(trackStatistics, year, month);

            Logger.Log($"Reports generated successfully for {year}-{month:00}", Logger.LogLevel.Info);
        }

        /// <summary>
        /// The three collections passed in are shared across all files of the month and are changed
        /// in place.
        /// </summary>
        private void ProcessPlaylist(
            List<PlaylistEntry> playlist,
            DateTime date,
            List<BroadcastEntry> broadcastData,
            Dictionary<string, TrackStats> trackStatistics,
            Dictionary<char, CategoryStats> categoryStatistics)
        {
            // Counts plays per track in this playlist file, the one saved for its hour. One
            // BroadcastEntry per distinct track comes out of it, with PlayCount as the count.
            var hourlyStats = new Dictionary<string, int>();

            foreach (var entry in playlist)
            {
                // Update hourly statistics
                string key = $"{entry.Category}:{entry.SongName}";
                // A track repeated within one file raises its count here, so three plays in one
                // hour give one row with PlayCount 3.
                if (!hourlyStats.ContainsKey(key))
                    hourlyStats[key] = 0;
                hourlyStats[key]++;

                // Update track statistics
                if (!trackStatistics.ContainsKey(key))
                {
                    // FirstPlayed is set only when a track is first seen; later plays never change
                    // it.
                    trackStatistics[key] = new TrackStats
                    {
                        TrackName = entry.SongName,
                        Category = entry.Category,
                        TotalPlays = 0,
                        TotalDuration = TimeSpan.Zero,
                        FirstPlayed = entry.EstimatedTime,
                        LastPlayed = entry.EstimatedTime,
                        DailyPlays = new Dictionary<DateTime, int>()
                    };
                }

                var stats = trackStatistics[key];
                stats.TotalPlays++;
                stats.TotalDuration += entry.Duration;
                // Overwritten on every play, so it ends up as the EstimatedTime of the last play
                // seen in processing order.
                stats.LastPlayed = entry.EstimatedTime;

                // The day key comes from the filename date, not from EstimatedTime, so all of one
                // file's plays count toward that file's day.
                if (!stats.DailyPlays.ContainsKey(date.Date))
                    stats.DailyPlays[date.Date] = 0;
                stats.DailyPlays[date.Date]++;

                // Update category statistics
                if (!categoryStatistics.ContainsKey(entry.Category))
                {
                    categoryStatistics[entry.Category] = new CategoryStats
                    {
                        Category = entry.Category,
                        TotalPlays = 0,
                        TotalDuration = TimeSpan.Zero,
                        UniqueItems = new HashSet<string>()
                    };
                }

                // UniqueItems is a set, so a song played many times adds one item; it holds song
                // names, not the "category:song" key.
                var catStats = categoryStatistics[entry.Category];
                catStats.TotalPlays++;
                catStats.TotalDuration += entry.Duration;
                catStats.UniqueItems.Add(entry.SongName);
            }

            // Create broadcast entries for hourly stats
            foreach (var kvp in hourlyStats)
            {
                // The limit of 2 keeps colons inside song names; "M:Intro: Live" splits into "M"
                // and "Intro: Live", and parts[0][0] takes back the single category char.
                var parts = kvp.Key.Split(':', 2);
                var category = parts[0][0];
                var songName = parts[1];

                // Duration is the track's month-to-date average so far, not this file's; for
                // example 3 plays totalling 9:00 give 3:00.
                broadcastData.Add(new BroadcastEntry
                {
                    Date = date,
                    Category = category,
                    TrackName = songName,
                    Artist = ExtractArtist(songName),
                    Title = ExtractTitle(songName),
                    PlayCount = kvp.Value,
                    Duration = trackStatistics[kvp.Key].TotalDuration / trackStatistics[kvp.Key].TotalPlays
                });
            }
        }

        /// <summary>
        /// Rows come only from music categories (M, H and N) and are sorted by date, then by play
        /// count from high to low, then by title.
        /// </summary>
        private async Task GenerateBroadcastCSV(List<BroadcastEntry> data, int year, int month, bool useRomanian)
        {
            string csvPath = Path.Combine(reportsDirectory, $"broadcast_{stationName}_{year}-{month:00}.csv");
            
            // Passing false overwrites any earlier report for the same station and month.
            // Encoding.UTF8 writes the BOM, for Excel compatibility.
            using var writer = new StreamWriter(csvPath, false, Encoding.UTF8);
            
            // Write header
            if (useRomanian)
            {
                // The last column name is quoted because it holds commas, which keeps it as one
                // column.
                await writer.WriteLineAsync("Data difuzării,Minute,Secunde,Nr de ascultări,Categorie,\"Tip Piesă (TG, MF, TO)*\",Titlu piesă,Artist,Durata totală");
            }
            else
            {
                await writer.WriteLineAsync("Broadcast Date,Minutes,Seconds,Play Count,Category,Track Type,Track Title,Artist,Total Duration");
            }

            // Filter only music tracks for the report
            var musicTracks = data.Where(d => IsMusicCategory(d.Category))
                .OrderBy(d => d.Date)
                .ThenByDescending(d => d.PlayCount)
                .ThenBy(d => d.Title);

            foreach (var entry in musicTracks)
            {
                // The Romanian layout writes day/month/year without zero padding, for example
                // 4/11/2024; the other layout writes 2024-11-04.
                string dateStr = useRomanian ? 
                    $"{entry.Date.Day}/{entry.Date.Month}/{entry.Date.Year}" : 
                    entry.Date.ToString("yyyy-MM-dd");

                string trackType = GetTrackType(entry.Category);
                string title = EscapeCsvField(entry.Title);
                string artist = EscapeCsvField(entry.Artist);

                // A 3:45 track gives Minutes 3 and Seconds 45; played 4 times, its total is 15:00,
                // written as 00:15:00.
                await writer.WriteLineAsync(
                    $"{dateStr},{(int)entry.Duration.TotalMinutes},{entry.Duration.Seconds},{entry.PlayCount}," +
                    $"{entry.Category},{trackType},{title},{artist},{entry.Duration * entry.PlayCount:hh\\:mm\\:ss}");
            }

            Logger.Log($"CSV report saved: {csvPath}", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Summary totals cover every category, while the unique-track count and the top-50 list
        /// cover only music categories.
        /// </summary>
        private async Task GenerateDetailedReport(
            List<BroadcastEntry> data,
            Dictionary<string, TrackStats> trackStats,
            Dictionary<char, CategoryStats> categoryStats,
            int year,
            int month)
        {
            string reportPath = Path.Combine(reportsDirectory, $"detailed_report_{stationName}_{year}-{month:00}.txt");
            
            using var writer = new StreamWriter(reportPath);
            
            await writer.WriteLineAsync($"DETAILED BROADCAST REPORT - {stationName}");
            await writer.WriteLineAsync($"Period: {year}-{month:00}");
            await writer.WriteLineAsync($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            await writer.WriteLineAsync(new string('=', 80));

            // Summary Statistics
            await writer.WriteLineAsync("\nSUMMARY STATISTICS");
            await writer.WriteLineAsync(new string('-', 40));
            
            // Counts plays of every category, jingles and commercials included.
            int totalTrackPlays = categoryStats.Values.Sum(c => c.TotalPlays);
            TimeSpan totalDuration = TimeSpan.FromTicks(categoryStats.Values.Sum(c => c.TotalDuration.Ticks));
            // Counts "category:song" keys, so one song played as both Music and Heavy Rotation
            // counts twice.
            int uniqueTracks = trackStats.Count(t => IsMusicCategory(t.Value.Category));
            
            await writer.WriteLineAsync($"Total items played: {totalTrackPlays:N0}");
            await writer.WriteLineAsync($"Total airtime: {totalDuration.TotalHours:F1} hours");
            await writer.WriteLineAsync($"Unique music tracks: {uniqueTracks:N0}");
            await writer.WriteLineAsync($"Days covered: {data.Select(d => d.Date.Date).Distinct().Count()}");

            // Category Breakdown
            await writer.WriteLineAsync("\n\nCATEGORY BREAKDOWN");
            await writer.WriteLineAsync(new string('-', 40));
            await writer.WriteLineAsync($"{"Category",-20} {"Plays",10} {"Duration",15} {"Unique",10} {"Avg/Day",10}");
            
            foreach (var cat in categoryStats.OrderByDescending(c => c.Value.TotalPlays))
            {
                // Divides by the days in the month, not the days that have files; 310 plays in a
                // 31-day month give 10.0.
                double avgPerDay = (double)cat.Value.TotalPlays / DateTime.DaysInMonth(year, month);
                await writer.WriteLineAsync(
                    $"{GetCategoryName(cat.Key),-20} {cat.Value.TotalPlays,10:N0} " +
                    $"{cat.Value.TotalDuration.TotalHours,15:F1} hrs " +
                    $"{cat.Value.UniqueItems.Count,10} {avgPerDay,10:F1}");
            }

            // Top 50 Tracks
            await writer.WriteLineAsync("\n\nTOP 50 MOST PLAYED TRACKS");
            await writer.WriteLineAsync(new string('-', 80));
            await writer.WriteLineAsync($"{"Rank",5} {"Plays",7} {"Track",-50} {"Category",10}");
            
            // Ordered by month total; when totals are equal, the dictionary's enumeration order
            // decides.
            var topTracks = trackStats
                .Where(t => IsMusicCategory(t.Value.Category))
                .OrderByDescending(t => t.Value.TotalPlays)
                .Take(50);

            int rank = 1;
            foreach (var track in topTracks)
            {
                await writer.WriteLineAsync(
                    $"{rank,5} {track.Value.TotalPlays,7} {TruncateString(track.Value.TrackName, 50),-50} " +
                    $"{GetCategoryName(track.Value.Category),10}");
                rank++;
            }

            // Hour-by-Hour Analysis
            await writer.WriteLineAsync("\n\nHOURLY DISTRIBUTION");
            await writer.WriteLineAsync(new string('-', 40));
            
            var hourlyPlays = new int[24];
            foreach (var entry in data)
            {
                // Date comes from the playlist filename, so the hour is whatever time the filename
                // carries. A date-only name puts every entry at hour 00. Each entry stands for
                // PlayCount plays.
                hourlyPlays[entry.Date.Hour] += entry.PlayCount;
            }

            for (int hour = 0; hour < 24; hour++)
            {
                // Bars are scaled so the busiest hour gets 40 blocks; with a maximum of 200, an
                // hour with 50 plays gets 10 blocks.
                var bar = new string('█', (int)((double)hourlyPlays[hour] / hourlyPlays.Max() * 40));
                await writer.WriteLineAsync($"{hour:00}:00 {bar} {hourlyPlays[hour]}");
            }

            Logger.Log($"Detailed report saved: {reportPath}", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Percentages are shares of play counts across all categories, not of airtime.
        /// </summary>
        private async Task GenerateComplianceReport(
            List<BroadcastEntry> data,
            Dictionary<char, CategoryStats> categoryStats,
            int year,
            int month)
        {
            string reportPath = Path.Combine(reportsDirectory, $"compliance_{stationName}_{year}-{month:00}.txt");
            
            using var writer = new StreamWriter(reportPath);
            
            await writer.WriteLineAsync($"COMPLIANCE REPORT - {stationName}");
            await writer.WriteLineAsync($"Period: {year}-{month:00}");
            await writer.WriteLineAsync(new string('=', 60));

            // Music Content Compliance
            var musicCategories = new[] { 'M', 'H', 'N' }; // Music, Heavy Rotation, Night Music
            int musicPlays = categoryStats.Where(c => musicCategories.Contains(c.Key)).Sum(c => c.Value.TotalPlays);
            int totalPlays = categoryStats.Sum(c => c.Value.TotalPlays);
            // For example 650 music plays out of 1000 give 65.0%, which meets the 60% test on the
            // next line.
            double musicPercentage = (musicPlays * 100.0) / totalPlays;

            await writer.WriteLineAsync($"\nMusic Content: {musicPercentage:F1}% (Target: >60%)");
            await writer.WriteLineAsync($"Status: {(musicPercentage >= 60 ? "COMPLIANT" : "NON-COMPLIANT")}");

            // Commercial Compliance
            int commercialPlays = categoryStats.ContainsKey('C') ? categoryStats['C'].TotalPlays : 0;
            // Only category C counts as commercial here; the compliance status passes at 20% or
            // below.
            double commercialPercentage = (commercialPlays * 100.0) / totalPlays;

            await writer.WriteLineAsync($"\nCommercial Content: {commercialPercentage:F1}% (Max: 20%)");
            await writer.WriteLineAsync($"Status: {(commercialPercentage <= 20 ? "COMPLIANT" : "NON-COMPLIANT")}");

            // Daily Analysis
            await writer.WriteLineAsync("\n\nDAILY COMMERCIAL MINUTES");
            await writer.WriteLineAsync(new string('-', 40));
            
            // Minutes per day are each row's average duration times its play count, so a 30-second
            // spot played 10 times adds 5.0 minutes.
            var dailyCommercials = data.Where(d => d.Category == 'C')
                .GroupBy(d => d.Date.Date)
                .Select(g => new { 
                    Date = g.Key, 
                    Minutes = g.Sum(x => x.Duration.TotalMinutes * x.PlayCount)
                })
                .OrderBy(d => d.Date);

            foreach (var day in dailyCommercials)
            {
                await writer.WriteLineAsync($"{day.Date:yyyy-MM-dd}: {day.Minutes:F1} minutes");
            }

            // Rotation Compliance
            await writer.WriteLineAsync("\n\nROTATION COMPLIANCE");
            await writer.WriteLineAsync(new string('-', 40));
            
            // Groups by song name across all three music categories, unlike the per-key totals, so
            // the same song's M and H plays add together.
            var overplayedTracks = data
                .Where(d => IsMusicCategory(d.Category))
                .GroupBy(d => d.TrackName)
                .Select(g => new { Track = g.Key, TotalPlays = g.Sum(x => x.PlayCount) })
                .Where(t => t.TotalPlays > 120) // More than 4/day average
                .OrderByDescending(t => t.TotalPlays);

            if (overplayedTracks.Any())
            {
                await writer.WriteLineAsync("Potentially overplayed tracks:");
                foreach (var track in overplayedTracks)
                {
                    // Uses days in the month, so 155 plays in a 31-day month show as 5.0/day.
                    double avgPerDay = (double)track.TotalPlays / DateTime.DaysInMonth(year, month);
                    await writer.WriteLineAsync($"  {track.Track}: {track.TotalPlays} plays ({avgPerDay:F1}/day)");
                }
            }
            else
            {
                await writer.WriteLineAsync("All tracks within rotation limits.");
            }

            Logger.Log($"Compliance report saved: {reportPath}", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Writes one CSV row per music-category key, with the most played first.
        /// </summary>
        private async Task GenerateRotationAnalysis(Dictionary<string, TrackStats> trackStats, int year, int month)
        {
            string reportPath = Path.Combine(reportsDirectory, $"rotation_analysis_{stationName}_{year}-{month:00}.csv");
            
            using var writer = new StreamWriter(reportPath);
            
            // Header
            await writer.WriteLineAsync("Track Name,Category,Total Plays,First Played,Last Played,Days Active,Avg Plays/Day,Peak Day,Peak Plays");

            var musicTracks = trackStats
                .Where(t => IsMusicCategory(t.Value.Category))
                .OrderByDescending(t => t.Value.TotalPlays);

            foreach (var track in musicTracks)
            {
                var stats = track.Value;
                // The number of distinct filename dates on which the track was played.
                int daysActive = stats.DailyPlays.Count;
                double avgPerDay = (double)stats.TotalPlays / daysActive;
                // The first day with the highest count wins when days tie; FirstOrDefault on an
                // empty dictionary would give a default pair, but every track has at least one
                // day.
                var peakDay = stats.DailyPlays.OrderByDescending(d => d.Value).FirstOrDefault();
                
                await writer.WriteLineAsync(
                    $"{EscapeCsvField(stats.TrackName)},{GetCategoryName(stats.Category)}," +
                    $"{stats.TotalPlays},{stats.FirstPlayed:yyyy-MM-dd HH:mm}," +
                    $"{stats.LastPlayed:yyyy-MM-dd HH:mm},{daysActive},{avgPerDay:F1}," +
                    $"{peakDay.Key:yyyy-MM-dd},{peakDay.Value}");
            }

            Logger.Log($"Rotation analysis saved: {reportPath}", Logger.LogLevel.Info);
        }

        // Helper methods
        private DateTime? ParseDateFromFilename(string filename)
        {
            // Only the name is parsed, so the folder path and the .json extension play no part.
            var name = Path.GetFileNameWithoutExtension(filename);
            // The whole name is tried first. A name like "2024-11-04_08-30-00" fails that parse
            // and falls back to the part before the first underscore: a saved playlist's
            // "yyyy-MM-dd-HH" gives that day and hour in any time zone, anything else that parses
            // (e.g. "2024-11-04") gives midnight of that day.
            if (DateTime.TryParse(name, out var date))
                return date;
            
            // Try parsing filename with pattern like "2024-11-04_08-30-00"
            var parts = name.Split('_');
            // The exact pattern is tried before the loose parse, so a "yyyy-MM-dd-HH" prefix keeps
            // its hour.
            if (DateTime.TryParseExact(parts[0], "yyyy-MM-dd-HH", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            // Split always returns at least one element, so parts[0] exists even with no
            // underscore.
            if (parts.Length >= 1 && DateTime.TryParse(parts[0], out date))
                return date;
            
            return null;
        }

        /// <summary>
        /// M, H and N are the music categories; every other char, unknown ones included, counts as
        /// non-music.
        /// </summary>
        private bool IsMusicCategory(char category)
        {
            return category == 'M' || category == 'H' || category == 'N';
        }

        private string GetCategoryName(char category)
        {
            return category switch
            {
                'H' => "Heavy Rotation",
                'M' => "Music",
                'N' => "Night Music",
                'J' => "Jingle",
                'C' => "Commercial",
                'P' => "Promo",
                'S' => "Sweeper",
                'V' => "Voice Over",
                'A' => "Announcement",
                'L' => "Live Show",
                'F' => "Fixed Item",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Music gives TO and commercials give MF, and everything else, unknown categories
        /// included, gives TG, matching the codes listed in the Romanian header.
        /// </summary>
        private string GetTrackType(char category)
        {
            return category switch
            {
                'H' => "TO",
                'M' => "TO",
                'N' => "TO",
                'C' => "MF",
                _ => "TG"
            };
        }

        /// <summary>
        /// "Artist - Title - Mix" gives "Artist"; with no " - " the artist is empty while
        /// ExtractTitle returns the whole name.
        /// </summary>
        private string ExtractArtist(string songName)
        {
            if (songName.Contains(" - "))
                return songName.Split(" - ")[0].Trim();
            return "";
        }

        private string ExtractTitle(string songName)
        {
            // The title is all after the first separator, so "A - B - C" gives "B - C".
            if (songName.Contains(" - "))
                return songName.Split(" - ", 2)[1].Trim();
            return songName;
        }

        /// <summary>
        /// Null or empty input gives an empty field.
        /// </summary>
        private string EscapeCsvField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return "";
            
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                // Quotes are doubled and the field is wrapped, so He said "hi", x becomes "He said
                // ""hi"", x".
                return $"\"{field.Replace("\"", "\"\"")}\"";
            }
            return field;
        }

        /// <summary>
        /// The result is exactly maxLength long when cut; with 50, a 60-char name keeps 47 chars
        /// plus "...". Null is returned as null.
        /// </summary>
        private string TruncateString(string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;
            return str.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Unlike the monthly report this reads only one file, and it splits items by the current
        /// clock against each item's EstimatedTime.
        /// </summary>
        public async Task GenerateDailyReportAsync()
        {
            var today = DateTime.Today;
            string reportPath = Path.Combine(reportsDirectory, $"daily_{stationName}_{today:yyyy-MM-dd}.txt");
            
            // Get today's playlist: the latest hour's, as one is saved each hour
            var playlistFile = Directory.GetFiles(playlistDirectory, $"{today:yyyy-MM-dd}*.json").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
            // LastOrDefault gives null when no file matches, which this check covers.
            if (string.IsNullOrEmpty(playlistFile))
            {
                Logger.Log("No playlist found for today", Logger.LogLevel.Warning);
                return;
            }

            // Not wrapped in try/catch, so a read or JSON error here reaches the caller and no
            // report file is written.
            var json = await File.ReadAllTextAsync(playlistFile);
            var playlist = JsonSerializer.Deserialize<List<PlaylistEntry>>(json);

            using var writer = new StreamWriter(reportPath);
            
            await writer.WriteLineAsync($"DAILY REPORT - {stationName}");
            await writer.WriteLineAsync($"Date: {today:yyyy-MM-dd}");
            await writer.WriteLineAsync($"Generated: {DateTime.Now:HH:mm:ss}");
            await writer.WriteLineAsync(new string('=', 60));

            // Summary
            var played = playlist!.Where(p => p.EstimatedTime <= DateTime.Now).ToList();
            // Items keep their file order; the first ten with a future time are taken, not a sort
            // by time.
            var upcoming = playlist.Where(p => p.EstimatedTime > DateTime.Now).Take(10).ToList();

            await writer.WriteLineAsync($"\nItems played: {played.Count}");
            // Counts every item not yet played, so it can exceed the ten listed below.
            await writer.WriteLineAsync($"Items remaining: {playlist.Count - played.Count}");
            
            // Category breakdown
            var categorySummary = played.GroupBy(p => p.Category)
                .Select(g => new { Category = g.Key, Count = g.Count() })
                .OrderByDescending(c => c.Count);

            await writer.WriteLineAsync("\nPLAYED BY CATEGORY:");
            foreach (var cat in categorySummary)
            {
                await writer.WriteLineAsync($"  {GetCategoryName(cat.Category)}: {cat.Count}");
            }

            // Next items
            await writer.WriteLineAsync("\nNEXT 10 ITEMS:");
            foreach (var item in upcoming)
            {
                await writer.WriteLineAsync($"  {item.EstimatedTime:HH:mm:ss} [{item.Category}] {item.SongName}");
            }

            Logger.Log($"Daily report generated: {reportPath}", Logger.LogLevel.Info);
        }
    }
}
