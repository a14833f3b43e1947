/*
 * Runs the station: it loads settings, builds the playlist, audio, scheduling, reporting and
 * streaming managers, and then drives them from six concurrent loops. InitializeAsync must finish
 * before RunAsync, since RunAsync uses the cancellation source, settings and managers it creates.
 * The playback and playlist loops both rebuild currentPlaylist through RefreshPlaylist. The audio
 * manager's track-change event writes the now-playing fields under uiLock, and the console redraw
 * reads them under the same lock. The screen semaphore decides who owns the console: the periodic
 * redraw, a redraw from a track change, or the help and report prompts. Cancelling the shared
 * token source from the Q or Escape key, or from Dispose, ends every loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Lame;

namespace MitaDor
{
    /// <summary>
    /// Main radio station class with professional features
    /// </summary>
    public class RadioStation : IDisposable
    {
        /// <summary>
        /// Key/value settings read with per-call defaults; every Initialize step reads it, so it is
        /// loaded before any of them.
        /// </summary>
        private SettingsManager settings;
        private PlaylistManager playlistManager;
        private AudioManager audioManager;
        private StreamManager streamManager;
        private SchedulingSystem scheduler;
        private ReportingSystem reportingSystem;

        /// <summary>
        /// Replaced as a whole by RefreshPlaylist; the playback loop hands the current reference to
        /// the audio manager on each pass.
        /// </summary>
        private List<PlaylistEntry> currentPlaylist;
        /// <summary>
        /// Starts at DateTime.MinValue and is set only after a successful refresh, so a failed
        /// refresh is retried on the management loop's next pass.
        /// </summary>
        private DateTime nextPlaylistRefresh;
        /// <summary>
        /// Created in InitializeAsync before the try block, so it exists even if initialization
        /// fails; RunAsync passes its token to every loop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool isDisposed = false;

        // Track display information
        private PlaylistEntry currentTrack;
        /// <summary>
        /// These fields, with currentTrack, are written together under uiLock by OnTrackChanged and
        /// read under the same lock by the display builders, so a redraw never pairs one track's
        /// name with another track's start time.
        /// </summary>
        private PlaylistEntry nextTrack;
        private List<PlaylistEntry> upcomingTracks;
        private DateTime trackStartTime;
        private readonly object uiLock = new object();
        /// <summary>
        /// MinValue makes the first UI loop pass redraw at once.
        /// </summary>
        private DateTime lastUIUpdate = DateTime.MinValue;
        /// <summary>
        /// Used both as the minimum gap between periodic redraws and as the keyboard polling
        /// period.
        /// </summary>
        private const int UI_UPDATE_INTERVAL_MS = 100;

        // Display state
        private int animationFrame = 0;
        /// <summary>
        /// Reset on each track change and refreshed on each redraw; the builders work out elapsed
        /// time from trackStartTime themselves.
        /// </summary>
        private TimeSpan currentTrackElapsed = TimeSpan.Zero;
        private DateTime lastElapsedUpdate = DateTime.MinValue;

        // Performance metrics
        private DateTime startupTime;
        /// <summary>
        /// Counted once per track-change event, including events whose Current is null.
        /// </summary>
        private long totalTracksPlayed = 0;
        /// <summary>
        /// Adds each track's full Duration when it starts, not the time actually played: two 3:30
        /// tracks give 7:00 as soon as the second begins.
        /// </summary>
        private TimeSpan totalAirtime = TimeSpan.Zero;

        // Console buffer for flicker-free updates
        private readonly System.Text.StringBuilder displayBuffer = new System.Text.StringBuilder(4096);
        // Held by each redraw, and by the help and report screens while they own the console.
        private readonly SemaphoreSlim screen = new SemaphoreSlim(1, 1);

        // Schedule hot reload tracking
        private DateTime? scheduleLastChecked = null;

        /// <summary>
        /// Initialize the radio station
        /// </summary>
        public async Task InitializeAsync()
        {
            // The steps run in order because each later step reads settings, and the scheduler's
            // handler needs the audio manager.
            Logger.Log("Initializing Radio Station...", Logger.LogLevel.Info);
            // Uptime in the display and the performance log is measured from here.
            startupTime = DateTime.Now;
            cancellationTokenSource = new CancellationTokenSource();

            // Any failure is logged as critical and rethrown, so managers after the failing step
            // stay null.
            try
            {
                // Load settings
                settings = new SettingsManager();
                // Loaded before validation because everything after reads from it.
                await settings.LoadAsync();

                // Validate configuration
                await ValidateConfiguration();

                // Initialize managers
                InitializePlaylistManager();
                InitializeAudioManager();
                // Comes after the audio manager because StartScheduler can raise the trigger
                // event, whose handler calls audioManager.
                InitializeScheduler();
                InitializeReportingSystem();
                // Last step; a failed connection is only logged and does not abort initialization.
                await InitializeStreamManager();

                Logger.Log("Radio Station initialized successfully", Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Initialization error: {ex.Message}", Logger.LogLevel.Critical);
                throw;
            }
        }

        /// <summary>
        /// Validate configuration and paths
        /// </summary>
        private async Task ValidateConfiguration()
        {
            // Only warns; nothing here stops startup.
            Logger.Log("Validating configuration...", Logger.LogLevel.Info);

            // Check if critical folders exist
            var criticalPaths = new[]
            {
                settings.Get("heavyRotationFolderPath", ""),
                settings.Get("musicFolderPath", ""),
                settings.Get("jingleFolderPath", ""),
                settings.Get("fixedItemsFolderPath", "")
            }.Where(p => !string.IsNullOrEmpty(p));

            // Only four of the folders are checked, and empty settings are dropped before the
            // check.
            foreach (var path in criticalPaths)
            {
                if (!Directory.Exists(path))
                {
                    Logger.Log($"Warning: Path not accessible: {path}", Logger.LogLevel.Warning);
                }
            }

            // Test server connection
            if (!string.IsNullOrEmpty(settings.Get("serverURL", "")))
            {
                try
                {
                    // Any HTTP status counts as reachable; only an exception, including the
                    // 5-second timeout, is logged as unreachable.
                    using var testClient = new System.Net.Http.HttpClient();
                    testClient.Timeout = TimeSpan.FromSeconds(5);
                    var testResponse = await testClient.GetAsync($"http://{settings.Get("serverURL", "")}:{settings.Get("serverPort", "")}/");
                    Logger.Log($"Stream server reachable: {testResponse.StatusCode}", Logger.LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Stream server not reachable: {ex.Message}", Logger.LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Initialize playlist manager
        /// </summary>
        private void InitializePlaylistManager()
        {
            // Category letter to folder; the same letters are used by GetCategoryIcon. A setting
            // that is not present maps to an empty string.
            var folderPaths = new Dictionary<char, string>
            {
                ['H'] = settings.Get("heavyRotationFolderPath", ""),
                ['M'] = settings.Get("musicFolderPath", ""),
                ['N'] = settings.Get("nightFolderPath", ""),
                ['J'] = settings.Get("jingleFolderPath", ""),
                ['C'] = settings.Get("commercialFolderPath", ""),
                ['P'] = settings.Get("promoFolderPath", ""),
                ['S'] = settings.Get("sweeperFolderPath", ""),
                ['V'] = settings.Get("voiceOverFolderPath", ""),
                ['A'] = settings.Get("announcementFolderPath", ""),
                ['L'] = settings.Get("liveshowFolderPath", ""),
                ['F'] = settings.Get("fixedItemsFolderPath", "")
            };

            // The station name is passed as the first argument; the folder map supplies a path for
            // each category letter.
            playlistManager = new PlaylistManager(settings.Get("stationName", ""), folderPaths);
        }

        /// <summary>
        /// Initialize audio manager
        /// </summary>
        private void InitializeAudioManager()
        {
            // Three channel strips; the last is the priority channel.
            audioManager = new AudioManager(3);
            // Subscribed before any playback starts, so the first track reaches the display and
            // the stream server.
            audioManager.OnTrackChanged += OnTrackChanged;
            // masterVolume is read with a decimal point whatever the machine's locale. If the value
            // does not parse, initialization throws.
            audioManager.SetVolume(float.Parse(settings.Get("masterVolume", "0.75"), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Initialize scheduling system
        /// </summary>
        private void InitializeScheduler()
        {
            // The scheduler is built from the fixed-items folder.
            scheduler = new SchedulingSystem(settings.Get("fixedItemsFolderPath", ""));
            scheduler.OnScheduledItemTriggered += OnScheduledItemTriggered;

            // Load schedule from file
            string scheduleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schedule.txt");
            // The schedule is loaded before StartScheduler, so triggers start from the loaded
            // items.
            scheduler.LoadSchedule(scheduleFile);
            scheduler.StartScheduler();

            // Display today's schedule
            var todaySchedule = scheduler.GetTodaysSchedule();
            // Logs only the count of today's items.
            Logger.Log($"Today's schedule: {todaySchedule.Count} items", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Initialize reporting system
        /// </summary>
        private void InitializeReportingSystem()
        {
            reportingSystem = new ReportingSystem(settings.Get("stationName", ""));
            Logger.Log("Reporting system initialized", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Handle scheduled item trigger
        /// </summary>
        private async void OnScheduledItemTriggered(object? sender, ScheduledItemEventArgs e)
        {
            // Everything is caught here because this handler is async void: an exception leaving
            // it could not be observed by the code that raises the event.
            try
            {
                Logger.Log($"📢 Scheduled item triggered: {e.Item.SongName}", Logger.LogLevel.Info);
                // The item goes to the audio manager while the regular playlist is running.
                await audioManager.InjectFixedItem(e.Item);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error playing scheduled item: {ex.Message}", Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Initialize stream manager
        /// </summary>
        private async Task InitializeStreamManager()
        {
            // Port and bitrate use int.Parse with an empty default, so a missing or non-numeric
            // value throws FormatException, which InitializeAsync logs and rethrows. StationId
            // reuses the mount, and ApiDomain falls back to serverURL.
            var config = new StreamConfiguration
            {
                ServerUrl = settings.Get("serverURL", ""),
                Port = int.Parse(settings.Get("serverPort", "")),
                Mount = settings.Get("serverMount", ""),
                Username = settings.Get("serverUsr", ""),
                Password = settings.Get("serverPass", ""),
                Bitrate = int.Parse(settings.Get("serverStreamBitrate", "")),
                StationName = settings.Get("stationName", ""),
                StationDescription = settings.Get("stationDescription", ""),
                StationId = settings.Get("serverMount", ""),
                ApiDomain = settings.Get("apiDomain", settings.Get("serverURL", ""))
            };

            // The manager is stored before connecting, so the maintenance loop has it even if the
            // first connection fails.
            streamManager = new StreamManager(config);
            
            try
            {
                // On failure the station keeps running without a connection.
                await streamManager.ConnectAsync();
            }
            catch (Exception ex)
            {
                Logger.Log($"Stream connection failed (will retry): {ex.Message}", Logger.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Main run method with task-based architecture
        /// </summary>
        public async Task RunAsync()
        {
            // The playlist is loaded before the loops start, so the playback loop can play on its
            // first pass; a failed load only makes that loop wait.
            Logger.Log("Starting Radio Station...", Logger.LogLevel.Info);

            // Initial playlist load
            await RefreshPlaylist();

            // Start all concurrent tasks
            var tasks = new List<Task>
            {
                PlaybackTask(cancellationTokenSource.Token),
                PlaylistManagementTask(cancellationTokenSource.Token),
                StreamMaintenanceTask(cancellationTokenSource.Token),
                UserInterfaceTask(cancellationTokenSource.Token),
                KeyboardInputTask(cancellationTokenSource.Token),
                PerformanceMonitoringTask(cancellationTokenSource.Token)
            };

            // Wait for all tasks or cancellation
            try
            {
                // Cancellation reaches a loop either as IsCancellationRequested, which ends it
                // normally, or as TaskCanceledException from Task.Delay, which ends it faulted;
                // the catch below receives the latter through WhenAll.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                Logger.Log("Radio station shutdown requested", Logger.LogLevel.Info);
            }
        }

        /// <summary>
        /// Continuous playback task
        /// </summary>
        private async Task PlaybackTask(CancellationToken ct)
        {
            // Plays one playlist to the end, then builds the next one from the pattern for the
            // current hour.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Awaited to completion, so the refresh below runs only after the whole list
                    // has played or playback ends.
                    if (currentPlaylist != null && currentPlaylist.Any())
                    {
                        // Play playlist with proper crossfading
                        await audioManager.PlayPlaylistAsync(currentPlaylist);

                        // Refresh playlist for next cycle
                        await RefreshPlaylist();
                    }
                    else
                    {
                        Logger.Log("Waiting for playlist...", Logger.LogLevel.Info);
                        // Polls once a second while no playlist exists.
                        await Task.Delay(1000, ct);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with a 5-second pause. A cancellation raised inside the
                    // try lands here, and this delay throws again, which ends the loop.
                    Logger.Log($"Playback error: {ex.Message}", Logger.LogLevel.Error);
                    await Task.Delay(5000, ct);
                }
            }
        }

        /// <summary>
        /// Playlist management task
        /// </summary>
        private async Task PlaylistManagementTask(CancellationToken ct)
        {
            // MinValue makes statistics run on the first pass.
            DateTime lastStatsGeneration = DateTime.MinValue;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Check if playlist needs refresh
                    if (DateTime.Now >= nextPlaylistRefresh)
                    {
                        // The new list is used the next time the playback loop calls
                        // PlayPlaylistAsync.
                        await RefreshPlaylist();
                    }

                    // Generate statistics every hour
                    if ((DateTime.Now - lastStatsGeneration).TotalHours >= 1)
                    {
                        // Fire-and-forget: the loop does not wait for the statistics, and their
                        // exceptions are not observed here.
                        _ = Task.Run(async () => await playlistManager.GenerateStatsAsync());
                        // Stamped when the job starts, not when it finishes.
                        lastStatsGeneration = DateTime.Now;
                    }

                    // Check for schedule hot reload
                    string scheduleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schedule.txt");
                    // Same file InitializeScheduler loaded, polled every pass for changes.
                    if (File.Exists(scheduleFile))
                    {
                        try
                        {
                            // Uses the UTC write time, so daylight-saving changes do not cause a
                            // reload.
                            var fileInfo = new FileInfo(scheduleFile);
                            var lastModified = fileInfo.LastWriteTimeUtc;

                            // Check if file was modified since last check
                            if (!scheduleLastChecked.HasValue || lastModified > scheduleLastChecked.Value)
                            {
                                // scheduleLastChecked starts null, so the first pass reloads once
                                // even though the file was just loaded. After that, only a newer
                                // write time triggers a reload, so a file replaced with an older
                                // timestamp is not picked up.
                                scheduleLastChecked = lastModified;
                                Logger.Log("Schedule file changed, reloading...", Logger.LogLevel.Info);
                                // Read errors are caught locally, so one bad check does not
                                // trigger the outer 30-second backoff.
                                scheduler.ReloadSchedule(scheduleFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"Error checking schedule file: {ex.Message}", Logger.LogLevel.Warning);
                        }
                    }

                    // Sets the pace for refresh checks, statistics timing and schedule polling.
                    await Task.Delay(10000, ct); // Check every 10 seconds
                }
                catch (Exception ex)
                {
                    Logger.Log($"Playlist management error: {ex.Message}", Logger.LogLevel.Error);
                    // Errors outside the schedule check back off for 30 seconds.
                    await Task.Delay(30000, ct);
                }
            }
        }

        /// <summary>
        /// Stream maintenance task with monitoring
        /// Uses the centralized monitoring loop in StreamManager
        /// </summary>
        private async Task StreamMaintenanceTask(CancellationToken ct)
        {
            // Delegate to StreamManager's MaintainConnectionAsync method
            if (streamManager != null)
            {
                // If streamManager is null the task completes at once and does not hold up
                // RunAsync.
                await streamManager.MaintainConnectionAsync(ct);
            }
        }

        /// <summary>
        /// User interface task for professional console display
        /// </summary>
        private async Task UserInterfaceTask(CancellationToken ct)
        {
            // -1 guarantees the first pass advances the animation frame.
            int lastSecond = -1;
            // MinValue forces a full clear on the first pass.
            DateTime lastFullRedraw = DateTime.MinValue;

            // Initial setup
            Console.Clear();

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.Now;

                    // Force complete redraw every 30 seconds to prevent artifacts
                    if ((now - lastFullRedraw).TotalSeconds >= 30 && screen.Wait(0))
                    {
                        Console.Clear();
                        screen.Release();
                        lastFullRedraw = now;
                    }

                    // Only update display if enough time has passed
                    if ((now - lastUIUpdate).TotalMilliseconds >= UI_UPDATE_INTERVAL_MS)
                    {
                        // The loop ticks every 50 ms and redraws at most every 100 ms, so roughly
                        // every other pass. lastUIUpdate advances even if UpdateDisplay skipped a
                        // busy screen.
                        UpdateDisplay();
                        lastUIUpdate = now;
                    }

                    // Update animation frame every second
                    if (now.Second != lastSecond)
                    {
                        lastSecond = now.Second;
                        animationFrame++;
                    }

                    await Task.Delay(50, ct);
                }
                catch (Exception ex)
                {
                    Logger.Log($"UI error: {ex.Message}", Logger.LogLevel.Error);
                    // Errors pause the loop for one second.
                    await Task.Delay(1000, ct);
                }
            }
        }

        /// <summary>
        /// Keyboard input handling task
        /// </summary>
        private async Task KeyboardInputTask(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Polling KeyAvailable avoids blocking this task in ReadKey while no key is
                // pressed.
                if (Console.KeyAvailable)
                {
                    var key = Console.ReadKey(true);
                    // A failing handler is logged, so the keys, Q among them, keep working.
                    try
                    {
                        // Awaited inline, so while the help or report screen reads keys, this loop
                        // does not also take them.
                        await HandleKeyPress(key.Key);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Key {key.Key} error: {ex.Message}", Logger.LogLevel.Error);
                    }
                }

                // The delay sits outside the try, so cancellation throws out of the loop and ends
                // the task.
                await Task.Delay(UI_UPDATE_INTERVAL_MS, ct);
            }
        }

        /// <summary>
        /// Performance monitoring task
        /// </summary>
        private async Task PerformanceMonitoringTask(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var uptime = DateTime.Now - startupTime;
                    // Managed heap bytes, integer-divided into whole mebibytes: 157,286,400 bytes
                    // gives 150.
                    var memoryUsed = GC.GetTotalMemory(false) / 1048576; // MB

                    // dd shows at least two digit days, so 3 days and 4 hours prints as
                    // 03.04:00:00.
                    Logger.Log($"Performance: Uptime={uptime:dd\\.hh\\:mm\\:ss}, " +
                              $"Tracks={totalTracksPlayed}, " +
                              $"Memory={memoryUsed}MB",
                              Logger.LogLevel.Info);

                    // Logs every five minutes; after an error it also waits five minutes.
                    await Task.Delay(TimeSpan.FromMinutes(5), ct);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Performance monitoring error: {ex.Message}", Logger.LogLevel.Warning);
                    await Task.Delay(TimeSpan.FromMinutes(5), ct);
                }
            }
        }

        /// <summary>
        /// Handle keyboard shortcuts
        /// </summary>
        private async Task HandleKeyPress(ConsoleKey key)
        {
            // Keys not listed here are ignored.
            switch (key)
            {
                case ConsoleKey.P:
                    // Pause, Resume and Stop go straight to the audio manager.
                    audioManager.Pause();
                    Logger.Log("Playback paused", Logger.LogLevel.Info);
                    break;

                case ConsoleKey.R:
                    audioManager.Resume();
                    Logger.Log("Playback resumed", Logger.LogLevel.Info);
                    break;

                case ConsoleKey.S:
                    audioManager.Stop();
                    Logger.Log("Playback stopped", Logger.LogLevel.Info);
                    break;

                case ConsoleKey.N:
                    // Skip to next track
                    Logger.Log("Skip to next track (not implemented)", Logger.LogLevel.Info);
                    break;

                case ConsoleKey.Add:
                case ConsoleKey.OemPlus:
                    // Increase volume
                    audioManager.SetVolume(audioManager.MasterVolume + 0.1f);
                    break;

                case ConsoleKey.Subtract:
                case ConsoleKey.OemMinus:
                    // Decrease volume
                    audioManager.SetVolume(audioManager.MasterVolume - 0.1f);
                    break;

                case ConsoleKey.Escape:
                case ConsoleKey.Q:
                    Logger.Log("Shutdown requested by user", Logger.LogLevel.Info);
                    // Cancelling the shared source ends every loop; the running playlist has a
                    // token of its own, so the audio manager is stopped too and RunAsync returns.
                    cancellationTokenSource.Cancel();
                    // Stopping the audio manager lets PlayPlaylistAsync return so the playback
                    // loop can end.
                    audioManager.Stop();
                    break;

                case ConsoleKey.F5:
                    // Force playlist refresh
                    Logger.Log("Forcing playlist refresh...", Logger.LogLevel.Info);
                    // Runs on the keyboard task, alongside the playback and management loops,
                    // which also call RefreshPlaylist.
                    await RefreshPlaylist();
                    break;

                case ConsoleKey.F6:
                    // Generate monthly report
                    await screen.WaitAsync();
                    try { await GenerateMonthlyReport(); } finally { screen.Release(); }
                    break;

                case ConsoleKey.F7:
                    // Generate today's report
                    await reportingSystem.GenerateDailyReportAsync();
                    Logger.Log("Daily report generated", Logger.LogLevel.Info);
                    break;

                case ConsoleKey.F1:
                    // Show help
                    await screen.WaitAsync();
                    try { ShowHelp(); } finally { screen.Release(); }
                    break;
            }
        }

        /// <summary>
        /// Show help screen
        /// </summary>
        private void ShowHelp()
        {
            // Runs while the caller holds the screen semaphore.
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("CalteRex.Host Help");
            Console.WriteLine("=================");
            Console.ResetColor();
            Console.WriteLine("P - Pause playback");
            Console.WriteLine("R - Resume playback");
            Console.WriteLine("S - Stop playback");
            Console.WriteLine("+ - Increase volume");
            Console.WriteLine("- - Decrease volume");
            Console.WriteLine("F5 - Force playlist refresh");
            Console.WriteLine("F6 - Generate monthly report");
            Console.WriteLine("F7 - Generate today's report");
            Console.WriteLine("F1 - Show this help");
            Console.WriteLine("Q/ESC - Quit");
            Console.WriteLine();
            Console.WriteLine("Press any key to continue...");
            // Blocks the keyboard task until a key is pressed.
            Console.ReadKey(true);
            // Cleared so the next redraw starts on a blank console.
            Console.Clear();
        }

        /// <summary>
        /// Generate monthly reports with user input
        /// </summary>
        private async Task GenerateMonthlyReport()
        {
            // Runs while the caller holds the screen semaphore; the ReadLine calls below block the
            // keyboard task.
            Console.Clear();
            Console.WriteLine("Generate Monthly Broadcast Report");
            Console.WriteLine("=================================");

            Console.Write("Enter year (e.g., 2025): ");
            // Any integer is accepted as a year.
            if (!int.TryParse(Console.ReadLine(), out int year))
            {
                Console.WriteLine("Invalid year.");
                // Pauses so the message stays on screen before the console is handed back.
                await Task.Delay(2000);
                return;
            }

            Console.Write("Enter month (1-12): ");
            // Only 1 to 12 passes; anything else, or non-numeric text, returns after the same
            // pause.
            if (!int.TryParse(Console.ReadLine(), out int month) || month < 1 || month > 12)
            {
                Console.WriteLine("Invalid month.");
                await Task.Delay(2000);
                return;
            }

            Console.Write("Use Romanian headers? (y/n): ");
            // Only "y" or "Y" selects the Romanian headers; a null from closed input gives false.
            bool useRomanianHeaders = Console.ReadLine()?.ToLower() == "y";

            Console.WriteLine("\nGenerating reports...");

            try
            {
                await reportingSystem.GenerateBroadcastReportAsync(year, month, useRomanianHeaders);

                // 00 pads the month, so March prints as 2025-03.
                Console.WriteLine($"\n✓ Reports generated successfully for {year}-{month:00}");
                Console.WriteLine($"Check the 'reports' folder for:");
                Console.WriteLine($"  - Broadcast CSV (for regulatory compliance)");
                Console.WriteLine($"  - Detailed report (comprehensive statistics)");
                Console.WriteLine($"  - Compliance report (content percentages)");
                Console.WriteLine($"  - Rotation analysis (track performance)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error generating reports: {ex.Message}");
                // The full exception, stack trace included, goes to the log, while the console
                // shows only the message.
                Logger.Log($"Report generation error: {ex}", Logger.LogLevel.Error);
            }

            Console.WriteLine("\nPress any key to continue...");
            Console.ReadKey(true);
            Console.Clear();
        }

        /// <summary>
        /// Refresh the playlist
        /// </summary>
        private async Task RefreshPlaylist()
        {
            // Every error is caught here, so callers never see a failure; currentPlaylist and
            // nextPlaylistRefresh keep their previous values.
            try
            {
                string pattern = GetCurrentPattern();
                // Non-numeric text throws, which is caught below.
                int durationMinutes = int.Parse(settings.Get("playlistDurationMinutes", "60"));

                // The pattern is fixed when the list is built, so a list built at 21:30 keeps the
                // daytime pattern until its end.
                currentPlaylist = await playlistManager.GeneratePlaylistAsync(pattern, durationMinutes);
                // Invariant parsing accepts fractional hours with a decimal point: "1.5" schedules
                // the next refresh 90 minutes from now.
                nextPlaylistRefresh = DateTime.Now.AddHours(double.Parse(settings.Get("playlistRefreshHours", "1"), CultureInfo.InvariantCulture));

                Logger.Log($"Playlist refreshed with {currentPlaylist.Count} tracks. Next refresh at {nextPlaylistRefresh:HH:mm}",
                          Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Error refreshing playlist: {ex.Message}", Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Get pattern based on time of day
        /// </summary>
        private string GetCurrentPattern()
        {
            // Local hour; 22:00 to 05:59 uses the night pattern, so hour 23 or 5 is night and hour
            // 6 is day.
            var hour = DateTime.Now.Hour;
            if (hour >= 22 || hour < 6)
            {
                return settings.Get("nightplaylistPattern", "");
            }
            return settings.Get("playlistPattern", "");
        }

        /// <summary>
        /// Handle track change events
        /// </summary>
        private async void OnTrackChanged(object? sender, NowPlayingEventArgs e)
        {
            // All now-playing fields change together under uiLock, so a builder never sees a
            // half-updated set.
            lock (uiLock)
            {
                currentTrack = e.Current;
                nextTrack = e.Next;
                upcomingTracks = e.UpcomingTracks;
                trackStartTime = DateTime.Now;
                currentTrackElapsed = TimeSpan.Zero;

                // Update statistics
                totalTracksPlayed++;
                // Airtime skips a null Current, but the counter above still counts it.
                if (e.Current != null)
                {
                    totalAirtime += e.Current.Duration;
                }
            }

            // Redraws right away on the thread that raised the event; if the screen is busy, the
            // periodic loop shows the change within about 100 ms.
            UpdateDisplay();

            // Send now playing to stream server
            _ = Task.Run(async () =>
            {
                try
                {
                    // O gives an ISO 8601 round-trip timestamp; duration is truncated to whole
                    // seconds, e.g. 215.8 gives 215.
                    var nowPlayingInfo = new NowPlayingInfo
                    {
                        title = ExtractTitle(e.Current.SongName),
                        artist = ExtractArtist(e.Current.SongName),
                        playedAt = DateTime.Now.ToString("O"),
                        nextTitle = e.Next != null ? ExtractTitle(e.Next.SongName) : "",
                        nextArtist = e.Next != null ? ExtractArtist(e.Next.SongName) : "",
                        duration = (int)e.Current.Duration.TotalSeconds,
                        category = e.Current.Category.ToString(),
                        stationName = settings.Get("stationName", "")
                    };

                    await streamManager.SendNowPlayingAsync(nowPlayingInfo);
                }
                catch (Exception ex)
                {
                    Logger.Log($"Error sending now playing: {ex.Message}", Logger.LogLevel.Warning);
                }
            });
        }

        /// <summary>
        /// Extract artist from song name
        /// </summary>
        private string ExtractArtist(string songName)
        {
            // Takes the text before the first " - ": "A - B - C" gives "A". Without the separator
            // the name is treated as a bare title.
            if (songName.Contains(" - "))
            {
                return songName.Split(new[] { " - " }, StringSplitOptions.None)[0].Trim();
            }
            return "Unknown Artist";
        }

        /// <summary>
        /// Extract title from song name
        /// </summary>
        private string ExtractTitle(string songName)
        {
            if (songName.Contains(" - "))
            {
                // All after the first separator is taken. For "A - B - C" the title is "B - C".
                return songName.Split(new[] { " - " }, 2, StringSplitOptions.None)[1].Trim();
            }
            // With no separator the whole name is the title, paired with "Unknown Artist".
            return songName;
        }

        /// <summary>
        /// Update the console display - professional modern interface
        /// </summary>
        private void UpdateDisplay()
        {
            // A non-blocking attempt: if a prompt or another redraw owns the screen, this redraw
            // is dropped rather than queued. This serializes the UI loop and track-change redraws,
            // which can run on different threads.
            if (!screen.Wait(0))
                return;
            try
            {
                // Update current track elapsed time
                if (currentTrack != null && trackStartTime != DateTime.MinValue)
                {
                    // Written outside uiLock.
                    currentTrackElapsed = DateTime.Now - trackStartTime;
                }

                // The shared buffer is touched only while the semaphore is held, so two builds
                // never interleave.
                displayBuffer.Clear();

                // Build complete display in buffer
                BuildHeader(displayBuffer);
                BuildCurrentTrack(displayBuffer);
                BuildProgressBar(displayBuffer);
                BuildUpcomingTracks(displayBuffer);
                BuildScheduledItems(displayBuffer);
                BuildStationInfo(displayBuffer);
                BuildShortcuts(displayBuffer);

                // Write entire buffer at once (prevents flickering)
                Console.SetCursorPosition(0, 0);
                Console.CursorVisible = false;
                Console.Write(displayBuffer.ToString());

                // Clear any remaining lines
                int currentLine = Console.CursorTop;
                int totalHeight = Console.WindowHeight;
                if (currentLine < totalHeight - 1)
                {
                    Console.Write(new string(' ', Console.WindowWidth * (totalHeight - currentLine - 1)));
                }
            }
            catch
            {
                // Ignore display errors
            }
            finally
            {
                // Released in finally, so a failed redraw cannot lock out later redraws or the
                // prompts.
                screen.Release();
            }
        }

        /// <summary>
        /// Build header section
        /// </summary>
        private void BuildHeader(System.Text.StringBuilder sb)
        {
            // At most 80 columns, and one less than the window.
            int boxWidth = Math.Min(Console.WindowWidth - 1, 80);
            string horizontalLine = new string('═', boxWidth - 2);

            // The header goes out with the rest of the buffer, so its colour is set by escape
            // codes in the text: cyan here, reset after the box.
            sb.Append("\u001b[36m");
            // PadLeft centres the box: in a 120-column window the 80-wide line is padded to 100,
            // leaving 20 spaces on the left.
            sb.AppendLine(("╔" + horizontalLine + "╗").PadLeft((Console.WindowWidth + boxWidth) / 2));
            sb.AppendLine(("║" + CenterTextInBox("CalteRex.Host Professional Edition v2.0", boxWidth - 2) + "║").PadLeft((Console.WindowWidth + boxWidth) / 2));
            sb.AppendLine(("╚" + horizontalLine + "╝").PadLeft((Console.WindowWidth + boxWidth) / 2));
            sb.Append("\u001b[0m");
            sb.AppendLine();
        }

        /// <summary>
        /// Build current track section
        /// </summary>
        private void BuildCurrentTrack(System.Text.StringBuilder sb)
        {
            lock (uiLock)
            {
                if (currentTrack != null)
                {
                    // Measured from wall-clock time since the track-change event.
                    var elapsed = DateTime.Now - trackStartTime;
                    var remaining = currentTrack.Duration - elapsed;
                    // Clamped so an overrun shows 00:00 remaining.
                    if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

                    // Category indicator with icon
                    string categoryIcon = GetCategoryIcon(currentTrack.Category);
                    sb.Append($" [{currentTrack.Category}] {categoryIcon} ");

                    // Title with animation
                    string animSymbol = GetAnimatedSymbol();
                    sb.AppendLine($"{animSymbol} NOW PLAYING: {TruncateString(currentTrack.SongName, 50)}");

                    // Time info
                    sb.AppendLine($"     Duration: {FormatTime(currentTrack.Duration)} | " +
                                 $"Elapsed: {FormatTime(elapsed)} | " +
                                 $"Remaining: {FormatTime(remaining)}");
                }
                else
                {
                    sb.AppendLine(" [?] ⚠ NO TRACK PLAYING");
                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Build progress bar
        /// </summary>
        private void BuildProgressBar(System.Text.StringBuilder sb)
        {
            lock (uiLock)
            {
                if (currentTrack != null)
                {
                    var elapsed = DateTime.Now - trackStartTime;
                    // Clamped to 0 to 1: 90 s into a 180 s track gives 0.5.
                    double progress = elapsed.TotalSeconds / currentTrack.Duration.TotalSeconds;
                    progress = Math.Max(0, Math.Min(1, progress));

                    int barWidth = 60;
                    // At 0.5, 30 cells are filled, one animated cell follows and 29 light cells
                    // complete the 60; a finished track shows 60 filled cells and no animated
                    // cell.
                    int filled = (int)(barWidth * progress);
                    string progressBar = new string('█', filled);
                    if (filled < barWidth)
                    {
                        progressBar += GetProgressChar();
                        progressBar += new string('░', barWidth - filled - 1);
                    }

                    sb.AppendLine($"     [{progressBar}] {progress:P0}");
                }
            }
            // Appended outside the lock and even with no track, so the layout below keeps its
            // place.
            sb.AppendLine();
        }

        /// <summary>
        /// Build upcoming tracks section
        /// </summary>
        private void BuildUpcomingTracks(System.Text.StringBuilder sb)
        {
            sb.AppendLine(" UPCOMING TRACKS:");
            lock (uiLock)
            {
                if (upcomingTracks != null && upcomingTracks.Any())
                {
                    // The first upcoming track starts when the current one ends: a 3:00 track with
                    // 1:00 elapsed gives "in 02:00".
                    TimeSpan timeUntilNext = currentTrack != null ?
                        currentTrack.Duration - (DateTime.Now - trackStartTime) :
                        TimeSpan.Zero;

                    int count = 0;
                    foreach (var track in upcomingTracks.Take(5))
                    {
                        // Only the first value can be negative, once the current track has run
                        // past its duration; later values add durations to a non-negative total.
                        if (timeUntilNext < TimeSpan.Zero) timeUntilNext = TimeSpan.Zero;

                        sb.AppendLine($"     [{track.Category}] in {FormatTime(timeUntilNext)} - {TruncateString(track.SongName, 45)}");

                        // Each later start adds the previous track's length: if the first track is
                        // 4:00, the second shows "in 06:00".
                        timeUntilNext += track.Duration;
                        count++;
                    }

                    // Pad remaining lines
                    for (int i = count; i < 5; i++)
                    {
                        sb.AppendLine();
                    }
                }
                else
                {
                    // One line plus four blanks keeps the same five-row height.
                    sb.AppendLine("     No upcoming tracks");
                    for (int i = 0; i < 4; i++)
                    {
                        sb.AppendLine();
                    }
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Build scheduled items section
        /// </summary>
        private void BuildScheduledItems(System.Text.StringBuilder sb)
        {
            sb.AppendLine(" SCHEDULED ITEMS:");
            // Asks for at most three items; the scheduler is read outside uiLock.
            var upcomingScheduled = scheduler.GetUpcomingItems(3);

            if (upcomingScheduled.Any())
            {
                int count = 0;
                foreach (var item in upcomingScheduled)
                {
                    // Time from now to this item's next occurrence.
                    var timeUntil = scheduler.GetNextScheduledTime(item) - DateTime.Now;

                    sb.Append($"     [F] {item.Time:hh\\:mm} ");

                    // Only items between 0 and 60 minutes away show a countdown; the rest show
                    // their day.
                    if (timeUntil.TotalMinutes < 60 && timeUntil.TotalMinutes > 0)
                    {
                        sb.Append($"(in {FormatTime(timeUntil)}) - ");
                    }
                    else
                    {
                        sb.Append($"({GetDayName(item.DayOfWeek)}) - ");
                    }

                    // Falls back to the file name when there is no description.
                    sb.AppendLine($"{TruncateString(item.Description ?? item.FileName, 40)}");
                    count++;
                }

                // Pad remaining lines
                for (int i = count; i < 3; i++)
                {
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("     No scheduled items");
                sb.AppendLine();
                sb.AppendLine();
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Build station information section
        /// </summary>
        private void BuildStationInfo(System.Text.StringBuilder sb)
        {
            var now = DateTime.Now;
            var uptime = now - startupTime;
            // Date and time come from one reading of the clock, so they always agree.
            string timestamp = $"{now:yyyy-MM-dd} {now:HH:mm:ss}";
            string weekInfo = $"Week {now.GetIsoWeekOfYear()}/52";
            string uptimeInfo = $"Uptime: {uptime:dd\\.hh\\:mm\\:ss}";

            sb.AppendLine(CenterTextForConsole($"{timestamp} | {weekInfo} | {uptimeInfo}"));

            // Streaming status
            if (streamManager?.IsStreaming ?? false)
            {
                string streamSymbol = GetStreamingSymbol();
                sb.AppendLine(CenterTextForConsole($"{streamSymbol} STREAMING LIVE to {settings.Get("serverURL", "")} [{settings.Get("serverMount", "")}]"));
            }
            else
            {
                sb.AppendLine(CenterTextForConsole($"○ STREAM OFFLINE"));
            }

            // Volume visual indicator
            string volBars = new string('▌', (int)(audioManager.MasterVolume * 10));
            sb.AppendLine(CenterTextForConsole($"Volume: [{volBars.PadRight(10)}] {audioManager.MasterVolume:P0}"));

            // Statistics
            sb.AppendLine(CenterTextForConsole($"Tracks Played: {totalTracksPlayed} | Total Airtime: {totalAirtime:dd\\.hh\\:mm\\:ss}"));
            sb.AppendLine();
        }

        /// <summary>
        /// Build keyboard shortcuts section
        /// </summary>
        private void BuildShortcuts(System.Text.StringBuilder sb)
        {
            sb.AppendLine();
            // Lists fewer keys than the help screen.
            sb.AppendLine(CenterTextForConsole("P=Pause | R=Resume | S=Stop | +/- Volume | F5=Refresh | F1=Help | Q=Quit"));
        }

        /// <summary>
        /// Center text in a specific width box
        /// </summary>
        private string CenterTextInBox(string text, int boxWidth)
        {
            // Text too long for the box is cut to fit.
            if (text.Length >= boxWidth)
                return text.Substring(0, boxWidth);

            // Any odd extra column goes to the right: 40 characters in 78 gives 19 spaces on each
            // side, and 41 gives 18 left and 19 right.
            int padding = (boxWidth - text.Length) / 2;
            return text.PadLeft(padding + text.Length).PadRight(boxWidth);
        }

        /// <summary>
        /// Center text for console display
        /// </summary>
        private string CenterTextForConsole(string text)
        {
            // Uses one column less than the window, and pads only on the left: 59 characters in a
            // width of 99 get 20 leading spaces. Text that is too long is returned as is.
            int width = Console.WindowWidth - 1;
            if (text.Length >= width) return text;

            int padding = (width - text.Length) / 2;
            return new string(' ', padding) + text;
        }

        /// <summary>
        /// Truncate string with ellipsis
        /// </summary>
        private string TruncateString(string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            if (str.Length <= maxLength) return str;
            // The result is exactly maxLength long: 60 characters at a maximum of 50 give 47 plus
            // "...". Every caller passes 40 or more, above the 3 this needs.
            return str.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Format time span for display
        /// </summary>
        private string FormatTime(TimeSpan time)
        {
            // Negative spans show 00:00.
            if (time < TimeSpan.Zero) return "00:00";

            // Total hours are not wrapped at a day, so 26 hours prints 26:00:00 and 1h 5m 9s
            // prints 01:05:09; under an hour it prints mm:ss.
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}";
            else
                return $"{time.Minutes:D2}:{time.Seconds:D2}";
        }

        /// <summary>
        /// Get animated symbol based on the animation frame
        /// </summary>
        private string GetAnimatedSymbol()
        {
            string[] symbols = new[] { "♪", "♫", "♪", "♬" };
            // Changes every 5 frames, about every 5 seconds, and the four symbols repeat every 20.
            return symbols[(animationFrame / 5) % symbols.Length];
        }

        /// <summary>
        /// Get progress bar character animation
        /// </summary>
        private char GetProgressChar()
        {
            char[] chars = new[] { '▓', '▒', '░', '▒' };
            // Changes every 2 frames, giving a full cycle in about 8 seconds.
            return chars[(animationFrame / 2) % chars.Length];
        }

        /// <summary>
        /// Get streaming status symbol
        /// </summary>
        private string GetStreamingSymbol()
        {
            string[] symbols = new[] { "●", "◉", "◎", "◉" };
            // Changes every 10 frames, about every 10 seconds.
            return symbols[(animationFrame / 10) % symbols.Length];
        }

        /// <summary>
        /// Get day name from day of week number
        /// </summary>
        private string GetDayName(int dayOfWeek)
        {
            // Numbers from 1 for Monday to 7 for Sunday, unlike System.DayOfWeek, where Sunday is
            // 0; 0 and anything else outside 1 to 7 show "???".
            return dayOfWeek switch
            {
                1 => "Mon",
                2 => "Tue",
                3 => "Wed",
                4 => "Thu",
                5 => "Fri",
                6 => "Sat",
                7 => "Sun",
                _ => "???"
            };
        }

        /// <summary>
        /// Get category icon
        /// </summary>
        private string GetCategoryIcon(char category)
        {
            // Same letters as the folder map in InitializePlaylistManager; any other letter gets a
            // question mark.
            return category switch
            {
                'H' => "🔥",
                'M' => "🎵",
                'N' => "🌙",
                'J' => "🎯",
                'C' => "📢",
                'P' => "📣",
                'S' => "⚡",
                'V' => "🎙️",
                'A' => "📻",
                'L' => "🎤",
                'F' => "📍",
                _ => "❓"
            };
        }

        /// <summary>
        /// Get category color for enhanced display
        /// </summary>
        private ConsoleColor GetCategoryColor(char category)
        {
            // Same letters as GetCategoryIcon.
            return category switch
            {
                'H' => ConsoleColor.Red,         // Heavy rotation
                'M' => ConsoleColor.Cyan,        // Music
                'N' => ConsoleColor.DarkBlue,    // Night
                'J' => ConsoleColor.Yellow,      // Jingle
                'C' => ConsoleColor.Magenta,     // Commercial
                'P' => ConsoleColor.DarkYellow,  // Promo
                'S' => ConsoleColor.White,       // Sweeper
                'V' => ConsoleColor.Green,       // Voice over
                'A' => ConsoleColor.Gray,        // Announcement
                'L' => ConsoleColor.White,       // Liveshow
                'F' => ConsoleColor.DarkMagenta, // Fixed item
                _ => ConsoleColor.DarkGray
            };
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // The flag makes a second call a no-op.
            if (!isDisposed)
            {
                cancellationTokenSource?.Cancel();
                // Blocks the calling thread for one second after cancelling, giving the loops time
                // to see the cancellation before the managers they use are disposed.
                Thread.Sleep(1000);

                // The scheduler is stopped before the audio manager is disposed, so no new trigger
                // reaches the audio manager as it is torn down.
                scheduler?.StopScheduler();
                audioManager?.Dispose();
                streamManager?.Dispose();
                // The token source is disposed last, after everything that could still read its
                // token.
                cancellationTokenSource?.Dispose();

                isDisposed = true;
                Logger.Log("Radio Station disposed", Logger.LogLevel.Info);
            }
        }
    }
}
