// Stand-in for NAudio's DirectSoundOut (NAudio.Wave), the sound card: this machine has none. Play
// starts a background thread that reads the provider given to Init in blocks of the latency given
// to the constructor, paced by the clock in real time, hands each block to the loopback capture
// (WasapiLoopbackCapture) and drops it.
using System.Diagnostics;

namespace NAudio.Wave
{
    public class DirectSoundOut : IWavePlayer
    {
        /// <summary>Raised on the card's thread with each block that it plays.</summary>
        internal static event Action<byte[], int>? BlockPlayed;

        private readonly int latencyMilliseconds;
        private readonly object stateLock = new();
        private IWaveProvider? source;
        private Thread? playThread;
        private volatile PlaybackState playbackState = PlaybackState.Stopped;

        public DirectSoundOut(int latency)
        {
            latencyMilliseconds = latency;
        }

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public PlaybackState PlaybackState => playbackState;

        public float Volume { get; set; } = 1f;

        public WaveFormat OutputWaveFormat => source!.WaveFormat;

        public void Init(IWaveProvider waveProvider)
        {
            source = waveProvider;
        }

        public void Play()
        {
            lock (stateLock)
            {
                if (playbackState == PlaybackState.Playing)
                    return;
                playThread?.Join();
                playbackState = PlaybackState.Playing;
                playThread = new Thread(PlayLoop) { IsBackground = true, Name = "Sound card" };
                playThread.Start();
            }
        }

        public void Pause() => Halt(PlaybackState.Paused);

        public void Stop()
        {
            if (Halt(PlaybackState.Stopped))
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => Stop();

        /// <summary>Ends the reading thread; false when the card was already stopped.</summary>
        private bool Halt(PlaybackState newState)
        {
            lock (stateLock)
            {
                if (playbackState == PlaybackState.Stopped)
                    return false;
                playbackState = newState;
                if (Thread.CurrentThread != playThread)
                    playThread?.Join();
                return true;
            }
        }

        private void PlayLoop()
        {
            var provider = source!;
            int blockBytes = provider.WaveFormat.ConvertLatencyToByteSize(latencyMilliseconds);
            var block = new byte[blockBytes];
            var clock = Stopwatch.StartNew();
            long bytesPlayed = 0;
            while (playbackState == PlaybackState.Playing)
            {
                int read = provider.Read(block, 0, blockBytes);
                BlockPlayed?.Invoke(block, read);
                bytesPlayed += blockBytes;
                long due = bytesPlayed * 1000 / provider.WaveFormat.AverageBytesPerSecond;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
        }
    }
}
