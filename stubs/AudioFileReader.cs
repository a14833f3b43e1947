// Stand-in for NAudio's AudioFileReader (NAudio.Wave), which NAudio.Core does not hold: it opens an
// MP3 file and decodes it with NLayer's managed MpegFile into IEEE float samples at the file's own
// sample rate and channel count.
using NLayer;

namespace NAudio.Wave
{
    public class AudioFileReader : WaveStream, ISampleProvider
    {
        private readonly MpegFile mpegFile;
        private readonly WaveFormat waveFormat;
        private readonly long length;

        public AudioFileReader(string fileName)
        {
            // NLayer throws for a file that is not MPEG audio.
            mpegFile = new MpegFile(fileName);
            try
            {
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpegFile.SampleRate, mpegFile.Channels);
                // Length counts the bytes of float samples of the whole file, so TotalTime is true.
                length = mpegFile.Length;
            }
            catch
            {
                mpegFile.Dispose();
                throw;
            }
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => length;

        public override long Position
        {
            get => mpegFile.Position;
            set => mpegFile.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => mpegFile.ReadSamples(buffer, offset, count);

        public int Read(float[] buffer, int offset, int count) => mpegFile.ReadSamples(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mpegFile.Dispose();
            base.Dispose(disposing);
        }
    }
}
