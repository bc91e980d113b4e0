// Stand-in for the Windows audio devices of NAudio.Wasapi, used where the OS is not Windows.
// The speakers play the WAV file named by STANDIN_SPEAKERS_WAV and the microphone hears the one
// named by STANDIN_MICROPHONE_WAV (silence when unset). A file starts playing when this process
// first uses it and plays once in real time, then silence. Captures deliver that audio in the
// file's own format in 10 ms buffers; meters report its peak; the speakers' session list holds one
// session owned by this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture
    }

    public enum DeviceState
    {
        Active = 1
    }

    public enum Role
    {
        Multimedia = 1
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private const string SpeakersId = "stand-in-speakers";
        private const string MicrophoneId = "stand-in-microphone";

        /// <summary>
        /// The role argument is ignored and each call builds a new device object, whereas NAudio
        /// asks Windows for the default endpoint of the given role.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return dataFlow == DataFlow.Render
                ? new MMDevice(DataFlow.Render, "STANDIN_SPEAKERS_WAV")
                : new MMDevice(DataFlow.Capture, "STANDIN_MICROPHONE_WAV");
        }

        /// <summary>
        /// Fails for an unknown id with Windows' "element not found" error.
        /// </summary>
        public MMDevice GetDevice(string id)
        {
            switch (id)
            {
                case SpeakersId:
                    return GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                case MicrophoneId:
                    return GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                default:
                    throw new COMException("Element not found.", unchecked((int)0x80070490));
            }
        }

        public void Dispose()
        {
        }
    }

    public class MMDevice : IDisposable
    {
        private readonly string _fileVariable;

        internal MMDevice(DataFlow dataFlow, string fileVariable)
        {
            DataFlow = dataFlow;
            _fileVariable = fileVariable;
        }

        public DataFlow DataFlow { get; }

        /// <summary>
        /// Always Active in this stub, whereas NAudio reports the device's actual state.
        /// </summary>
        public DeviceState State => DeviceState.Active;

        internal PlayedFile Played => PlayedFile.For(Environment.GetEnvironmentVariable(_fileVariable));

        public AudioMeterInformation AudioMeterInformation => new AudioMeterInformation(Played);

        public AudioSessionManager AudioSessionManager => new AudioSessionManager(DataFlow == DataFlow.Render ? Played : null);

        public void Dispose()
        {
        }
    }

    public class AudioMeterInformation
    {
        private readonly PlayedFile _played;

        internal AudioMeterInformation(PlayedFile played)
        {
            _played = played;
        }

        public float MasterPeakValue => _played.PeakNow();
    }

    public class AudioSessionManager
    {
        internal AudioSessionManager(PlayedFile played)
        {
            Sessions = new SessionCollection(played);
        }

        public SessionCollection Sessions { get; }
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions = new List<AudioSessionControl>();

        internal SessionCollection(PlayedFile played)
        {
            // Capture devices get an empty session list here, whereas on Windows a capture
            // endpoint can have sessions.
            if (played != null)
            {
                _sessions.Add(new AudioSessionControl(played));
            }
        }

        public int Count => _sessions.Count;

        public AudioSessionControl this[int index] => _sessions[index];
    }

    public class AudioSessionControl : IDisposable
    {
        internal AudioSessionControl(PlayedFile played)
        {
            AudioMeterInformation = new AudioMeterInformation(played);
        }

        /// <summary>
        /// Always this process's id in this stub, whereas NAudio returns the id of the process that
        /// owns the session.
        /// </summary>
        public uint GetProcessID => (uint)Environment.ProcessId;

        public AudioMeterInformation AudioMeterInformation { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Captures what a device plays or hears, as it plays.
    /// </summary>
    public class WasapiCapture : IWaveIn
    {
        private readonly MMDevice _device;
        private Thread _thread;
        private ManualResetEvent _stop;

        public WasapiCapture()
            : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
        {
        }

        /// <summary>
        /// Both the event-sync flag and the buffer length are ignored here, whereas NAudio uses
        /// them to choose event-driven capture and the buffer size.
        /// </summary>
        public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
            : this(captureDevice)
        {
        }

        protected WasapiCapture(MMDevice device)
        {
            _device = device;
            WaveFormat = device.Played.WaveFormat;
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            // A second start while recording returns quietly here, whereas NAudio throws
            // InvalidOperationException.
            if (_thread != null)
            {
                return;
            }

            var played = _device.Played;
            _stop = new ManualResetEvent(false);
            _thread = new Thread(() => CaptureLoop(played, _stop)) { IsBackground = true, Name = "StandInCapture" };
            _thread.Start();
        }

        public void StopRecording()
        {
            var thread = _thread;
            if (thread == null)
            {
                return;
            }

            _thread = null;
            _stop.Set();
            if (!ReferenceEquals(Thread.CurrentThread, thread))
            {
                thread.Join();
            }
        }

        private void CaptureLoop(PlayedFile played, ManualResetEvent stop)
        {
            var position = played.Position;
            while (!stop.WaitOne(10))
            {
                var now = played.Position;
                var count = (int)(now - position);
                if (count <= 0)
                {
                    continue;
                }

                var buffer = new byte[count];
                played.Read(position, buffer);
                position = now;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
            }

            stop.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            StopRecording();
        }
    }

    /// <summary>
    /// One file played from the moment this process first uses it. Files unset or unreadable play
    /// silence.
    /// </summary>
    internal sealed class PlayedFile
    {
        private const int MeterWindowMs = 100;
        private static readonly Dictionary<string, PlayedFile> Playing = new Dictionary<string, PlayedFile>();

        private readonly byte[] _data = Array.Empty<byte>();
        private readonly float[] _samples = Array.Empty<float>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private PlayedFile(string path)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            using (var reader = new WaveFileReader(path))
            {
                WaveFormat = reader.WaveFormat;
                _data = new byte[reader.Length];
                reader.ReadExactly(_data);
            }

            using (var reader = new WaveFileReader(path))
            {
                var provider = reader.ToSampleProvider();
                _samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
                provider.Read(_samples, 0, _samples.Length);
            }
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Bytes played so far, in whole frames; it keeps growing past the end of the file.
        /// </summary>
        public long Position
        {
            get
            {
                var bytes = (long)(_clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond);
                return bytes - bytes % WaveFormat.BlockAlign;
            }
        }

        public static PlayedFile For(string path)
        {
            lock (Playing)
            {
                var key = path ?? string.Empty;
                if (!Playing.TryGetValue(key, out var played))
                {
                    played = new PlayedFile(path);
                    Playing[key] = played;
                }
                return played;
            }
        }

        /// <summary>
        /// Copies the audio from a position; silence where the file has ended.
        /// </summary>
        public void Read(long position, byte[] buffer)
        {
            Array.Clear(buffer);
            var available = Math.Min(buffer.Length, _data.Length - position);
            if (available > 0)
            {
                Array.Copy(_data, position, buffer, 0, available);
            }
        }

        /// <summary>
        /// The highest sample of the 100 ms playing now, from 0 to 1.
        /// </summary>
        public float PeakNow()
        {
            var from = Position / WaveFormat.BlockAlign * WaveFormat.Channels;
            var to = Math.Min(_samples.Length, from + (long)WaveFormat.SampleRate * WaveFormat.Channels * MeterWindowMs / 1000);
            var peak = 0f;
            for (var i = from; i < to; i++)
            {
                peak = Math.Max(peak, Math.Abs(_samples[i]));
            }
            return peak;
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>
    /// Captures what the speakers play.
    /// </summary>
    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture()
            : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
        }

        public WasapiLoopbackCapture(MMDevice captureDevice)
            : base(captureDevice)
        {
        }
    }
}
