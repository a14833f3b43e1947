// Stand-in for NAudio.Lame's LameMP3FileWriter, which is not served here: a write-only Stream that
// takes IEEE float PCM in the WaveFormat given and writes it as MP3 at the bitrate given to the
// output stream, encoded by Debian's LAME library (package libmp3lame0) through P/Invoke.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private const string Lame = "libmp3lame.so.0";

        private readonly Stream outStream;
        private readonly int channels;
        private byte[] pending = [];
        private IntPtr lame;
        private byte[] mp3Buffer = new byte[8192];

        /// <summary>
        /// The id3 argument is ignored in this stub, unlike NAudio.Lame, which writes the ID3 tag
        /// data it is given into the MP3.
        /// </summary>
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate, object? id3)
        {
            // Only IEEE float input is accepted in this stub, while NAudio.Lame also encodes
            // 16-bit PCM.
            if (format.Encoding != WaveFormatEncoding.IeeeFloat)
                throw new ArgumentException("Only IEEE float PCM is encoded", nameof(format));
            this.outStream = outStream;
            channels = format.Channels;
            lame = lame_init();
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, channels);
            lame_set_brate(lame, bitRate);
            // A stream cannot be rewound to fill in a VBR/Info header frame.
            lame_set_bWriteVbrTag(lame, 0);
            if (lame_init_params(lame) < 0)
            {
                lame_close(lame);
                throw new ArgumentException("LAME refused the format or bitrate");
            }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Samples are 4-byte floats; bytes after the last whole frame wait for the next write.
            var bytes = new byte[pending.Length + count];
            pending.CopyTo(bytes, 0);
            Array.Copy(buffer, offset, bytes, pending.Length, count);
            int usable = bytes.Length - bytes.Length % (4 * channels);
            pending = bytes[usable..];
            if (usable == 0)
                return;

            var samples = new float[usable / 4];
            Buffer.BlockCopy(bytes, 0, samples, 0, usable);
            int frames = samples.Length / channels;
            int needed = frames * 5 / 4 + 7200;
            if (mp3Buffer.Length < needed)
                mp3Buffer = new byte[needed];
            int encoded = channels == 1
                ? lame_encode_buffer_ieee_float(lame, samples, samples, frames, mp3Buffer, mp3Buffer.Length)
                : lame_encode_buffer_interleaved_ieee_float(lame, samples, frames, mp3Buffer, mp3Buffer.Length);
            if (encoded < 0)
                throw new IOException($"LAME encoding failed ({encoded})");
            outStream.Write(mp3Buffer, 0, encoded);
        }

        public override void Flush() => outStream.Flush();

        protected override void Dispose(bool disposing)
        {
            if (lame != IntPtr.Zero)
            {
                try
                {
                    int encoded = lame_encode_flush(lame, mp3Buffer, mp3Buffer.Length);
                    if (encoded > 0)
                        outStream.Write(mp3Buffer, 0, encoded);
                    outStream.Flush();
                }
                finally
                {
                    lame_close(lame);
                    lame = IntPtr.Zero;
                }
            }
            base.Dispose(disposing);
        }

        [DllImport(Lame)] private static extern IntPtr lame_init();
        [DllImport(Lame)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lame)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lame)] private static extern int lame_set_brate(IntPtr gfp, int bitRate);
        [DllImport(Lame)] private static extern int lame_set_bWriteVbrTag(IntPtr gfp, int write);
        [DllImport(Lame)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float[] pcm, int frames, byte[] mp3Buffer, int mp3BufferSize);
        [DllImport(Lame)] private static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right, int frames, byte[] mp3Buffer, int mp3BufferSize);
        [DllImport(Lame)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3Buffer, int mp3BufferSize);
        [DllImport(Lame)] private static extern int lame_close(IntPtr gfp);
    }
}
