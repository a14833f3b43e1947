/*
 * Loads key=value settings, trying the URL named by the CALTEREX_SETTINGS_URL environment variable
 * first and falling back to settings.txt in the application's base directory. LoadAsync drives the
 * flow: either source hands its text to ParseSettings, which refills the shared dictionary, then
 * ValidateSettings checks required keys and resets bad numeric values to range midpoints. A load
 * that passes validation is reused for an hour before the sources are read again. Get and Set read
 * and change the same dictionary at any time, and Set leaves the cache time unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace MitaDor
{
    public class SettingsManager
    {
        private Dictionary<string, string> settings;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Stays at MinValue until a load passes validation, so the first LoadAsync always reads a
        /// source.
        /// </summary>
        private DateTime lastLoadTime = DateTime.MinValue;
        private readonly TimeSpan cacheExpiration = TimeSpan.FromMinutes(60);

        public SettingsManager()
        {
            settings = new Dictionary<string, string>();
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        public async Task LoadAsync()
        {
            if (settings.Any() && DateTime.Now - lastLoadTime < cacheExpiration)
            {
                Logger.Log("Using cached settings", Logger.LogLevel.Info);
                return;
            }

            // Try network first
            if (!await LoadFromNetworkAsync())
            {
                // Fallback to local file
                LoadFromFile("settings.txt");
            }
            
            // A missing required key throws here before lastLoadTime is set, so the failed load is
            // not cached and the next LoadAsync reads again.
            ValidateSettings();
            lastLoadTime = DateTime.Now;
        }
        
        private async Task<bool> LoadFromNetworkAsync()
        {
            try
            {
                string networkPath = Environment.GetEnvironmentVariable("CALTEREX_SETTINGS_URL");
                if (string.IsNullOrEmpty(networkPath))
                {
                    // No network path configured, skip network loading
                    return false;
                }
                
                Logger.Log($"Loading settings from network: {networkPath}", Logger.LogLevel.Info);
                
                // An HTTP error, or the 10-second timeout set in the constructor, lands in the
                // catch, and LoadAsync then falls back to the file.
                string content = await httpClient.GetStringAsync(networkPath);
                ParseSettings(content);
                
                Logger.Log("Settings loaded from network successfully", Logger.LogLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to load settings from network: {ex.Message}", Logger.LogLevel.Warning);
                return false;
            }
        }
        
        private void LoadFromFile(string path)
        {
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            // A missing file throws out of LoadAsync, because no source is left after the network
            // one.
            if (!File.Exists(fullPath))
                throw new FileNotFoundException($"Settings file not found: {fullPath}");

            Logger.Log($"Loading settings from file: {fullPath}", Logger.LogLevel.Info);
            
            string content = File.ReadAllText(fullPath);
            ParseSettings(content);
        }
        
        private void ParseSettings(string content)
        {
            // Clearing first means each load replaces earlier settings rather than merging with
            // them.
            settings.Clear();
            foreach (var line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Trimming also strips the '\r' left by Windows line endings after splitting on
                // '\n'.
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                    continue;

                var idx = trimmed.IndexOf('=');
                // Skips lines with no '=' (-1) or an empty key (0). Only the first '=' splits, so
                // "a=b=c" gives key "a" and value "b=c"; a repeated key keeps its last value.
                if (idx <= 0)
                    continue;

                string key = trimmed.Substring(0, idx).Trim();
                string value = trimmed.Substring(idx + 1).Trim();
                settings[key] = value;
            }
            
            Logger.Log($"Loaded {settings.Count} settings", Logger.LogLevel.Info);
        }

        private void ValidateSettings()
        {
            string[] required = { "stationName", "serverURL", "serverPort", "serverMount", 
                                "serverUsr", "serverPass", "playlistPattern" };
            
            foreach (var key in required)
            {
                // A key that is present but blank counts as missing.
                if (!settings.ContainsKey(key) || string.IsNullOrWhiteSpace(settings[key]))
                    throw new InvalidOperationException($"Required setting missing: {key}");
            }

            // Out-of-range or unparsable values become the range midpoint: serverPort 32768,
            // serverStreamBitrate 176, playlistDurationMinutes 135, masterVolume 0.5. An absent
            // optional key stays absent.
            ValidateNumeric("serverPort", 1, 65535);
            ValidateNumeric("serverStreamBitrate", 32, 320);
            ValidateNumeric("playlistDurationMinutes", 30, 240);
            ValidateNumeric("masterVolume", 0.0, 1.0, true);
        }

        private void ValidateNumeric(string key, double min, double max, bool isFloat = false)
        {
            if (settings.ContainsKey(key))
            {
                if (isFloat)
                {
                    // Read and written with a decimal point, whatever the machine's locale.
                    if (!float.TryParse(settings[key], NumberStyles.Float, CultureInfo.InvariantCulture, out float val) || val < min || val > max)
                    {
                        settings[key] = ((min + max) / 2).ToString(CultureInfo.InvariantCulture);
                        Logger.Log($"Invalid {key} value, using default: {settings[key]}", Logger.LogLevel.Warning);
                    }
                }
                else
                {
                    if (!int.TryParse(settings[key], out int val) || val < min || val > max)
                    {
                        // The cast truncates the midpoint, e.g. (32 + 320) / 2 = 176 exactly, and
                        // any fraction would be dropped.
                        settings[key] = ((int)((min + max) / 2)).ToString();
                        Logger.Log($"Invalid {key} value, using default: {settings[key]}", Logger.LogLevel.Warning);
                    }
                }
            }
        }

        public string Get(string key, string defaultValue = "")
        {
            // Returns defaultValue for keys that no source or Set has supplied.
            return settings.ContainsKey(key) ? settings[key] : defaultValue;
        }

        public void Set(string key, string value)
        {
            settings[key] = value;
        }
    }
}
