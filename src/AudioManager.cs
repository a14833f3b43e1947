using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MitaDor
{
    /// <summary>
    /// Owns one output device and a fixed bank of channel strips that all feed one mixer, then a
    /// master volume stage. MixTracks and both voiceover methods use channels 0, 1 and 2 by index,
    /// so channelCount must be at least 3 for those paths.
    /// </summary>
    public class AudioManager : IDisposable
    {
        /// <summary>
        /// Created once and initialised once with the master volume chain. Mixer inputs are added
        /// and removed while it keeps running.
        /// </summary>
        private readonly IWavePlayer outputDevice;
        private bool isDisposed;

        // Channel management for DJ style mixing
        private readonly List<ChannelStrip> channels;
        /// <summary>
        /// Every channel output added here must use the 44.1 kHz stereo float format given below,
        /// since a mixer accepts only inputs in its own format.
        /// </summary>
        private readonly MixingSampleProvider mainMixer;
        /// <summary>
        /// Every mixer input passes through this stage. InjectFixedItem lowers it under a break
        /// (whose own gain makes up for it) and then restores it from MasterVolume.
        /// </summary>
        private readonly VolumeSampleProvider masterVolume;
        private List<PlaylistEntry> currentPlaylist;

        // Events and volume control
        public event EventHandler<NowPlayingEventArgs> OnTrackChanged;
        public event EventHandler<PlaylistEventArgs> OnPlaylistUpdated;
        
        /// <summary>
        /// This holds the wanted level. After a break the live stage is set back from this value,
        /// so changes made by SetVolume survive a break.
        /// </summary>
        public float MasterVolume { get; set; } = 0.85f;
        public bool IsPlaying => outputDevice?.PlaybackState == PlaybackState.Playing;

        /// <summary>
        /// The last channel is marked as the priority channel. GetAvailableChannel depends on
        /// this; InjectFixedItem plays each break on a priority channel of its own.
        /// </summary>
        public AudioManager(int channelCount = 4)
        {
            try
            {
                // Initialize with DirectSound for Windows 8/7 compatibility
                outputDevice = new DirectSoundOut(50);  // 50ms latency
                Logger.Log("Using DirectSound output with 50ms latency", Logger.LogLevel.Info);
                
                // Shared by the mixer and every channel strip so that all inputs match the mixer
                // format.
                var format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
                // With ReadFully, the mixer returns silence when it has no inputs. The device
                // keeps playing between tracks instead of reaching the end of the stream.
                mainMixer = new MixingSampleProvider(format)
                {
                    ReadFully = true
                };
                
                channels = [];
                for (int i = 0; i < channelCount; i++)
                {
                    channels.Add(new ChannelStrip(
                        $"Channel{i + 1}", 
                        format, 
                        i == channelCount - 1
                    ));
                }
                
                masterVolume = new VolumeSampleProvider(mainMixer)
                {
                    Volume = MasterVolume
                };
                
                // Init must come after the mixer chain is built, because the device reads from
                // masterVolume from this point on.
                outputDevice.Init(masterVolume);
                
                // A token exists from the start, so Stop can cancel it before any playlist has
                // run.
                _cancellationTokenSource = new CancellationTokenSource();
                Logger.Log("DJ Audio System Ready", Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Audio init error: {ex.Message}", Logger.LogLevel.Error);
                // Rethrows after logging and releasing the device, so a failed construction never
                // yields a half-built manager.
                outputDevice?.Dispose();
                throw;
            }
        }


        // State management
        private int currentTrackIndex = -1;
        
        // Async control
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Allows one playlist run at a time. A second PlayPlaylistAsync cancels the current run
        /// and waits until it returns.
        /// </summary>
        private readonly SemaphoreSlim _playbackSemaphore = new(1, 1);
        /// <summary>
        /// Allows one injected item at a time; it plays over a running playlist.
        /// </summary>
        private readonly SemaphoreSlim _breakSemaphore = new(1, 1);
        /// <summary>
        /// Guards currentPlaylist and currentTrackIndex, which the UI events read while the play
        /// loop advances them.
        /// </summary>
        private readonly object _stateLock = new();

        /// <summary>
        /// Play a playlist with intelligent DJ mixing and priority fixed items
        /// </summary>
        public async Task<bool> PlayPlaylistAsync(List<PlaylistEntry> playlist)
        {
            // A null or empty playlist returns false without taking the semaphore or touching the
            // current playback.
            if (playlist == null || !playlist.Any())
            {
                Logger.Log("Empty playlist provided", Logger.LogLevel.Warning);
                return false;
            }

            // Cancel any existing run first, so it ends now instead of after its last entry. The
            // semaphore is then taken before the channels are cleared, so no other run can start
            // between those steps.
            _cancellationTokenSource?.Cancel();
            await _playbackSemaphore.WaitAsync();
            try
            {
                // Each run gets a fresh token. A token that was cancelled earlier would otherwise
                // end the new run at once.
                _cancellationTokenSource = new CancellationTokenSource();
                
                // Clear all channels to start fresh
                CleanupAllChannels();
                
                // Set current playlist immediately
                lock (_stateLock)
                {
                    // The index starts at 0 and only moves forward. The loop ends once it reaches
                    // or passes Count.
                    currentPlaylist = playlist;
                    currentTrackIndex = 0;
                }
                Logger.Log($"Starting playlist with {playlist.Count} tracks", Logger.LogLevel.Info);
                
                // Notify UI immediately
                OnPlaylistUpdated?.Invoke(this, new PlaylistEventArgs { Playlist = playlist });
                
                // Start playback if not already playing
                if (outputDevice.PlaybackState != PlaybackState.Playing)
                {
                    // Play is called only when the device is not already playing, so a new
                    // playlist does not restart a running device.
                    outputDevice.Play();
                    Logger.Log("🎵 DJ Mix Started!", Logger.LogLevel.Info);
                }

                // Process the entire playlist with intelligent mixing
                bool result = await ProcessPlaylistAsync(_cancellationTokenSource.Token);
                
                Logger.Log($"Playlist processing completed. Result: {result}", Logger.LogLevel.Info);
                // ProcessPlaylistAsync always returns true, so a run that ends early on
                // cancellation also reports true.
                return result;
            }
            finally
            {
                // A run that ends after Dispose has no semaphore left to release.
                if (!isDisposed)
                    _playbackSemaphore.Release();
            }
        }

        /// <summary>
        /// Only active channels are taken off the mixer. Errors from the removal are ignored so
        /// that every channel still gets stopped.
        /// </summary>
        private void CleanupAllChannels()
        {
            foreach (var channel in channels)
            {
                if (channel.IsActive)
                {
                    try
                    {
                        mainMixer.RemoveMixerInput(channel.Output);
                    }
                    catch { }
                    channel.Stop();
                }
            }
        }

        /// <summary>
        /// Each pass plays one entry or a pair of entries, then moves the index by 1 or 2. The
        /// voiceover methods can add one more when they have already played the entry after the
        /// pair.
        /// </summary>
        private async Task<bool> ProcessPlaylistAsync(CancellationToken ct)
        {
            // The loop is also left on cancellation, so Stop ends the run after the current await.
            while (currentTrackIndex < currentPlaylist.Count && !ct.IsCancellationRequested)
            {
                PlaylistEntry current;
                PlaylistEntry next = null;
                
                lock (_stateLock)
                {
                    // Current and next are read together under the lock so that both come from the
                    // same index.
                    current = currentPlaylist[currentTrackIndex];
                    next = currentTrackIndex + 1 < currentPlaylist.Count ? 
                        currentPlaylist[currentTrackIndex + 1] : null;
                }

                Logger.Log($"Processing track {currentTrackIndex + 1}/{currentPlaylist.Count}: {current.SongName}", Logger.LogLevel.Info);

                // Notify UI of track change
                OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                {
                    Current = current,
                    Next = next,
                    TrackIndex = currentTrackIndex,
                    UpcomingTracks = GetUpcomingTracks(5)
                });

                // Special handling for music + voiceover over outro
                if (IsMusicCategory(current.Category) && next != null && 
                    IsVoiceoverCategory(next.Category))
                {
                    Logger.Log($"Playing music '{current.SongName}' with voiceover '{next.SongName}' over outro", Logger.LogLevel.Info);
                    
                    // Used when a music entry is followed by a V, S or J entry: the voice is laid
                    // over the music outro. This check runs before the check for voice followed by
                    // music, so for M, V, M the first pair takes this branch.
                    await PlayMusicWithVoiceover(current, next, ct);
                    
                    // Move past both tracks since we played them together
                    lock (_stateLock)
                    {
                        // Plus 2 covers the music entry and the voice entry.
                        // PlayMusicWithVoiceover may already have added 1 for the entry after
                        // them.
                        currentTrackIndex += 2;
                    }
                }
                // Special handling for voiceover over music intro  
                else if (IsVoiceoverCategory(current.Category) && next != null && 
                         IsMusicCategory(next.Category))
                {
                    Logger.Log($"Playing voiceover '{current.SongName}' over intro of '{next.SongName}'", Logger.LogLevel.Info);
                    
                    // Used when a V, S or J entry is followed by music: the voice is laid over the
                    // music intro.
                    await PlayVoiceoverWithMusic(current, next, ct);
                    
                    // Always increment past both tracks since we're playing them together
                    lock (_stateLock)
                    {
                        currentTrackIndex += 2;
                    }
                }
                // Check if we should mix with the next track
                else if (next != null && ShouldMix(current, next))
                {
                    Logger.Log($"Mixing tracks {currentTrackIndex} and {currentTrackIndex + 1}", Logger.LogLevel.Info);
                    
                    // Execute the crossfade mix
                    bool mixSuccess = await MixTracks(current, next, ct);
                    
                    if (mixSuccess)
                    {
                        // Skip next since it's already playing
                        lock (_stateLock)
                        {
                            currentTrackIndex += 2;
                        }
                    }
                    else
                    {
                        // Fallback: play normally if mix fails
                        await PlayTrack(current, ct);
                        lock (_stateLock)
                        {
                            // Also reached when PlayTrack returns early because the file is
                            // missing or no channel is free, so a bad entry is skipped rather than
                            // retried.
                            currentTrackIndex++;
                        }
                    }
                }
                else
                {
                    // Normal playback without mixing (fixed items, single track, etc.)
                    await PlayTrack(current, ct);
                    lock (_stateLock)
                    {
                        currentTrackIndex++;
                    }
                }

                Logger.Log($"Moving to next track. Current index: {currentTrackIndex}", Logger.LogLevel.Info);
            }

            Logger.Log("Playlist completed!", Logger.LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Returns true only when both entries are music categories and the paths differ. Any entry
        /// in a no-mix category ends the check first.
        /// </summary>
        private bool ShouldMix(PlaylistEntry current, PlaylistEntry next)
        {
            // Prevent playing the same track on both channels
            if (current.Path == next.Path)
            {
                Logger.Log("Cannot mix: Same file selected for both tracks", Logger.LogLevel.Warning);
                return false;
            }
            
            // Don't mix with commercials, promos, live shows, announcements or fixed items
            var noMixCategories = new HashSet<char> { 'C', 'P', 'L', 'A', 'F' };
            if (noMixCategories.Contains(current.Category) || 
                noMixCategories.Contains(next.Category))
                return false;

            // Mix between music tracks, but not music+voice (handled separately)
            var musicCategories = new HashSet<char> { 'M', 'H', 'N', 'J', 'S', 'V' };
            return musicCategories.Contains(current.Category) && 
                   musicCategories.Contains(next.Category);
        }

        /// <summary>
        /// Plays current on channel 0, crossfades into next on channel 1, and then plays next to
        /// its end. Any failure returns false after removing all active channels from the mixer.
        /// </summary>
        private async Task<bool> MixTracks(PlaylistEntry current, PlaylistEntry next, CancellationToken ct)
        {
            NAudio.Wave.AudioFileReader? track1 = null;
            NAudio.Wave.AudioFileReader? track2 = null;
            
            try
            {
                if (ct.IsCancellationRequested)
                    return false;

                Logger.Log($"🎧 Mixing: {current.SongName} -> {next.SongName}", Logger.LogLevel.Info);

                // Validate files exist
                if (!File.Exists(current.Path))
                {
                    Logger.Log($"File not found: {current.Path}", Logger.LogLevel.Error);
                    return false;
                }
                if (!File.Exists(next.Path))
                {
                    Logger.Log($"File not found: {next.Path}", Logger.LogLevel.Error);
                    return false;
                }

                // Load both tracks
                track1 = await LoadTrackAsync(current.Path);
                track2 = await LoadTrackAsync(next.Path);

                // The mix always uses channels 0 and 1, whatever GetAvailableChannel would pick.
                var channel1 = channels[0];
                var channel2 = channels[1];
                
                var mixDuration = GetMixDuration(current.Category, next.Category);
                
                // Get track durations
                var track1TotalDuration = track1.TotalTime;
                var playDuration = GetPlayDuration(current, track1TotalDuration);
                
                // Calculate when to start crossfade
                TimeSpan fadeOutStartTime;
                
                if (IsMusicCategory(current.Category))
                {
                    // For music tracks, use longer play time but still leave room for mix
                    var musicPlayDuration = TimeSpan.FromMilliseconds(track1TotalDuration.TotalMilliseconds * 0.88);
                    fadeOutStartTime = musicPlayDuration - mixDuration;
                    
                    // Ensure we don't start mixing too early
                    var minPlayTime = TimeSpan.FromMilliseconds(track1TotalDuration.TotalMilliseconds * 0.75);
                    // The fade never starts before 75% of the track. For a 30 s track, 26.4 − 5 =
                    // 21.4 s is earlier than 22.5 s, so the fade starts at 22.5 s and the mix
                    // shrinks to 26.4 − 22.5 = 3.9 s.
                    if (fadeOutStartTime < minPlayTime)
                    {
                        fadeOutStartTime = minPlayTime;
                        mixDuration = musicPlayDuration - minPlayTime;
                    }
                }
                else
                {
                    // For other types, use their configured play time
                    fadeOutStartTime = playDuration - mixDuration;
                }
                
                // If overlap is longer than play time, cap it
                if (fadeOutStartTime < TimeSpan.Zero)
                {
                    fadeOutStartTime = TimeSpan.FromSeconds(Math.Max(0, playDuration.TotalSeconds - 2));
                    mixDuration = TimeSpan.FromSeconds(Math.Min(2, playDuration.TotalSeconds));
                }

                // Load first track
                channel1.LoadTrack(track1.ToSampleProvider());
                
                // Set initial volume based on track type
                if (ShouldFadeIn(current.Category))
                {
                    // The channel is added at zero volume before the fade, so the first samples
                    // the mixer reads are silent.
                    channel1.SetVolume(0);
                    mainMixer.AddMixerInput(channel1.Output);
                    await FadeVolume(channel1, 0, 1.0f, TimeSpan.FromMilliseconds(300), ct);
                }
                else
                {
                    channel1.SetVolume(1.0f);
                    mainMixer.AddMixerInput(channel1.Output);
                }
                
                Logger.Log($"Track 1: {track1TotalDuration:mm\\:ss} total, playing until {fadeOutStartTime:mm\\:ss}, mix duration: {mixDuration.TotalSeconds:F1}s", Logger.LogLevel.Info);
                
                // Wait for the right time to start crossfade
                if (fadeOutStartTime > TimeSpan.Zero)
                {
                    // The wait is measured from now, not from the track position. The 300 ms
                    // fade-in above has already used part of it.
                    await WaitPlayTimeAsync(fadeOutStartTime, ct);
                }

                // A cancelled delay throws, so this check only matters when the wait was skipped.
                if (ct.IsCancellationRequested)
                    return false;

                // Update UI to show track 2 is starting
                OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                {
                    Current = next,
                    Next = currentTrackIndex + 2 < currentPlaylist.Count ? 
                        currentPlaylist[currentTrackIndex + 2] : null,
                    TrackIndex = currentTrackIndex + 1,
                    UpcomingTracks = currentPlaylist.Skip(currentTrackIndex + 2).Take(5).ToList()
                });

                Logger.Log($"🎚️ Starting {mixDuration.TotalSeconds:F1}s crossfade at {DateTime.Now:HH:mm:ss}", Logger.LogLevel.Info);
                
                // Load second track
                channel2.LoadTrack(track2.ToSampleProvider());
                // Starting at zero keeps the incoming track silent until the crossfade raises it.
                channel2.SetVolume(0);
                mainMixer.AddMixerInput(channel2.Output);

                // Perform crossfade
                await PerformCrossfade(channel1, channel2, mixDuration, ct);

                Logger.Log($"Crossfade completed", Logger.LogLevel.Info);

                // Stop first track completely to free resources
                mainMixer.RemoveMixerInput(channel1.Output);
                channel1.Stop();
                // The reader is disposed only after the channel is taken off the mixer, so the
                // mixer never reads from a closed reader.
                track1.Dispose();
                track1 = null;

                // Let second track play for its duration
                var playDuration2 = GetPlayDuration(next, track2.TotalTime);
                Logger.Log($"Track 2 playing for: {playDuration2:mm\\:ss}", Logger.LogLevel.Info);
                
                if (playDuration2 > TimeSpan.Zero && !ct.IsCancellationRequested)
                {
                    await WaitPlayTimeAsync(playDuration2, ct);
                }

                // Clean up
                mainMixer.RemoveMixerInput(channel2.Output);
                channel2.Stop();
                track2.Dispose();
                track2 = null;

                Logger.Log("Mix completed successfully", Logger.LogLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Mix error: {ex.Message}", Logger.LogLevel.Error);
                Logger.Log($"Stack trace: {ex.StackTrace}", Logger.LogLevel.Error);
                
                // Ensure cleanup on error
                try
                {
                    track1?.Dispose();
                    track2?.Dispose();
                    
                    // Clean up channels
                    foreach (var ch in channels)
                    {
                        if (ch.IsActive)
                        {
                            mainMixer.RemoveMixerInput(ch.Output);
                            ch.Stop();
                        }
                    }
                }
                catch { }
                
                return false;
            }
        }

        /// <summary>
        /// Moves the outgoing channel from 1 to 0 and the incoming one from 0 to 1 over 101 steps.
        /// A zero duration switches both at once.
        /// </summary>
        private async Task PerformCrossfade(
            ChannelStrip outgoing, 
            ChannelStrip incoming, 
            TimeSpan duration,
            CancellationToken ct)
        {
            if (duration == TimeSpan.Zero)
            {
                outgoing.SetVolume(0);
                incoming.SetVolume(1.0f);
                return;
            }

            // Perform crossfade using equal power curves for smoothness
            int stepDelay = (int)(duration.TotalMilliseconds / 100);
            
            // The loop runs while i ≤ 100, so the last step sets exactly 0 and 1 before the final
            // assignment.
            for (int i = 0; i <= 100 && !ct.IsCancellationRequested; i++)
            {
                float position = i / 100f;
                float outVolume, inVolume;
                
                // The curve depends on the duration. At 2 s or less the fade is linear, up to 4 s
                // it is equal power, and beyond that it uses a raised cosine.
                if (duration.TotalSeconds <= 2)
                {
                    // Linear for short crossfades (cuts/scratches)
                    outVolume = 1 - position;
                    inVolume = position;
                }
                else if (duration.TotalSeconds <= 4)
                {
                    // Equal power for medium crossfades
                    outVolume = (float)Math.Cos(position * Math.PI / 2);
                    inVolume = (float)Math.Sin(position * Math.PI / 2);
                }
                else
                {
                    // S-curve for long mixes (smoother)
                    outVolume = (float)(0.5 * (1 + Math.Cos(Math.PI * position)));
                    inVolume = (float)(0.5 * (1 - Math.Cos(Math.PI * position)));
                }
                
                outgoing.SetVolume(outVolume);
                incoming.SetVolume(inVolume);
                
                // A cancelled token makes the delay throw, so the final values below are set only
                // when the fade runs to the end.
                await WaitPlayTimeAsync(TimeSpan.FromMilliseconds(stepDelay), ct);
            }
            
            // Ensure final values
            outgoing.SetVolume(0);
            incoming.SetVolume(1.0f);
        }

        /// <summary>
        /// Plays one entry on its own channel for its play time, with an optional fade in and fade
        /// out. Errors are logged and never rethrown, so the playlist loop carries on.
        /// </summary>
        private async Task PlayTrack(PlaylistEntry track, CancellationToken ct)
        {
            NAudio.Wave.AudioFileReader? audioFile = null;
            ChannelStrip? channel = null;
            
            try
            {
                if (ct.IsCancellationRequested)
                {
                    Logger.Log($"Playback cancelled for: {track.SongName}", Logger.LogLevel.Info);
                    return;
                }

                Logger.Log($"▶️ Playing: {track.SongName} [{track.Category}]", Logger.LogLevel.Info);
                
                if (!File.Exists(track.Path))
                {
                    Logger.Log($"File not found: {track.Path}", Logger.LogLevel.Error);
                    return;
                }

                // Load the track onto an available channel
                audioFile = await LoadTrackAsync(track.Path);
                // The file is loaded before a channel is chosen, so the reader must be disposed if
                // no channel is found.
                channel = GetAvailableChannel();
                
                if (channel == null)
                {
                    Logger.Log("No available channel for playback", Logger.LogLevel.Error);
                    audioFile?.Dispose();
                    return;
                }
                
                channel.LoadTrack(audioFile.ToSampleProvider());
                
                // Apply volume based on track type
                if (ShouldFadeIn(track.Category))
                {
                    channel.SetVolume(0);
                    mainMixer.AddMixerInput(channel.Output);
                    await FadeVolume(channel, 0, 1.0f, TimeSpan.FromMilliseconds(300), ct);
                }
                else
                {
                    channel.SetVolume(1.0f);
                    mainMixer.AddMixerInput(channel.Output);
                }
                
                // Play the track for its configured duration
                var playDuration = GetPlayDuration(track, audioFile.TotalTime);
                Logger.Log($"Playing for {playDuration:mm\\:ss} of {audioFile.TotalTime:mm\\:ss}", Logger.LogLevel.Info);
                
                // Check if we need to fade out
                var fadeOutDuration = GetFadeOutDuration(track.Category);
                var waitDuration = playDuration - fadeOutDuration;
                
                if (waitDuration > TimeSpan.Zero && !ct.IsCancellationRequested)
                {
                    await WaitPlayTimeAsync(waitDuration, ct);
                }
                
                // Fade out if needed
                if (fadeOutDuration > TimeSpan.Zero && ShouldFadeOut(track.Category) && !ct.IsCancellationRequested)
                {
                    await FadeVolume(channel, 1.0f, 0, fadeOutDuration, ct);
                }
                
                // Clean up
                mainMixer.RemoveMixerInput(channel.Output);
                channel.Stop();
                // Disposed after removal from the mixer, for the same reason as in MixTracks.
                audioFile.Dispose();
                
                // Short gap between tracks (except for seamless transitions)
                if (NeedsGapAfter(track.Category) && !ct.IsCancellationRequested)
                {
                    // A 200 ms gap follows C, P and A entries only.
                    await WaitPlayTimeAsync(TimeSpan.FromMilliseconds(200), ct);
                }

                Logger.Log($"Completed playing: {track.SongName}", Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Playback error: {ex.Message}", Logger.LogLevel.Error);
                Logger.Log($"Stack trace: {ex.StackTrace}", Logger.LogLevel.Error);
                
                // Ensure cleanup on error
                try
                {
                    if (channel != null && channel.IsActive)
                    {
                        mainMixer.RemoveMixerInput(channel.Output);
                        channel.Stop();
                    }
                    audioFile?.Dispose();
                }
                catch { }
            }
        }

        // Helper methods for fade behavior
        private bool ShouldFadeIn(char category)
        {
            // Fade in for natural transitions, not for intros
            return category == 'M' || category == 'N' || category == 'H';
        }

        /// <summary>
        /// Only categories outside this list fade out. GetFadeOutDuration must also return a
        /// nonzero time for the fade to happen.
        /// </summary>
        private bool ShouldFadeOut(char category)
        {
            // Fade out for natural endings, not for jingles or voiceovers
            return category != 'C' && category != 'P' && category != 'L' && 
                   category != 'J' && category != 'S' && category != 'V' && category != 'A';
        }

        /// <summary>
        /// Categories not listed return zero, which turns off the fade in PlayTrack whatever
        /// ShouldFadeOut says.
        /// </summary>
        private TimeSpan GetFadeOutDuration(char category)
        {
            // Quick fade for natural endings
            return category switch
            {
                'M' or 'N' => TimeSpan.FromMilliseconds(500),
                'H' => TimeSpan.FromMilliseconds(500),
                'V' => TimeSpan.FromMilliseconds(200), // Quick fade for voiceovers
                _ => TimeSpan.Zero
            };
        }

        private bool NeedsGapAfter(char category)
        {
            // Jingles and commercials need a clear break
            return category is 'C' or 'P' or 'A';
        }

        /// <summary>
        /// Opening the file runs on the thread pool, so a slow file open does not block the
        /// caller's thread.
        /// </summary>
        private async Task<NAudio.Wave.AudioFileReader> LoadTrackAsync(string path)
        {
            return await Task.Run(() =>
            {
                var reader = new NAudio.Wave.AudioFileReader(path);
                Logger.Log($"Loaded audio file: {Path.GetFileName(path)} - Format: {reader.WaveFormat.SampleRate}Hz, {reader.WaveFormat.Channels}ch, {reader.WaveFormat.BitsPerSample}bit", Logger.LogLevel.Info);
                return reader;
            });
        }

        /// <summary>
        /// Play time is a fraction of the file length. For example, 0.9 of a 200 s M track gives
        /// 180 s. Unknown categories play in full.
        /// </summary>
        private TimeSpan GetPlayDuration(PlaylistEntry track, TimeSpan totalDuration)
        {
            double multiplier = track.Category switch
            {
                'M' => 0.9, // Music tracks: play 90% before mixing
                'H' => 0.88, // Hit tracks: play most of it
                'N' => 0.92, // Night music: most of it
                'J' => 1.0, // Jingles: play fully
                'V' => 1.0, // Voice tracks: play fully
                'F' => 1.0, // Fixed items: play fully
                'C' => 1.0, // Commercials: play fully
                'P' => 1.0, // Promos: play fully
                'L' => 1.0, // Live shows: play fully
                'S' => 1.0, // Station ID: play fully
                'A' => 1.0, // Announcements: play fully
                _ => 1.0
            };
            
            return TimeSpan.FromMilliseconds(totalDuration.TotalMilliseconds * multiplier);
        }

        /// <summary>
        /// Arms are tried in order and the first match wins. Because J into C matches ('J', _)
        /// first, it gets 0.5 s rather than zero.
        /// </summary>
        private TimeSpan GetMixDuration(char fromCategory, char toCategory)
        {
            return (fromCategory, toCategory) switch
            {
                // Special transitions between music types
                ('H', 'H') => TimeSpan.FromSeconds(4.5),
                ('M', 'M') => TimeSpan.FromSeconds(5),
                ('N', 'N') => TimeSpan.FromSeconds(7),
                ('H', 'M') or ('M', 'H') => TimeSpan.FromSeconds(4),

                // Longer transitions around night music
                (_, 'N') or ('N', _) when IsMusicCategory(fromCategory) => TimeSpan.FromSeconds(6),

                // Voice, station ID and jingles into music
                ('V' or 'S' or 'J', 'H' or 'M' or 'N') => TimeSpan.FromSeconds(4),
                ('J', _) => TimeSpan.FromSeconds(0.5),
                ('S', _) => TimeSpan.FromSeconds(0.3), // Minimal for station ID

                // Anything into a jingle
                (_, 'J') => TimeSpan.FromSeconds(1.0),

                // Direct transitions (no mixing needed)
                ('C', _) or (_, 'C') => TimeSpan.Zero, // Commercials
                ('P', _) or (_, 'P') => TimeSpan.Zero, // Promos
                ('L', _) or (_, 'L') => TimeSpan.Zero, // Live shows

                // Default quick transition
                _ => TimeSpan.FromSeconds(2)
            };
        }

        /// <summary>
        /// Prefers a free priority channel. Otherwise it takes the first free channel, and if none
        /// is free it returns channel 0 even when that channel is busy.
        /// </summary>
        private ChannelStrip? GetAvailableChannel()
        {
            // For single track play, use the last channel (priority channel)
            // to avoid affecting the mixing channels
            var priorityChannel = channels.LastOrDefault(c => c.IsPriority && !c.IsActive);
            if (priorityChannel != null)
                return priorityChannel;
            
            // Fallback to any available channel, preferring channel 0
            return channels.FirstOrDefault(c => !c.IsActive) ?? channels[0];
        }

        private bool IsVoiceoverCategory(char category)
        {
            return category == 'V' || category == 'S' || category == 'J';
        }

        private bool IsMusicCategory(char category)
        {
            return category == 'M' || category == 'H' || category == 'N';
        }

        /// <summary>
        /// Voice over the intro of the music. The music plays on channel 0 at 0.3 and the voice on
        /// channel 1 at 1.2. The entry after the music may then be crossfaded in on channel 2.
        /// </summary>
        private async Task PlayVoiceoverWithMusic(PlaylistEntry voiceover, PlaylistEntry music, CancellationToken ct)
        {
            NAudio.Wave.AudioFileReader? voiceAudio = null;
            NAudio.Wave.AudioFileReader? musicAudio = null;
            
            try
            {
                if (ct.IsCancellationRequested)
                    return;

                Logger.Log($"🎙️ Playing voiceover: {voiceover.SongName} over intro of {music.SongName}", Logger.LogLevel.Info);

                // Load both tracks
                voiceAudio = await LoadTrackAsync(voiceover.Path);
                musicAudio = await LoadTrackAsync(music.Path);
                
                // Get the next track for potential integration
                PlaylistEntry nextTrack = null;
                // Read under the lock so that it matches the index that the main loop will add 2
                // to.
                lock (_stateLock)
                {
                    if (currentTrackIndex + 2 < currentPlaylist.Count)
                    {
                        nextTrack = currentPlaylist[currentTrackIndex + 2];
                    }
                }

                var musicChannel = channels[0];
                var voiceChannel = channels[1];
                
                // Play music first (intro), faded up to a low level
                musicChannel.LoadTrack(musicAudio.ToSampleProvider());
                musicChannel.SetVolume(0);
                mainMixer.AddMixerInput(musicChannel.Output);
                // The music is ducked to 0.3 before the voice starts, so the voice sits on top
                // from its first word.
                await FadeVolume(musicChannel, 0, 0.3f, TimeSpan.FromMilliseconds(500), ct);
                
                // Start voiceover over the music
                voiceChannel.LoadTrack(voiceAudio.ToSampleProvider());
                voiceChannel.SetVolume(1.2f); // Slightly higher than normal volume
                mainMixer.AddMixerInput(voiceChannel.Output);
                
                // Get durations
                var voiceoverDuration = voiceAudio.TotalTime;
                var playDuration = GetPlayDuration(music, musicAudio.TotalTime);
                
                Logger.Log($"Voiceover duration: {voiceoverDuration:mm\\:ss}", Logger.LogLevel.Info);
                
                // Play voiceover completely - voice has priority over previous track's outro
                await WaitPlayTimeAsync(voiceoverDuration, ct);
                
                // Voiceover finished, remove it
                mainMixer.RemoveMixerInput(voiceChannel.Output);
                voiceChannel.Stop();
                voiceAudio.Dispose();
                voiceAudio = null;
                
                // Update UI for the music track
                OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                {
                    Current = music,
                    Next = nextTrack,
                    TrackIndex = currentTrackIndex + 1,
                    UpcomingTracks = currentPlaylist.Skip(currentTrackIndex + 2).Take(5).ToList()
                });
                
                if (!ct.IsCancellationRequested)
                {
                    // Fade in music gradually
                    await FadeVolume(musicChannel, 0.3f, 1.0f, TimeSpan.FromSeconds(1), ct);
                    
                    // Calculate remaining time for music
                    var remainingDuration = playDuration - voiceoverDuration - TimeSpan.FromSeconds(1);
                    
                    // A crossfade is attempted only when more than 5 s of music remain, so the mix
                    // time can fit inside the remaining time.
                    if (nextTrack != null && ShouldMix(music, nextTrack) && remainingDuration > TimeSpan.FromSeconds(5))
                    {
                        // Get the mix duration for these specific categories
                        var mixDuration = GetMixDuration(music.Category, nextTrack.Category);
                        var remainingBeforeMix = remainingDuration - mixDuration;
                        
                        // Wait before starting the mix
                        if (remainingBeforeMix > TimeSpan.Zero)
                        {
                            await WaitPlayTimeAsync(remainingBeforeMix, ct);
                        }
                        
                        if (!ct.IsCancellationRequested)
                        {
                            // Start crossfade to next track
                            var nextChannel = channels[2];
                            NAudio.Wave.AudioFileReader? nextAudio = null;
                            
                            try
                            {
                                Logger.Log($"🎚️ Starting crossfade to: {nextTrack.SongName}", Logger.LogLevel.Info);
                                
                                // Update UI for the incoming track
                                OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                                {
                                    Current = nextTrack,
                                    Next = currentTrackIndex + 3 < currentPlaylist.Count ? 
                                        currentPlaylist[currentTrackIndex + 3] : null,
                                    TrackIndex = currentTrackIndex + 2,
                                    UpcomingTracks = currentPlaylist.Skip(currentTrackIndex + 3).Take(5).ToList()
                                });
                                
                                nextAudio = await LoadTrackAsync(nextTrack.Path);
                                
                                nextChannel.LoadTrack(nextAudio.ToSampleProvider());
                                nextChannel.SetVolume(0);
                                mainMixer.AddMixerInput(nextChannel.Output);
                                
                                // Perform the crossfade
                                await PerformCrossfade(musicChannel, nextChannel, mixDuration, ct);
                                
                                // The incoming track is now at full volume, outgoing is at 0
                                // Remove the outgoing channel
                                mainMixer.RemoveMixerInput(musicChannel.Output);
                                musicChannel.Stop();
                                musicAudio.Dispose();
                                // Null marks the music as already cleaned up, so the check after
                                // the branch does not remove it from the mixer again.
                                musicAudio = null; // Set to null so the cleanup below doesn't try to dispose again
                                
                                // Let the next track play for its duration
                                var nextPlayDuration = GetPlayDuration(nextTrack, nextAudio.TotalTime);
                                
                                if (nextPlayDuration > TimeSpan.Zero && !ct.IsCancellationRequested)
                                {
                                    await WaitPlayTimeAsync(nextPlayDuration, ct);
                                }
                                
                                // Clean up the next track
                                mainMixer.RemoveMixerInput(nextChannel.Output);
                                nextChannel.Stop();
                                nextAudio?.Dispose();
                                
                                // Skip the track we just mixed to
                                lock (_stateLock)
                                {
                                    // Plus 1 here and plus 2 in the main loop skip all three
                                    // entries that were played.
                                    currentTrackIndex++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log($"Error in crossfade: {ex.Message}", Logger.LogLevel.Error);
                                nextAudio?.Dispose();
                                
                                // If crossfade fails, just finish normally: after the wait above,
                                // only the mix time is left of the music
                                var musicLeft = remainingBeforeMix > TimeSpan.Zero ? mixDuration : remainingDuration;
                                if (musicLeft > TimeSpan.Zero && !ct.IsCancellationRequested)
                                {
                                    await WaitPlayTimeAsync(musicLeft, ct);
                                }
                            }
                        }
                    }
                    else
                    {
                        // No mixing needed, just finish playing
                        if (remainingDuration > TimeSpan.Zero && !ct.IsCancellationRequested)
                        {
                            await WaitPlayTimeAsync(remainingDuration, ct);
                        }
                        
                        // Fade out if needed
                        var fadeOutDuration = GetFadeOutDuration(music.Category);
                        if (fadeOutDuration > TimeSpan.Zero && ShouldFadeOut(music.Category) && !ct.IsCancellationRequested)
                        {
                            await FadeVolume(musicChannel, 1.0f, 0, fadeOutDuration, ct);
                        }
                    }
                }
                
                // Clean up music if still playing
                if (musicAudio != null)
                {
                    mainMixer.RemoveMixerInput(musicChannel.Output);
                    musicChannel.Stop();
                    musicAudio.Dispose();
                }
                
                Logger.Log("Voiceover integration completed", Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Voiceover integration error: {ex.Message}", Logger.LogLevel.Error);
                
                // Clean up on error
                try
                {
                    voiceAudio?.Dispose();
                    musicAudio?.Dispose();
                    
                    // Clean up channels
                    foreach (var ch in channels)
                    {
                        if (ch.IsActive)
                        {
                            mainMixer.RemoveMixerInput(ch.Output);
                            ch.Stop();
                        }
                    }
                }
                catch { }
                
                // Try to play them normally as fallback
                await PlayTrack(voiceover, ct);
                await PlayTrack(music, ct);
            }
        }

        /// <summary>
        /// Music with the voice over its outro. The music is ducked to 0.3 while the voice plays.
        /// When the entry after the voice is music, it is brought in under the tail of the voice on
        /// channel 2.
        /// </summary>
        private async Task PlayMusicWithVoiceover(PlaylistEntry music, PlaylistEntry voiceover, CancellationToken ct)
        {
            NAudio.Wave.AudioFileReader? musicAudio = null;
            NAudio.Wave.AudioFileReader? voiceAudio = null;
            NAudio.Wave.AudioFileReader? nextAudio = null;
            bool voiceStarted = false;
            
            try
            {
                if (ct.IsCancellationRequested)
                    return;

                Logger.Log($"🎙️ Playing music: {music.SongName} with voiceover '{voiceover.SongName}' over outro", Logger.LogLevel.Info);

                // Load both tracks
                musicAudio = await LoadTrackAsync(music.Path);
                voiceAudio = await LoadTrackAsync(voiceover.Path);
                
                // Get the next track for potential integration
                PlaylistEntry nextTrack = null;
                lock (_stateLock)
                {
                    if (currentTrackIndex + 2 < currentPlaylist.Count)
                    {
                        nextTrack = currentPlaylist[currentTrackIndex + 2];
                    }
                }

                var musicChannel = channels[0];
                var voiceChannel = channels[1];
                
                // Play music with intro fade if needed
                musicChannel.LoadTrack(musicAudio.ToSampleProvider());
                
                if (ShouldFadeIn(music.Category))
                {
                    musicChannel.SetVolume(0);
                    mainMixer.AddMixerInput(musicChannel.Output);
                    await FadeVolume(musicChannel, 0, 1.0f, TimeSpan.FromMilliseconds(300), ct);
                }
                else
                {
                    musicChannel.SetVolume(1.0f);
                    mainMixer.AddMixerInput(musicChannel.Output);
                }
                
                // Get durations
                var musicTotalDuration = musicAudio.TotalTime;
                var musicPlayDuration = GetPlayDuration(music, musicTotalDuration);
                var voiceTotal = voiceAudio.TotalTime;
                
                // Overlap: start the voice up to 10s before the music ends
                var overlap = TimeSpan.FromSeconds(Math.Min(10, voiceTotal.TotalSeconds));
                
                // Calculate when to start the voiceover
                var waitBeforeVoiceover = musicPlayDuration - overlap;
                
                // Don't go negative
                if (waitBeforeVoiceover < TimeSpan.Zero)
                {
                    waitBeforeVoiceover = TimeSpan.Zero;
                    overlap = musicPlayDuration;
                }
                
                Logger.Log($"Music duration: {musicPlayDuration:mm\\:ss}, Voiceover starts at: {waitBeforeVoiceover:mm\\:ss}, Overlap: {overlap:mm\\:ss}", Logger.LogLevel.Info);
                
                // Wait until it's time to start the voiceover
                if (waitBeforeVoiceover > TimeSpan.Zero && !ct.IsCancellationRequested)
                {
                    await WaitPlayTimeAsync(waitBeforeVoiceover, ct);
                }
                
                if (ct.IsCancellationRequested)
                    return;
                
                // Duck music volume when voiceover starts
                await FadeVolume(musicChannel, 1.0f, 0.3f, TimeSpan.FromSeconds(1), ct);
                
                // Start voiceover
                voiceChannel.LoadTrack(voiceAudio.ToSampleProvider());
                voiceChannel.SetVolume(1.2f); // Normal voiceover volume
                mainMixer.AddMixerInput(voiceChannel.Output);
                voiceStarted = true;
                
                // Update UI for voiceover
                OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                {
                    Current = voiceover,
                    Next = nextTrack,
                    TrackIndex = currentTrackIndex + 1,
                    UpcomingTracks = currentPlaylist.Skip(currentTrackIndex + 2).Take(5).ToList()
                });
                
                // Play the overlap
                if (overlap > TimeSpan.Zero && !ct.IsCancellationRequested)
                {
                    await WaitPlayTimeAsync(overlap, ct);
                }
                
                // Overlap is done, stop the music outro
                mainMixer.RemoveMixerInput(musicChannel.Output);
                musicChannel.Stop();
                musicAudio.Dispose();
                musicAudio = null;
                
                // Voiceover continues for its remaining duration
                var remainingVoiceTime = voiceTotal - overlap;
                bool integratedNext = false;
                
                // Try to play the next track immediately under the remaining voice
                if (nextTrack != null && IsMusicCategory(nextTrack.Category) && ShouldMix(voiceover, nextTrack))
                {
                    // Mix the next music in under the end of the voice
                    var mixBeforeVoiceEnd = GetMixDuration(voiceover.Category, nextTrack.Category);
                    // The next track is brought in only when the voice tail is at least as long as
                    // the mix. With 15 s left and a 4 s V into M mix, it starts 11 s later.
                    if (mixBeforeVoiceEnd > TimeSpan.Zero && remainingVoiceTime >= mixBeforeVoiceEnd)
                    {
                        nextAudio = await LoadTrackAsync(nextTrack.Path);
                        var nextPlayDuration = GetPlayDuration(nextTrack, nextAudio.TotalTime);
                        
                        // Wait until the right moment to start the mix
                        if (remainingVoiceTime - mixBeforeVoiceEnd > TimeSpan.Zero)
                        {
                            await WaitPlayTimeAsync(remainingVoiceTime - mixBeforeVoiceEnd, ct);
                        }
                        
                        if (ct.IsCancellationRequested)
                            return;
                        
                        // Update UI showing the incoming track
                        OnTrackChanged?.Invoke(this, new NowPlayingEventArgs
                        {
                            Current = nextTrack,
                            Next = currentTrackIndex + 3 < currentPlaylist.Count ? 
                                currentPlaylist[currentTrackIndex + 3] : null,
                            TrackIndex = currentTrackIndex + 2,
                            UpcomingTracks = currentPlaylist.Skip(currentTrackIndex + 3).Take(5).ToList()
                        });

                        // Start next track under the remaining voice
                        var nextChannel = channels[2];
                        nextChannel.LoadTrack(nextAudio.ToSampleProvider());
                        // The next track starts at 0.3, the same ducked level the music used, so
                        // the voice stays on top.
                        nextChannel.SetVolume(0.3f); // Start low for mix under voice
                        mainMixer.AddMixerInput(nextChannel.Output);
                        
                        // Mix for the configured amount
                        await WaitPlayTimeAsync(mixBeforeVoiceEnd, ct);
                        
                        // Now remove voice and bring next track up
                        mainMixer.RemoveMixerInput(voiceChannel.Output);
                        voiceChannel.Stop();
                        voiceAudio.Dispose();
                        voiceAudio = null;
                        
                        // Fade up to full volume
                        await FadeVolume(nextChannel, 0.3f, 1.0f, TimeSpan.FromSeconds(1), ct);
                        
                        // Play the rest of the next track
                        var nextRemainingTime = nextPlayDuration - mixBeforeVoiceEnd;
                        if (nextRemainingTime < TimeSpan.Zero)
                            nextRemainingTime = TimeSpan.Zero;
                        if (nextRemainingTime > TimeSpan.Zero && !ct.IsCancellationRequested)
                        {
                            await WaitPlayTimeAsync(nextRemainingTime, ct);
                        }
                        
                        // Fade out next track if needed
                        var nextFadeOutDuration = GetFadeOutDuration(nextTrack.Category);
                        if (nextFadeOutDuration > TimeSpan.Zero && ShouldFadeOut(nextTrack.Category) && !ct.IsCancellationRequested)
                        {
                            await FadeVolume(nextChannel, 1.0f, 0, nextFadeOutDuration, ct);
                        }
                        
                        // Clean up next track
                        mainMixer.RemoveMixerInput(nextChannel.Output);
                        nextChannel.Stop();
                        nextAudio.Dispose();
                        nextAudio = null;
                        
                        // Tells the code below that the voice is already disposed and that the
                        // index must skip the next track.
                        integratedNext = true;
                        Logger.Log("Integrated next track under voice tail", Logger.LogLevel.Info);
                    }
                }
                
                // If we didn't integrate the next track, play the rest of the voiceover normally
                if (!integratedNext)
                {
                    if (remainingVoiceTime > TimeSpan.Zero && !ct.IsCancellationRequested)
                    {
                        await WaitPlayTimeAsync(remainingVoiceTime, ct);
                    }
                    
                    // Clean up voiceover
                    mainMixer.RemoveMixerInput(voiceChannel.Output);
                    voiceChannel.Stop();
                    voiceAudio.Dispose();
                    voiceAudio = null;
                }
                else
                {
                    // We've integrated the next track, skip it in the main loop
                    lock (_stateLock)
                    {
                        currentTrackIndex++; // This will skip the next track since we've already played it
                    }
                }
                
                Logger.Log("Music with voiceover over outro completed", Logger.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log($"Music with voiceover error: {ex.Message}", Logger.LogLevel.Error);
                
                // Clean up on error
                try
                {
                    musicAudio?.Dispose();
                    voiceAudio?.Dispose();
                    nextAudio?.Dispose();
                    
                    // Clean up channels
                    foreach (var ch in channels)
                    {
                        if (ch.IsActive)
                        {
                            mainMixer.RemoveMixerInput(ch.Output);
                            ch.Stop();
                        }
                    }
                }
                catch { }
                
                // Try to play them normally as fallback, unless the voice has started: by then
                // both were heard
                if (!voiceStarted)
                {
                    await PlayTrack(music, ct);
                    await PlayTrack(voiceover, ct);
                }
            }
        }

        /// <summary>
        /// Moves the gain in a straight line over 21 steps. For 300 ms each step waits 15 ms, about
        /// 315 ms in all. On cancellation the gain stays where it was.
        /// </summary>
        private async Task FadeVolume(
            ChannelStrip channel,
            float fromVolume, 
            float toVolume, 
            TimeSpan duration, 
            CancellationToken ct)
        {
            // The step delay is rounded down to whole milliseconds. Under 20 ms in total gives
            // steps of 0 ms, so the fade is near instant.
            int stepDelay = (int)(duration.TotalMilliseconds / 20);
            float volumeStep = (toVolume - fromVolume) / 20f;
            
            for (int i = 0; i <= 20 && !ct.IsCancellationRequested; i++)
            {
                float currentVolume = fromVolume + (volumeStep * i);
                channel.SetVolume(currentVolume);
                await WaitPlayTimeAsync(TimeSpan.FromMilliseconds(stepDelay), ct);
            }
        }

        /// <summary>
        /// Waits for the given time of play. Time that the device spends paused does not count, so
        /// entries and fades carry on where they were once playback resumes.
        /// </summary>
        private async Task WaitPlayTimeAsync(TimeSpan playTime, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            var played = TimeSpan.Zero;
            while (played < playTime)
            {
                var lap = clock.Elapsed;
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min((playTime - played).TotalMilliseconds, 100)), ct);
                if (outputDevice.PlaybackState != PlaybackState.Paused)
                    played += clock.Elapsed - lap;
            }
        }

        /// <summary>
        /// Returns up to count entries after the current index, read under the lock. It returns an
        /// empty list at the end of the playlist.
        /// </summary>
        private List<PlaylistEntry> GetUpcomingTracks(int count)
        {
            lock (_stateLock)
            {
                var upcoming = new List<PlaylistEntry>();
                for (int i = currentTrackIndex + 1; i < currentPlaylist.Count && upcoming.Count < count; i++)
                {
                    upcoming.Add(currentPlaylist[i]);
                }
                
                // Log upcoming predictions for debugging
                if (upcoming.Any())
                {
                    Logger.Log($"Upcoming tracks: {string.Join(", ", upcoming.Select(t => t.SongName).Take(3))}", Logger.LogLevel.Info);
                }
                
                return upcoming;
            }
        }

        /// <summary>
        /// Inject a fixed timing item (will break into current stream)
        /// </summary>
        public async Task InjectFixedItem(PlaylistEntry fixedItem)
        {
            // Waits only for another break, so a running playlist goes on under this one.
            await _breakSemaphore.WaitAsync();
            NAudio.Wave.AudioFileReader? audio = null;
            try
            {
                Logger.Log($"📢 Breaking in with: {fixedItem.SongName}", Logger.LogLevel.Info);
                
                // Lower current volume for mix
                const float duckedLevel = 0.3f;
                masterVolume.Volume = duckedLevel;
                
                // Play on a priority channel of its own, so the break takes no channel that the
                // playlist is using
                var priorityChannel = new ChannelStrip("Break", mainMixer.WaveFormat, true);
                audio = await LoadTrackAsync(fixedItem.Path);
                
                // The break's own gain makes up for the lowered master stage, so only the
                // playlist is ducked
                priorityChannel.LoadTrack(new VolumeSampleProvider(audio.ToSampleProvider()) { Volume = MasterVolume / duckedLevel });
                priorityChannel.SetVolume(1.5f); // Extra volume for breaks
                
                mainMixer.AddMixerInput(priorityChannel.Output);
                
                // Wait for it to finish
                await WaitPlayTimeAsync(audio.TotalTime, CancellationToken.None);
                
                // Clean up
                mainMixer.RemoveMixerInput(priorityChannel.Output);
                priorityChannel.Stop();
            }
            finally
            {
                // Also when the file cannot be read
                audio?.Dispose();
                
                // Restore volume
                masterVolume.Volume = MasterVolume;
                _breakSemaphore.Release();
            }
        }

        public void SetVolume(float volume)
        {
            // The level is clamped to the range 0 to 1. For example, 1.4 becomes 1 and −0.2
            // becomes 0.
            MasterVolume = Math.Max(0, Math.Min(1, volume)); // Clamp 0-1
            masterVolume.Volume = MasterVolume;
            Logger.Log($"Volume: {MasterVolume:P0}", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Cancels the running playlist and stops the device. Channels are stopped but stay as
        /// mixer inputs until the playlist code removes them.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
            outputDevice?.Stop();
            
            foreach (var channel in channels)
            {
                channel.Stop();
            }
        }

        public void Pause()
        {
            // Pausing stops the device; WaitPlayTimeAsync holds the entries and fades while it is
            // paused.
            outputDevice?.Pause();
        }

        public void Resume()
        {
            outputDevice?.Play();
        }

        /// <summary>
        /// Safe to call more than once. Stop runs first, so cancellation reaches the playlist
        /// before the token source is disposed.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                Stop();
                
                _cancellationTokenSource?.Dispose();
                _playbackSemaphore?.Dispose();
                
                outputDevice?.Dispose();
            }
        }
    }
}
