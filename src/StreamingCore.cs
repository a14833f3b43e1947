/*
 * Sends the machine's audio output to an Icecast server as a live MP3 source and posts now-playing
 * data to a web API. StreamManager.ConnectAsync opens a TCP socket, sends a SOURCE request with
 * Basic credentials and station headers, and checks for a 200 reply. It then hands the socket to a
 * StreamingService, which captures loopback audio, encodes it with LAME and writes the MP3 bytes
 * straight into the socket. Failures inside StreamingService wait a growing delay and then raise
 * OnStreamingError, which StreamManager answers by tearing down and reconnecting.
 * MaintainConnectionAsync polls the same state every ten seconds, and the two share reconnectLock
 * so only one of them reconnects at a time.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net.Http;
using NAudio.Wave;
using NAudio.Lame;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace MitaDor
{
    public class StreamConfiguration
    {
        /// <summary>
        /// Used both as the TCP host in ConnectAsync and as the ice-url header, so it has to be a
        /// host name or address that TcpClient can resolve.
        /// </summary>
        public string ServerUrl { get; set; }      // Icecast host
        public int Port { get; set; }               // Icecast port
        public string Mount { get; set; }           // Mount point
        public string Username { get; set; }        // Source username
        public string Password { get; set; }        // Source password
        /// <summary>
        /// Passed unchanged to the LAME encoder and announced in ice-audio-info.
        /// </summary>
        public int Bitrate { get; set; }            // Stream bitrate
        public string StationName { get; set; }     // Station name
        public string StationDescription { get; set; }
        /// <summary>
        /// Combined with ApiDomain into the HTTPS now-playing endpoint in SendNowPlayingAsync.
        /// </summary>
        public string StationId { get; set; }       // Station ID for the now-playing API
        public string ApiDomain { get; set; }       // Now-playing API domain
    }
    public class StreamManager : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// These four are created in ConnectAsync and set back to null in DisconnectAsync;
        /// IsConnected and IsStreaming read them to judge the link.
        /// </summary>
        private TcpClient client;
        private NetworkStream networkStream;
        private StreamingService streamingService;
        private IWaveIn waveIn;
        private readonly StreamConfiguration config;
        /// <summary>
        /// Held by DisconnectAsync while it releases the four connection fields.
        /// </summary>
        private readonly object lockObj = new object();
        /// <summary>
        /// One client for the manager's lifetime, disposed in Dispose. A post that takes longer
        /// than ten seconds is cancelled and lands in SendNowPlayingAsync's catch.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Held by HandleStreamingError and by MaintainConnectionAsync while they reconnect, so
        /// only one of them disconnects and connects at a time.
        /// </summary>
        private readonly SemaphoreSlim reconnectLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Makes Dispose run its teardown once.
        /// </summary>
        private bool isDisposed;

        #endregion

        #region Properties

        /// <summary>
        /// TcpClient.Connected reflects the last socket operation, so a dropped peer can still read
        /// as connected until a write fails.
        /// </summary>
        public bool IsConnected => client != null && client.Connected;
        /// <summary>
        /// True from the moment ConnectAsync builds the service until DisconnectAsync clears it,
        /// even if the encoder has failed in between.
        /// </summary>
        public bool IsStreaming => streamingService != null && waveIn != null;

        #endregion

        #region Events

        /// <summary>
        /// Raised for connect, disconnect and reconnect steps, on whichever thread runs those
        /// steps.
        /// </summary>
        public event EventHandler<StreamEventArgs> OnStreamEvent;

        #endregion

        public StreamManager(StreamConfiguration configuration)
        {
            config = configuration;
            httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            Logger.Log("StreamManager initialized.", Logger.LogLevel.Info);
        }

        /// <summary>
        /// Returns false instead of throwing. On any failure it calls DisconnectAsync, so a
        /// half-built connection such as an open socket whose source was refused is closed and a
        /// Disconnected event follows. The steps keep a fixed order (socket, source request, server
        /// reply, then capture and encoding) because audio may only be sent after the server
        /// accepts the request.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                Logger.Log($"Attempting to connect to streaming server {config.ServerUrl}:{config.Port}...", Logger.LogLevel.Info);

                // Create TCP client connection
                client = new TcpClient();
                await client.ConnectAsync(config.ServerUrl, config.Port);
                networkStream = client.GetStream();

                // Send authentication & metadata
                // Basic auth takes base64 of "user:pass"; for example "source:abc" becomes
                // "c291cmNlOmFiYw==".
                string authHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.Username}:{config.Password}"));

                // Create Icecast source header with station metadata
                string requestString = CreateRequestString(authHeader);
                // ASCII encoding turns any non-ASCII character in the station name or description
                // into '?'.
                byte[] logonBytes = Encoding.ASCII.GetBytes(requestString);
                await networkStream.WriteAsync(logonBytes, 0, logonBytes.Length);
                // The server answers before it takes audio; anything but 200 (a wrong password, a
                // mount in use) refuses the source.
                var reply = new byte[256];
                // The read gives up after 5 seconds; the cancellation exception it throws is
                // caught below and the attempt fails. The status line is taken from this one read
                // of at most 256 bytes.
                int replyLength = await networkStream.ReadAsync(reply, new CancellationTokenSource(5000).Token);
                string status = Encoding.ASCII.GetString(reply, 0, replyLength).Split('\r')[0];
                // For a reply like "HTTP/1.0 200 OK" the second space-separated word is "200". An
                // empty reply has no second word and counts as refused.
                if (status.Split(' ').ElementAtOrDefault(1) != "200")
                    throw new IOException($"Server refused the source: {status}");

                // Start the streaming infrastructure with the configured bitrate
                waveIn = new WasapiLoopbackCapture();
                // WasapiLoopbackCapture records what the default output device plays. The error
                // handler is attached before StartStreaming, so an error during start already
                // reaches HandleStreamingError.
                streamingService = new StreamingService(waveIn, networkStream, config.Bitrate);
                streamingService.OnStreamingError += HandleStreamingError;
                streamingService.StartStreaming();

                OnStreamEvent?.Invoke(this, new StreamEventArgs
                {
                    Type = StreamEventType.Connected,
                    Message = $"Connected to streaming server"
                });

                Logger.Log($"✅ Connection established and streaming started.", Logger.LogLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"❌ Connection error: {ex.Message}", Logger.LogLevel.Error);
                await DisconnectAsync();
                return false;
            }
        }

        /// <summary>
        /// Builds the Icecast SOURCE request. The empty line at the end closes the header block,
        /// after which the server sends its reply; channels and sample rate in ice-audio-info are
        /// fixed text.
        /// </summary>
        private string CreateRequestString(string authHeader)
        {
            // Content type is fixed to MP3
            string contentType = "audio/mpeg";

            return $"SOURCE /{config.Mount} ICE/1.0\r\n" +
                   $"Authorization: Basic {authHeader}\r\n" +
                   $"Content-Type: {contentType}\r\n" +
                   $"ice-name: {config.StationName}\r\n" +
                   $"ice-url: {config.ServerUrl}\r\n" +
                   $"ice-genre: Various\r\n" +
                   $"ice-description: {config.StationDescription}\r\n" +
                   $"ice-audio-info: channels=2;samplerate=44100;bitrate={config.Bitrate}\r\n" +
                   $"\r\n";
        }

        /// <summary>
        /// Handler for StreamingService.OnStreamingError, awaited by the service's
        /// TriggerReconnect. WaitAsync(0) tries the lock without waiting, so when the lock is busy
        /// this error is dropped, not queued.
        /// </summary>
        private async Task HandleStreamingError()
        {
            // A reconnect that MaintainConnectionAsync is making already is left to it.
            if (!await reconnectLock.WaitAsync(0))
                return;
            try
            {
                Logger.Log("Streaming error detected, attempting reconnection...", Logger.LogLevel.Info);
                OnStreamEvent?.Invoke(this, new StreamEventArgs
                {
                    Type = StreamEventType.Reconnecting,
                    Message = "Streaming error, reconnecting..."
                });

                // Teardown also unsubscribes this handler from the failing service, so that
                // service cannot call it again; then it waits 5 s before a single attempt.
                await DisconnectAsync();
                await Task.Delay(5000);

                // If this one attempt fails, no further event is raised here; the next try is left
                // to MaintainConnectionAsync's poll, if that loop is running.
                if (await ConnectAsync())
                {
                    OnStreamEvent?.Invoke(this, new StreamEventArgs
                    {
                        Type = StreamEventType.Reconnected,
                        Message = "Reconnected successfully"
                    });
                }
            }
            finally
            {
                // Released in finally so the lock is freed for MaintainConnectionAsync even if an
                // exception escapes.
                reconnectLock.Release();
            }
        }

        /// <summary>
        /// Each field is checked for null, so a call with nothing open only raises the Disconnected
        /// event. The work runs synchronously; the await at the end only completes the async
        /// signature.
        /// </summary>
        public async Task DisconnectAsync()
        {
            Logger.Log("Disconnecting streaming...", Logger.LogLevel.Info);

            lock (lockObj)
            {
                // A service that is let go can no longer call for a reconnect.
                if (streamingService != null)
                    streamingService.OnStreamingError -= HandleStreamingError;
                // The service is stopped before the socket closes, so its final MP3 flush can
                // still reach the server.
                streamingService?.StopStreaming();
                streamingService = null;

                if (waveIn != null)
                {
                    // Close errors are swallowed so that one failing resource does not stop the
                    // rest from being released.
                    try { waveIn.Dispose(); } catch { }
                    waveIn = null;
                }

                if (networkStream != null)
                {
                    try { networkStream.Close(); } catch { }
                    networkStream = null;
                }

                if (client != null)
                {
                    try { client.Close(); } catch { }
                    client = null;
                }
            }

            OnStreamEvent?.Invoke(this, new StreamEventArgs
            {
                Type = StreamEventType.Disconnected,
                Message = "Disconnected from server"
            });

            Logger.Log("Resources cleaned up.", Logger.LogLevel.Info);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Polls every 10 seconds until cancelled. On a lost link it disconnects, waits and
        /// reconnects. The wait starts at 5 s and doubles after each failed attempt up to 60 s (5,
        /// 10, 20, 40, 60, 60…), and goes back to 5 s after a success.
        /// </summary>
        public async Task MaintainConnectionAsync(CancellationToken cancellationToken)
        {
            int reconnectDelay = 5000;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Taken before the check, so a reconnect that HandleStreamingError has just
                    // made is seen as connected and kept.
                    await reconnectLock.WaitAsync(cancellationToken);
                    try
                    {
                        if (!IsConnected || !IsStreaming)
                        {
                            Logger.Log("🔄 Connection lost, attempting reconnect...", Logger.LogLevel.Info);
                            await DisconnectAsync();

                            // This wait runs while reconnectLock is held, so a streaming error
                            // raised during it is left to this loop.
                            await Task.Delay(reconnectDelay, cancellationToken);

                            if (await ConnectAsync())
                            {
                                reconnectDelay = 5000; // Reset delay on success
                            }
                            else
                            {
                                reconnectDelay = Math.Min(reconnectDelay * 2, 60000); // Exponential backoff
                            }
                        }
                    }
                    finally
                    {
                        reconnectLock.Release();
                    }

                    // Cancellation during either delay, or during WaitAsync, throws
                    // OperationCanceledException; the catch below logs it and the while condition
                    // then ends the loop.
                    await Task.Delay(10000, cancellationToken); // Check every 10 seconds
                }
                catch (Exception ex)
                {
                    // After an error the loop goes straight to its next pass, without the
                    // 10-second pause.
                    Logger.Log($"Connection maintenance error: {ex.Message}", Logger.LogLevel.Error);
                }
            }
        }

        // Now Playing metadata update - API endpoint built from ApiDomain and StationId
        public async Task SendNowPlayingAsync(NowPlayingInfo info)
        {
            try
            {
                // Failures, timeouts included, are logged and not passed to the caller.
                var apiUrl = $"https://{config.ApiDomain}/api/station/{config.StationId}/playing";

                // The camel-case policy leaves NowPlayingInfo's already lower-case names
                // unchanged; null fields are written as JSON null.
                var payload = new StringContent(
                    JsonSerializer.Serialize(info, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    }),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await httpClient.PostAsync(apiUrl, payload);

                if (response.IsSuccessStatusCode)
                {
                    Logger.Log($"✅ Now playing updated: {info.title}", Logger.LogLevel.Info);
                }
                else
                {
                    // The response body is read only on failure, to put the server's message into
                    // the log.
                    var error = await response.Content.ReadAsStringAsync();
                    Logger.Log($"❌ Now playing update failed: {response.StatusCode} - {error}",
                        Logger.LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error sending now playing: {ex.Message}", Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Blocks on DisconnectAsync, which completes synchronously, then disposes the HTTP client;
        /// isDisposed makes later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                DisconnectAsync().Wait();
                httpClient?.Dispose();
                isDisposed = true;
            }
        }
    }

    #region Streaming Service

    /// <summary>
    /// Links one capture device to one socket: each audio buffer from the capture is MP3-encoded
    /// and written to the network stream as it arrives. StreamManager builds one per connection and
    /// drops it after StopStreaming.
    /// </summary>
    public class StreamingService
    {
        private NetworkStream networkStream;
        private LameMP3FileWriter mp3Writer;
        private IWaveIn waveIn;
        private readonly int streamBitrate;

        /// <summary>
        /// Keeps a burst of failing writes from starting more than one TriggerReconnect at a time.
        /// </summary>
        private bool isAttemptingReconnect;
        /// <summary>
        /// Grows with each reconnect cycle of this instance and is reset after the fifth.
        /// ConnectAsync builds a fresh service each time, so a replacement service starts again at
        /// zero.
        /// </summary>
        private int reconnectAttempts;
        /// <summary>
        /// Serializes encoder creation, writes and disposal between the capture thread and callers
        /// of StopStreaming.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// A Func&lt;Task&gt; rather than EventHandler, so TriggerReconnect can await the
        /// subscriber's reconnect.
        /// </summary>
        public event Func<Task> OnStreamingError;
        /// <summary>
        /// Limits error logging to one message per 30 seconds.
        /// </summary>
        private DateTime lastErrorTime = DateTime.MinValue;

        public StreamingService(IWaveIn waveIn, NetworkStream networkStream, int streamBitrate)
        {
            this.waveIn = waveIn;
            this.networkStream = networkStream;
            this.streamBitrate = streamBitrate;

            // Subscribes at once, but no audio flows until StartStreaming starts recording.
            this.waveIn.DataAvailable += OnDataAvailable;
            this.waveIn.RecordingStopped += OnRecordingStopped;
        }

        public void StartStreaming()
        {
            try
            {
                if (networkStream.CanWrite)
                {
                    lock (lockObj)
                    {
                        // The encoder writes MP3 frames directly into the socket. It is created
                        // before recording starts, so the first buffer already finds it.
                        mp3Writer = new LameMP3FileWriter(
                            networkStream,
                            waveIn.WaveFormat,
                            streamBitrate,  // Using configured bitrate
                            null
                        );
                    }

                    waveIn.StartRecording();
                    Logger.Log("📻 Streaming started successfully", Logger.LogLevel.Info);
                }
                else
                {
                    // An unwritable stream takes the same error path as a failed write, which
                    // starts the backoff and reconnect cycle.
                    HandleError(new Exception("Network stream not writable."));
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        public void StopStreaming()
        {
            try
            {
                // Recording stops first so no new buffers arrive. The encoder is then flushed and
                // disposed under the lock, so a write in progress finishes first; setting it to
                // null makes any late DataAvailable call return early.
                waveIn?.StopRecording();
                lock (lockObj)
                {
                    if (mp3Writer != null)
                    {
                        try
                        {
                            mp3Writer.Flush();
                            mp3Writer.Dispose();
                        }
                        catch
                        {
                        }
                        mp3Writer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error stopping stream: {ex.Message}", Logger.LogLevel.Info);
            }
        }

        /// <summary>
        /// Runs on the capture thread. A write that fails, for example on a closed socket, is
        /// turned into a reconnect through HandleError.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            lock (lockObj)
            {
                if (mp3Writer == null || e.BytesRecorded == 0)
                    return;

                try
                {
                    mp3Writer.Write(e.Buffer, 0, e.BytesRecorded);
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                }
            }
        }

        /// <summary>
        /// A stop without an exception, as StopStreaming causes, only logs; a stop that carries an
        /// exception starts the reconnect path.
        /// </summary>
        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
            {
                Logger.Log($"Recording stopped with error: {e.Exception.Message}", Logger.LogLevel.Error);
                HandleError(e.Exception);
            }
            else
            {
                Logger.Log("Recording stopped cleanly.", Logger.LogLevel.Info);
            }
        }

        /// <summary>
        /// Called from the capture thread and from StartStreaming. Logging is limited to one line
        /// per 30 s, but the reconnect flag is checked on every call.
        /// </summary>
        private void HandleError(Exception ex)
        {
            DateTime now = DateTime.Now;
            if ((now - lastErrorTime).TotalSeconds > 30)
            {
                Logger.Log($"Error during streaming: {ex.Message}", Logger.LogLevel.Error);
                lastErrorTime = now;
            }

            if (!isAttemptingReconnect)
            {
                isAttemptingReconnect = true;
                Task.Run(async () => await TriggerReconnect());
            }
        }

        /// <summary>
        /// Waits 2^n seconds for attempt n: 2, 4, 8, 16 and 32 s, after which the counter resets
        /// and the next cycle waits 2 s again. The subscriber is then awaited; when StreamManager
        /// has already unsubscribed, the call is skipped.
        /// </summary>
        private async Task TriggerReconnect()
        {
            reconnectAttempts++;
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(Math.Pow(2, reconnectAttempts), 300)));

            if (OnStreamingError != null)
            {
                await OnStreamingError();
            }

            // Cleared only after the subscriber finishes, so errors raised during the reconnect
            // itself start no second cycle.
            isAttemptingReconnect = false;

            if (reconnectAttempts >= 5)
            {
                Logger.Log("Maximum reconnection attempts reached. Please check network settings.", Logger.LogLevel.Info);
                reconnectAttempts = 0;
            }
        }
    }

    #endregion
        #region Event Types

        /// <summary>
        /// Posted as JSON by SendNowPlayingAsync; the lower-case names are used as the payload
        /// keys, and fields left unset are sent as null.
        /// </summary>
        public class NowPlayingInfo
        {
            public string title { get; set; }
            public string artist { get; set; }
            public string playedAt { get; set; }
            public string nextTitle { get; set; }
            public string nextArtist { get; set; }
            public int? duration { get; set; }
            public string category { get; set; }
            public string stationName { get; set; }
        }

        /// <summary>
        /// Payload of StreamManager.OnStreamEvent.
        /// </summary>
        public class StreamEventArgs : EventArgs
        {
            public StreamEventType Type { get; set; }
            public string Message { get; set; }
        }

        public enum StreamEventType
        {
            Connected,
            Disconnected,
            Reconnecting,
            Reconnected,
            Error
        }

        #endregion

}
