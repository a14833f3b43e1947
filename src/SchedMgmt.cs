/*
 * Fires fixed audio items at set weekday times. LoadSchedule parses a CSV into ScheduleEntry
 * objects kept under scheduleLock; StartScheduler runs a one-second timer whose callback picks
 * entries for the current day that fall within one second of now and have not fired today, and
 * hands each one to a thread-pool task. That task claims the entry, builds a PlaylistEntry for the
 * file under fixedItemsPath and raises OnScheduledItemTriggered. Days run from 1 for Monday to 7
 * for Sunday, so every DateTime.DayOfWeek value is mapped from 0 to 7 before it is compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MitaDor
{
    public class SchedulingSystem
    {
        /// <summary>
        /// Read and changed only under scheduleLock, because the timer callback and the trigger
        /// tasks run on thread-pool threads while callers may reload.
        /// </summary>
        private readonly List<ScheduleEntry> scheduleEntries;
        private readonly string fixedItemsPath;
        /// <summary>
        /// Kept in a field so StopScheduler can dispose it; null before StartScheduler runs and
        /// after StopScheduler.
        /// </summary>
        private Timer scheduleTimer;
        private readonly object scheduleLock = new object();
        /// <summary>
        /// Time of the last callback that got past the half-second guard; MinValue lets the first
        /// tick through.
        /// </summary>
        private DateTime lastCheckTime = DateTime.MinValue;
        private readonly TimeSpan checkInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Raised from a thread-pool task, so handlers run on that thread and not on the caller's.
        /// </summary>
        public event EventHandler<ScheduledItemEventArgs> OnScheduledItemTriggered;

        public SchedulingSystem(string fixedItemsPath)
        {
            this.fixedItemsPath = fixedItemsPath;
            this.scheduleEntries = new List<ScheduleEntry>();
        }

        public void LoadSchedule(string schedulePath)
        {
            // A missing file leaves the current entries in place, because this return comes before
            // Clear.
            if (!File.Exists(schedulePath))
            {
                Logger.Log($"Schedule file not found: {schedulePath}", Logger.LogLevel.Warning);
                return;
            }

            lock (scheduleLock)
            {
                // Entries are rebuilt from scratch, so a reload forgets which ones already fired
                // today: LastTriggeredDate goes back to MinValue.
                scheduleEntries.Clear();
                var lines = File.ReadAllLines(schedulePath);

                // Expected CSV: DayOfWeek(0-6),Time(HH:mm),FileName,Description
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                        continue;

                    // This is a plain comma split with no quoting, so a description that contains
                    // commas keeps only the text up to the next comma. Lines with fewer than three
                    // fields, or whose day or time fail to parse, are dropped without a log entry.
                    var parts = line.Split(',');
                    if (parts.Length >= 3)
                    {
                        if (int.TryParse(parts[0], out int dayOfWeek) &&
                            TimeSpan.TryParse(parts[1], out TimeSpan time))
                        {
                            // Day values are not range-checked: 7 is also read as Sunday, and
                            // anything outside 0–7 is stored but never matches a weekday. For
                            // example, "1,08:30,news.mp3,Top of hour" gives Monday at 08:30:00.
                            var entry = new ScheduleEntry
                            {
                                DayOfWeek = dayOfWeek == 0 ? 7 : dayOfWeek, // Convert Sunday from 0 to 7
                                Time = time,
                                FileName = parts[2].Trim(),
                                Description = parts.Length > 3 ? parts[3].Trim() : "",
                                LastTriggeredDate = DateTime.MinValue
                            };
                            scheduleEntries.Add(entry);
                            Logger.Log($"Scheduled: Day {entry.DayOfWeek}, {entry.Time:hh\\:mm} - {entry.FileName}",
                                      Logger.LogLevel.Info);
                        }
                    }
                }

                Logger.Log($"Loaded {scheduleEntries.Count} scheduled items", Logger.LogLevel.Info);
            }
        }

        /// <summary>
        /// The first tick runs at once (due time zero), then once per second.
        /// </summary>
        public void StartScheduler()
        {
            // High-precision timer to check schedule every second
            scheduleTimer = new Timer(CheckSchedulePrecise, null,
                                     TimeSpan.Zero, checkInterval);

            Logger.Log("High-precision scheduler started (1-second interval)", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Timer callback. It selects due entries under the lock and triggers them outside it, so
        /// file checks and audio reads never hold scheduleLock.
        /// </summary>
        private void CheckSchedulePrecise(object state)
        {
            DateTime now = DateTime.Now;

            // Check every second for better accuracy; a tick that comes a little early still counts,
            // since a skipped one can step over the one-second match window
            if ((now - lastCheckTime).TotalSeconds < 0.5)
                return;

            lastCheckTime = now;

            int currentDayOfWeek = (int)now.DayOfWeek;
            if (currentDayOfWeek == 0) currentDayOfWeek = 7; // Convert Sunday from 0 to 7

            // TimeOfDay includes fractions of a second, which is why matching uses a window and
            // not equality.
            TimeSpan currentTime = now.TimeOfDay;

            // Find scheduled items that should trigger now
            List<ScheduleEntry> toTrigger = null;

            lock (scheduleLock)
            {
                // An entry at 08:30 matches strictly between 08:29:59.0 and 08:30:01.0. Ticks at
                // 08:29:59.6 and 08:30:00.6 can both select it, because LastTriggeredDate is set
                // only later, by the trigger task.
                toTrigger = scheduleEntries
                    .Where(e => e.DayOfWeek == currentDayOfWeek &&
                                Math.Abs((e.Time - currentTime).TotalSeconds) < 1 &&
                                e.LastTriggeredDate.Date != now.Date)
                    .ToList();
            }

            // Trigger items outside the lock
            foreach (var item in toTrigger)
            {
                // Each item gets its own task. The foreach variable is a fresh copy per iteration,
                // so each lambda keeps its own item.
                Task.Run(() => TriggerScheduledItem(item, now));
            }

            // Reset daily flags at midnight
            if (now.Hour == 0 && now.Minute == 0 && now.Second < 2)
            {
                lock (scheduleLock)
                {
                    foreach (var entry in scheduleEntries)
                    {
                        // Only entries not yet triggered today are cleared; an item at 00:00 that
                        // has already fired keeps PlayedToday true.
                        if (entry.LastTriggeredDate.Date < now.Date)
                        {
                            entry.PlayedToday = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool task. It claims the entry under scheduleLock before doing anything
        /// else, so when two tasks start for the same entry only the first proceeds. The claim
        /// stands even when the file is missing, so a missing file is not retried that day.
        /// </summary>
        private void TriggerScheduledItem(ScheduleEntry entry, DateTime triggerTime)
        {
            lock (scheduleLock)
            {
                // Double-check to prevent race conditions
                if (entry.LastTriggeredDate.Date == triggerTime.Date)
                    return;

                entry.LastTriggeredDate = triggerTime;
                entry.PlayedToday = true;
            }

            string fullPath = Path.Combine(fixedItemsPath, entry.FileName);

            if (!File.Exists(fullPath))
            {
                Logger.Log($"Scheduled file not found: {fullPath}", Logger.LogLevel.Error);
                return;
            }

            // EstimatedTime is the moment of triggering, not Time, so the two can differ by up to
            // a second; the name falls back to the file name without its extension when
            // Description is empty.
            var playlistItem = new PlaylistEntry
            {
                SongName = string.IsNullOrEmpty(entry.Description) ? Path.GetFileNameWithoutExtension(entry.FileName) : entry.Description,
                Path = fullPath,
                Category = 'F',
                Type = "fixed",
                EstimatedTime = triggerTime,
                Duration = GetAudioDuration(fullPath)
            };

            OnScheduledItemTriggered?.Invoke(this, new ScheduledItemEventArgs
            {
                Item = playlistItem,
                ScheduleEntry = entry
            });

            Logger.Log($"✅ Triggered scheduled item: {entry.FileName} at {triggerTime:HH:mm:ss} " +
                      $"(scheduled for {entry.Time:hh\\:mm})", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Opens the file only to read its length. Any failure to open or decode gives a
        /// three-minute value, logged as a warning.
        /// </summary>
        private TimeSpan GetAudioDuration(string filePath)
        {
            try
            {
                using (var reader = new NAudio.Wave.AudioFileReader(filePath))
                {
                    return reader.TotalTime;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error reading duration for {filePath}: {ex.Message}", Logger.LogLevel.Warning);
                return TimeSpan.FromMinutes(3);
            }
        }

        /// <summary>
        /// Sorted by time of day; includes entries that are already past or have already fired.
        /// </summary>
        public List<ScheduleEntry> GetTodaysSchedule()
        {
            int today = (int)DateTime.Now.DayOfWeek;
            if (today == 0) today = 7; // Convert Sunday from 0 to 7

            lock (scheduleLock)
            {
                return scheduleEntries
                    .Where(e => e.DayOfWeek == today)
                    .OrderBy(e => e.Time)
                    .ToList();
            }
        }

        /// <summary>
        /// Returns up to count entries in the order they will next occur, starting with later ones
        /// today and then walking forward one day at a time for at most a week.
        /// </summary>
        public List<ScheduleEntry> GetUpcomingItems(int count = 5)
        {
            DateTime now = DateTime.Now;
            int currentDayOfWeek = (int)now.DayOfWeek;
            if (currentDayOfWeek == 0) currentDayOfWeek = 7;

            TimeSpan currentTime = now.TimeOfDay;

            var upcoming = new List<ScheduleEntry>();

            lock (scheduleLock)
            {
                // First, add items for today that are later
                upcoming.AddRange(scheduleEntries
                    .Where(e => e.DayOfWeek == currentDayOfWeek && e.Time > currentTime)
                    .OrderBy(e => e.Time));

                // Then add items for upcoming days
                for (int i = 1; i <= 7 && upcoming.Count < count; i++)
                {
                    // Maps offset i to the weekday i days ahead in the 1–7 scheme. From Friday
                    // (5), i = 2 gives ((5+1)%7)+1 = 7, Sunday, and i = 3 gives 1, Monday.
                    int nextDay = ((currentDayOfWeek + i - 1) % 7) + 1;
                    // At i = 7 that is today again: only the items already past come next week.
                    upcoming.AddRange(scheduleEntries
                        .Where(e => e.DayOfWeek == nextDay && (i < 7 || e.Time <= currentTime))
                        .OrderBy(e => e.Time)
                        .Take(count - upcoming.Count));
                }
            }

            // A final trim: the loop caps each day's additions, but today's first batch is not
            // capped.
            return upcoming.Take(count).ToList();
        }

        public void StopScheduler()
        {
            // Disposing the timer stops further ticks; trigger tasks that have already started
            // still run to the end.
            scheduleTimer?.Dispose();
            scheduleTimer = null;
            Logger.Log("Scheduler stopped", Logger.LogLevel.Info);
        }

        public void ReloadSchedule(string schedulePath)
        {
            Logger.Log("Reloading schedule...", Logger.LogLevel.Info);
            // A running timer keeps going and sees the new entries on its next tick.
            LoadSchedule(schedulePath);
        }

        // Helper method to get exact next scheduled time
        public DateTime GetNextScheduledTime(ScheduleEntry entry)
        {
            DateTime now = DateTime.Now;
            // An entry whose time equals now's time of day counts as passed and moves a week
            // ahead.
            int currentDayOfWeek = ((int)now.DayOfWeek == 0) ? 7 : (int)now.DayOfWeek;

            // If scheduled for today and time hasn't passed yet
            if (entry.DayOfWeek == currentDayOfWeek && entry.Time > now.TimeOfDay)
            {
                return now.Date + entry.Time;
            }

            // Otherwise, find next occurrence
            int daysUntil = ((entry.DayOfWeek - currentDayOfWeek + 7) % 7);
            if (daysUntil == 0) daysUntil = 7; // If it's today but time passed, next week

            // Example: a Monday (1) entry checked on a Friday (5) gives (1 − 5 + 7) % 7 = 3 days
            // ahead, at the entry's time on that date.
            return now.Date.AddDays(daysUntil) + entry.Time;
        }
    }

    public class ScheduleEntry
    {
        public int DayOfWeek { get; set; } // 1=Monday, 7=Sunday (Standard format)
        public TimeSpan Time { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Set on trigger and cleared at midnight; the trigger checks themselves compare
        /// LastTriggeredDate, not this flag.
        /// </summary>
        public bool PlayedToday { get; set; }
        public DateTime LastTriggeredDate { get; set; }
    }

    public class ScheduledItemEventArgs : EventArgs
    {
        public PlaylistEntry Item { get; set; }
        public ScheduleEntry ScheduleEntry { get; set; }
    }
}
