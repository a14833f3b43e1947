/*
 * Main draws a banner, then creates, initializes and runs the station inside a try block that
 * waits for a key press after a failure. Logger appends timestamped lines to one file per day in a
 * logs folder beside the executable. DateTimeExtensions adds an ISO week-number helper.
 */
using System;
using System.Threading.Tasks;

namespace MitaDor
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            Logger.Log("CalteRexHost AutoDJ starting...", Logger.LogLevel.Info);

            Console.CursorVisible = false;
            Console.Title = "CalteRex.Host :: Professional Edition";

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"
    ___    ____  ____            ___       __  __           __ 
   /   |  /  _/ / __ \____ _____/ (_)___  / / / /___  _____/ /_
  / /| |  / /  / /_/ / __ `/ __  / / __ \/ /_/ / __ \/ ___/ __/
 / ___ |_/ /  / _, _/ /_/ / /_/ / / /_/ / __  / /_/ (__  ) /_  
/_/  |_/___/ /_/ |_|\__,_/\__,_/_/\____/_/ /_/\____/____/\__/  
");
            Console.ResetColor();

            try
            {
                // The using declaration disposes the station when RunAsync returns or throws,
                // before the catch block runs.
                using var station = new RadioStation();
                await station.InitializeAsync();
                await station.RunAsync();
            }
            catch (Exception ex)
            {
                // Fatal errors are written to the log at Critical level and shown on the console,
                // then the program waits for a key.
                Logger.Log("Critical error: " + ex.Message, Logger.LogLevel.Critical);
                Console.WriteLine("Critical error occurred: " + ex.Message);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
        }
    }

    public static class Logger
    {
        private static readonly string LogDirectory;
        private static readonly object LockObj;

        static Logger()
        {
            // The folder is created once, when the class is first used.
            LogDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            LockObj = new object();

            if (!System.IO.Directory.Exists(LogDirectory))
                System.IO.Directory.CreateDirectory(LogDirectory);
        }

        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            // One lock serializes writes from all threads, so lines from concurrent callers don't
            // interleave in the file.
            lock (LockObj)
            {
                // Any failure to write is swallowed, so logging never throws to the caller.
                try
                {
                    // The file name is built from the date at each call, so logging moves to a new
                    // file after midnight.
                    string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                    string logPath = System.IO.Path.Combine(LogDirectory, $"{dateStr}_log.txt");
                    string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}\n";

                    System.IO.File.AppendAllText(logPath, logMessage);
                }
                catch
                {
                }
            }
        }

        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error,
            Critical
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// Monday to Wednesday are moved three days forward so they fall with that week's Thursday.
        /// The calendar then counts weeks starting Monday, with the first four-day week as week 1.
        /// For example, a Monday late in December whose Thursday lands in January moves into the
        /// new year and gets week 1.
        /// </summary>
        public static int GetIsoWeekOfYear(this DateTime date)
        {
            var day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(date);
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
                date = date.AddDays(3);

            return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
                date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
