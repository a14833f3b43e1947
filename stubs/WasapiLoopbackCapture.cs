// Stand-in for NAudio's WasapiLoopbackCapture (NAudio.Wave), the loopback of the sound card: between
// StartRecording and StopRecording it raises DataAvailable with each block that the stand-in card
// (DirectSoundOut) plays.
namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IWaveIn
    {
        private bool recording;

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        /// <summary>The format that the card plays: the AudioManager's IEEE float, 44.1 kHz, stereo.</summary>
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        public void StartRecording()
        {
            if (recording)
                return;
            recording = true;
            DirectSoundOut.BlockPlayed += OnBlockPlayed;
        }

        public void StopRecording()
        {
            if (!recording)
                return;
            recording = false;
            DirectSoundOut.BlockPlayed -= OnBlockPlayed;
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => StopRecording();

        private void OnBlockPlayed(byte[] block, int bytes)
        {
            DataAvailable?.Invoke(this, new WaveInEventArgs(block, bytes));
        }
    }
}
