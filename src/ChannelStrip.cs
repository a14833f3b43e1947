/*
 * Each channel is a mixer fed by one source at a time, followed by a gain stage whose output is
 * what callers read. Until a track is loaded, and again after Stop, the mixer holds a silence
 * source, so reads still return zeroed buffers of the full requested length. LoadTrack replaces
 * whatever input was there with the new source. When the source's sample rate or channel count
 * differs from the channel format, it first goes through a Media Foundation resampler, which is
 * disposed on the next load or stop.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MitaDor
{
    public class ChannelStrip
    {
        private readonly MixingSampleProvider channelMixer;
        private readonly VolumeSampleProvider volumeControl;
        private readonly SilenceProvider silence;
        private ISampleProvider currentSource;
        private MediaFoundationResampler resampler;

        public string Name { get; }
        public bool IsActive { get; private set; }
        public bool IsPriority { get; }
        public ISampleProvider Output => volumeControl;

        public ChannelStrip(string name, WaveFormat format, bool isPriority = false)
        {
            Name = name;
            IsPriority = isPriority;

            silence = new SilenceProvider(format);
            // ReadFully makes the mixer return the full requested count even when an input ends,
            // padding with zeros, so the output never reports end of stream.
            channelMixer = new MixingSampleProvider(format) { ReadFully = true };
            channelMixer.AddMixerInput(silence);

            volumeControl = new VolumeSampleProvider(channelMixer)
            {
                Volume = 1.0f
            };
        }

        public void LoadTrack(ISampleProvider source)
        {
            // This also removes the silence input, so afterwards the mixer holds only the new
            // track.
            channelMixer.RemoveAllMixerInputs();
            // The resampler of the track before is released with it.
            resampler?.Dispose();
            resampler = null;

            if (source.WaveFormat.SampleRate != channelMixer.WaveFormat.SampleRate ||
                source.WaveFormat.Channels != channelMixer.WaveFormat.Channels)
            {
                Logger.Log($"Resampling {Name} from {source.WaveFormat.SampleRate}Hz/{source.WaveFormat.Channels}ch to {channelMixer.WaveFormat.SampleRate}Hz/{channelMixer.WaveFormat.Channels}ch", Logger.LogLevel.Info);
                // The source is turned back into a wave provider because the resampler works on
                // those, with the mixer format as its target. For example, a 48000 Hz stereo track
                // is converted into a 44100 Hz stereo mixer format.
                resampler = new MediaFoundationResampler(source.ToWaveProvider(), channelMixer.WaveFormat);
                currentSource = resampler.ToSampleProvider();
            }
            else
            {
                currentSource = source;
            }

            channelMixer.AddMixerInput(currentSource);
            IsActive = true;
        }

        public void SetVolume(float volume)
        {
            // The volume is clamped to 0..2, so 2.5 becomes 2 and -1 becomes 0; values above 1
            // amplify.
            volumeControl.Volume = Math.Max(0f, Math.Min(2f, volume));
        }

        public void Stop()
        {
            channelMixer.RemoveAllMixerInputs();
            channelMixer.AddMixerInput(silence);
            resampler?.Dispose();
            resampler = null;
            currentSource = null;
            IsActive = false;
        }
    }

    public class SilenceProvider : ISampleProvider
    {
        public WaveFormat WaveFormat { get; }

        public SilenceProvider(WaveFormat format)
        {
            WaveFormat = format;
        }

        /// <summary>
        /// Zeroes exactly the requested span and reports it all as read, so this source never ends.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
    }
}
