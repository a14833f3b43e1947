// Stand-in for NAudio's MediaFoundationResampler (NAudio.Wave), which needs Windows Media
// Foundation: it turns its source into the requested channel count and sample rate with NAudio.Core's
// mono/stereo sample providers and its managed WdlResamplingSampleProvider.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider output;

        public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
        {
            ISampleProvider samples = sourceProvider.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1 && outputFormat.Channels == 2)
                samples = new MonoToStereoSampleProvider(samples);
            else if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1)
                samples = new StereoToMonoSampleProvider(samples);
            if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
            output = samples.ToWaveProvider();
        }

        public WaveFormat WaveFormat => output.WaveFormat;

        public int Read(byte[] buffer, int offset, int count) => output.Read(buffer, offset, count);

        /// <summary>The managed providers hold nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
