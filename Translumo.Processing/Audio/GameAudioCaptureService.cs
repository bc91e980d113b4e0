/*
 * Captures audio through NAudio WASAPI (loopback of a speaker, loopback of one process, or a
 * microphone) and converts each buffer to 16 kHz mono 16-bit PCM. It then cuts the stream into
 * speech segments and hands each one to the constructor's callback as a WAV byte array, with a
 * speaker id and an increasing sequence id. Start picks one of two segmenting paths: a
 * SileroVoiceDetector that scores fixed windows, or an RMS energy gate followed by a local pitch
 * and tone check. The capture thread's OnDataAvailable and the public Start, Stop and ResetSession
 * methods share all segment state under _captureLock. Segments are built under that lock and
 * dispatched on the thread pool after it is released, and Stop flushes a pending segment before
 * the device is disposed.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Translumo.Translation.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Translumo.Processing.Audio
{
    public sealed class GameAudioCaptureService : IDisposable
    {
        private const int TARGET_SAMPLE_RATE = 16000;
        private const int TARGET_CHANNELS = 1;
        private const int TARGET_BITS_PER_SAMPLE = 16;
        /// <summary>
        /// 32000: 16000 samples × 1 channel × 2 bytes. Every byte threshold below is a fraction of
        /// this, so 32000 bytes is one second of output audio.
        /// </summary>
        private const int BYTES_PER_SECOND = TARGET_SAMPLE_RATE * TARGET_CHANNELS * TARGET_BITS_PER_SAMPLE / 8;
        /// <summary>
        /// Energy gate: a buffer whose mono RMS reaches 0.014 opens a segment. Once it is open, the
        /// segment stays loud while RMS is above the larger of 0.010 and 35% of the decaying peak
        /// (see OnDataAvailable).
        /// </summary>
        private const float SPEECH_START_RMS = 0.014f;
        private const float SPEECH_CONTINUE_RMS = 0.010f;
        /// <summary>
        /// 5120 bytes = 2560 samples = 0.16 s of audio kept from before the gate opens, so the
        /// onset of a word is not cut.
        /// </summary>
        private const int PRE_ROLL_BYTES = 2560 * 2;
        /// <summary>
        /// 12800 bytes (0.4 s): the shortest segment the energy path emits. It is also the floor
        /// that WrapWithWavHeader pads a trimmed output back up to.
        /// </summary>
        private const int MIN_SPEECH_BYTES = BYTES_PER_SECOND * 2 / 5;
        /// <summary>
        /// 7040 bytes (0.22 s) of trailing quiet ends a segment of at least 0.4 s.
        /// </summary>
        private const int SILENCE_EMIT_BYTES = BYTES_PER_SECOND * 11 / 50;
        /// <summary>
        /// A segment of 51200 bytes (1.6 s) or more may split at a shorter pause of 3520 bytes
        /// (0.11 s), the next constant.
        /// </summary>
        private const int SOFT_SPLIT_SPEECH_BYTES = BYTES_PER_SECOND * 8 / 5;
        private const int SOFT_SPLIT_SILENCE_BYTES = BYTES_PER_SECOND * 11 / 100;
        /// <summary>
        /// 83200 bytes (2.6 s): when this is reached with no pause, the segment is cut anyway and
        /// sent without tail trimming.
        /// </summary>
        private const int MAX_SEGMENT_BYTES = BYTES_PER_SECOND * 13 / 5;
        /// <summary>
        /// 1920 bytes (0.06 s) of trailing quiet is kept when the tail is trimmed.
        /// </summary>
        private const int KEEP_TAIL_SILENCE_BYTES = BYTES_PER_SECOND * 3 / 50;

        /// <summary>
        /// Voice detector counterparts of the thresholds above, counted in detector windows: a
        /// window scoring 0.50 opens a segment, and 0.35 keeps a window counted as voiced.
        /// </summary>
        private const float VAD_START_PROB = 0.50f;
        private const float VAD_CONTINUE_PROB = 0.35f;
        private const int VAD_PRE_ROLL_WINDOWS = 6;
        /// <summary>
        /// A segment emits after 13 windows that end in 7 quiet windows, soft-splits after 50
        /// windows on a 3-window pause, and is force-split at 81 windows. Trimming keeps 2 quiet
        /// windows.
        /// </summary>
        private const int VAD_MIN_SEGMENT_WINDOWS = 13;
        private const int VAD_PAUSE_WINDOWS = 7;
        private const int VAD_SOFT_SPLIT_WINDOWS = 50;
        private const int VAD_SOFT_SPLIT_PAUSE_WINDOWS = 3;
        private const int VAD_MAX_SEGMENT_WINDOWS = 81;
        private const int VAD_KEEP_TAIL_WINDOWS = 2;
        /// <summary>
        /// A finished segment is sent only with at least 6 voiced windows and a voiced share of at
        /// least 0.4 of its core windows, meaning the windows that are neither pre-roll nor
        /// trailing quiet.
        /// </summary>
        private const int VAD_MIN_VOICED_WINDOWS = 6;
        private const float VAD_MIN_VOICED_RATIO = 0.4f;
        /// <summary>
        /// The window size comes from the detector; every VAD count above is in these windows.
        /// </summary>
        private const int VAD_WINDOW_SAMPLES = SileroVoiceDetector.WindowSamples;

        private readonly ILogger _logger;
        /// <summary>
        /// Receives the WAV bytes, speaker id and sequence id of each accepted segment;
        /// DispatchSegment invokes it on the thread pool.
        /// </summary>
        private readonly Func<byte[], int, long, Task> _onUtteranceCaptured;
        /// <summary>
        /// Assigns a speaker id to each accepted segment from its 16 kHz floats; it is reset at
        /// Start and by ResetSession.
        /// </summary>
        private readonly SpeakerDiarizationService _speakerDiarization = new SpeakerDiarizationService();
        /// <summary>
        /// Guards every mutable field below, the capture device and _isCapturing. Both the capture
        /// callback and the public methods take it.
        /// </summary>
        private readonly object _captureLock = new object();
        /// <summary>
        /// Energy path: the open segment is held twice, as 16-bit PCM bytes here and as floats in
        /// _activeSpeechFloats. The speech check and diarization read the floats, while the WAV is
        /// built from the bytes. The two are appended and cleared together.
        /// </summary>
        private readonly MemoryStream _activeSpeechStream = new MemoryStream();
        /// <summary>
        /// Pre-roll kept as bytes and as floats. AppendPreRoll trims both together so that each
        /// float matches two bytes.
        /// </summary>
        private readonly List<byte> _preRollBuffer = new List<byte>(PRE_ROLL_BYTES * 2);
        private readonly List<float> _preRollFloats = new List<float>(PRE_ROLL_BYTES);
        private readonly List<float> _activeSpeechFloats = new List<float>(TARGET_SAMPLE_RATE * 3);

        private IWaveIn _capture;
        private bool _isCapturing;
        private long _sequenceCounter;
        private bool _inSpeech;
        /// <summary>
        /// Resampled bytes from quiet buffers since the last loud one, compared with the byte
        /// thresholds above.
        /// </summary>
        private int _trailingSilenceBytes;
        /// <summary>
        /// Peak RMS of the open segment. It decays by 3% each buffer, so the continue threshold
        /// follows a falling level.
        /// </summary>
        private float _speechPeakRms;
        /// <summary>
        /// Fractional read position into the next source buffer. ResampleTo16kPcm16 carries it
        /// across buffers so that output spacing stays even at buffer boundaries.
        /// </summary>
        private double _resamplePhase;
        private float _lastMonoSample;
        private bool _hasLastSample;

        private SileroVoiceDetector _voiceDetector;
        /// <summary>
        /// Set once the detector fails to load. It is then not retried for the life of this object,
        /// and capture uses the energy path.
        /// </summary>
        private bool _voiceDetectorLoadFailed;
        private bool _useVoiceDetector;
        private bool _vadInSpeech;
        /// <summary>
        /// Resampled samples that do not yet fill a whole detector window; the remainder waits for
        /// the next buffer.
        /// </summary>
        private readonly List<float> _vadPending = new List<float>(VAD_WINDOW_SAMPLES * 4);
        /// <summary>
        /// The newest windows, up to VAD_PRE_ROLL_WINDOWS, that scored below the start probability;
        /// they are prepended when a segment opens.
        /// </summary>
        private readonly Queue<float[]> _vadPreRoll = new Queue<float[]>(VAD_PRE_ROLL_WINDOWS + 1);
        private readonly List<float> _vadSegment = new List<float>(TARGET_SAMPLE_RATE * 3);
        private int _vadSegmentWindows;
        /// <summary>
        /// How many of the segment's leading windows came from pre-roll; FinishVoiceDetectorSegment
        /// leaves them out of the voiced ratio.
        /// </summary>
        private int _vadPreRollWindowsInSegment;
        private int _vadVoicedWindows;
        private int _vadTrailingSilenceWindows;
        /// <summary>
        /// Counts for the voice detector path only, logged by LogVoiceGateStats.
        /// </summary>
        private long _segmentsSent;
        private long _segmentsDropped;

        public bool IsCapturing
        {
            get
            {
                lock (_captureLock)
                {
                    return _isCapturing;
                }
            }
        }

        /// <summary>
        /// Only Start reads this, so a change takes effect at the next Start. True selects the
        /// voice detector when it loads.
        /// </summary>
        public bool StrictVoiceFilter { get; set; } = true;

        public GameAudioCaptureService(Func<byte[], int, long, Task> onUtteranceCaptured, ILogger logger)
        {
            _onUtteranceCaptured = onUtteranceCaptured ?? throw new ArgumentNullException(nameof(onUtteranceCaptured));
            _logger = logger;
        }

        /// <summary>
        /// Last sequence id handed out, 0 before any segment is dispatched. Each dispatched segment
        /// increments it atomically.
        /// </summary>
        public long CurrentSequence => Interlocked.Read(ref _sequenceCounter);

        /// <summary>
        /// Drops any pending segment, pre-roll and detector state and resets speaker diarization
        /// without stopping capture. Unlike ResetState, it keeps the resampler phase and last
        /// sample, so the running stream stays continuous.
        /// </summary>
        public void ResetSession()
        {
            lock (_captureLock)
            {
                _speakerDiarization.Reset();
                _activeSpeechStream.SetLength(0);
                _activeSpeechFloats.Clear();
                _preRollBuffer.Clear();
                _preRollFloats.Clear();
                _inSpeech = false;
                _trailingSilenceBytes = 0;
                _speechPeakRms = 0f;
                ResetVoiceDetectorState();
            }
        }

        /// <summary>
        /// Does nothing if capture is already running. Otherwise it clears all segment state,
        /// chooses the segmenting path, then opens and starts the device; exceptions from opening
        /// or starting reach the caller.
        /// </summary>
        public void Start(AudioCaptureSourceType sourceType = AudioCaptureSourceType.RenderLoopback, string deviceId = null, int targetProcessId = 0, string targetProcessName = null)
        {
            lock (_captureLock)
            {
                if (_isCapturing)
                {
                    return;
                }

                ResetState();
                _speakerDiarization.Reset();

                // The detector is created lazily on the first strict Start and reused afterwards.
                // ResetVoiceDetectorState below clears its running state and the window buffers.
                _useVoiceDetector = false;
                if (StrictVoiceFilter)
                {
                    if (_voiceDetector == null && !_voiceDetectorLoadFailed)
                    {
                        _voiceDetector = SileroVoiceDetector.TryCreate(_logger);
                        _voiceDetectorLoadFailed = _voiceDetector == null;
                    }
                    _useVoiceDetector = _voiceDetector != null;
                }
                ResetVoiceDetectorState();

                if (_useVoiceDetector)
                {
                    _logger.LogInformation("Strict voice filter ON: only audio the local voice detector marks as speech is sent for translation.");
                }
                else
                {
                    _logger.LogInformation("Strict voice filter OFF: using the energy-based speech detector.");
                }

                // Handlers are attached before StartRecording so no buffer is missed;
                // DisposeCapture detaches them.
                _capture = CreateCaptureDevice(sourceType, deviceId, targetProcessId, targetProcessName);
                _capture.DataAvailable += OnDataAvailable;
                _capture.RecordingStopped += OnRecordingStopped;

                // Only process loopback gets a fallback. A failure to start any other source, or the
                // fallback, releases the device and throws to the caller, and _isCapturing stays
                // false.
                try
                {
                    _capture.StartRecording();
                }
                catch (Exception ex) when (sourceType == AudioCaptureSourceType.ProcessLoopback)
                {
                    // The exception filter routes only ProcessLoopback failures here. The fallback
                    // opens the default speaker and ignores deviceId.
                    _logger.LogWarning(ex, "Per-process loopback failed for PID {Pid}; falling back to default desktop audio loopback.", targetProcessId);
                    DisposeCapture(_capture);
                    _capture = CreateRenderLoopback(null);
                    _capture.DataAvailable += OnDataAvailable;
                    _capture.RecordingStopped += OnRecordingStopped;
                    try
                    {
                        _capture.StartRecording();
                    }
                    catch
                    {
                        DisposeCapture(_capture);
                        _capture = null;
                        throw;
                    }
                }
                catch
                {
                    DisposeCapture(_capture);
                    _capture = null;
                    throw;
                }

                // Set only after a successful start, so a throw leaves the service stopped and a
                // later Start can try again.
                _isCapturing = true;
                _logger.LogInformation("Audio capture started ({Source}, {Rate} Hz, {Channels} ch).", sourceType, _capture.WaveFormat.SampleRate, _capture.WaveFormat.Channels);
            }
        }

        /// <summary>
        /// Stop runs first and dispatches any pending segment from the old source before the new
        /// device opens. Each of the two calls takes the lock separately.
        /// </summary>
        public void Restart(AudioCaptureSourceType sourceType, string deviceId, int targetProcessId, string targetProcessName)
        {
            Stop();
            Start(sourceType, deviceId, targetProcessId, targetProcessName);
        }

        /// <summary>
        /// Under the lock, this marks capture stopped, turns a pending segment into a final WAV if
        /// it passes the same checks used during capture, and clears state. The device is disposed
        /// and the final segment dispatched after the lock is released; buffers arriving meanwhile
        /// find _isCapturing false and are ignored.
        /// </summary>
        public void Stop()
        {
            IWaveIn captureToDispose = null;
            byte[] finalSegment = null;
            int speakerId = 1;

            lock (_captureLock)
            {
                if (!_isCapturing)
                {
                    return;
                }

                _isCapturing = false;
                captureToDispose = _capture;
                _capture = null;

                if (_useVoiceDetector)
                {
                    // A detector segment shorter than VAD_MIN_SEGMENT_WINDOWS is discarded here. A
                    // longer one still has to pass the voiced-window checks in
                    // FinishVoiceDetectorSegment, with its quiet tail trimmed.
                    if (_vadInSpeech && _vadSegmentWindows >= VAD_MIN_SEGMENT_WINDOWS)
                    {
                        var segment = FinishVoiceDetectorSegment(trimTail: true);
                        if (segment.HasValue)
                        {
                            finalSegment = segment.Value.wavBytes;
                            speakerId = segment.Value.speakerId;
                        }
                    }
                }
                else if (_inSpeech && _activeSpeechStream.Length >= MIN_SPEECH_BYTES)
                {
                    // Energy path: the final segment is sent untrimmed, and only when it is at
                    // least 0.4 s long and judged to be speech.
                    if (IsLikelyHumanSpeech(_activeSpeechFloats, TARGET_SAMPLE_RATE))
                    {
                        speakerId = _speakerDiarization.AnalyzeAndIdentifySpeaker(_activeSpeechFloats.ToArray(), TARGET_SAMPLE_RATE);
                        finalSegment = WrapWithWavHeader(_activeSpeechStream.ToArray(), 0);
                    }
                    else
                    {
                        _logger.LogDebug("Discarded final non-speech/music audio segment locally before STT.");
                    }
                }
                // Also resets the resampler, so the next Start begins with a fresh phase.
                ResetState();
            }

            if (captureToDispose != null)
            {
                DisposeCapture(captureToDispose);
            }

            if (finalSegment != null)
            {
                var seq = Interlocked.Increment(ref _sequenceCounter);
                DispatchSegment(finalSegment, speakerId, seq);
            }
        }

        /// <summary>
        /// Process loopback needs a running target: the configured PID if it is alive, otherwise a
        /// process found by name. With neither, it falls back to render loopback on deviceId.
        /// </summary>
        private IWaveIn CreateCaptureDevice(AudioCaptureSourceType sourceType, string deviceId, int targetProcessId, string targetProcessName)
        {
            switch (sourceType)
            {
                case AudioCaptureSourceType.Microphone:
                    return CreateMicrophoneCapture(deviceId);
                case AudioCaptureSourceType.ProcessLoopback:
                    int pid = ResolveTargetProcessId(targetProcessId, targetProcessName);
                    if (pid > 0)
                    {
                        return new ProcessLoopbackCapture(pid);
                    }
                    _logger.LogWarning("Target game window '{Name}' is not running; using desktop audio loopback fallback.", targetProcessName);
                    return CreateRenderLoopback(deviceId);
                case AudioCaptureSourceType.RenderLoopback:
                default:
                    return CreateRenderLoopback(deviceId);
            }
        }

        /// <summary>
        /// Uses the given render endpoint only if it exists, is an output device and is active. Any
        /// other outcome, including a lookup exception, yields loopback on the default speaker.
        /// </summary>
        private IWaveIn CreateRenderLoopback(string deviceId)
        {
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    MMDevice device = enumerator.GetDevice(deviceId);
                    if (device != null && device.DataFlow == DataFlow.Render && device.State == DeviceState.Active)
                    {
                        return new WasapiLoopbackCapture(device);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Selected render device '{DeviceId}' unavailable; using default speaker.", deviceId);
                }
            }

            return new WasapiLoopbackCapture();
        }

        /// <summary>
        /// Same selection rule as CreateRenderLoopback, but for capture endpoints. A chosen device
        /// opens without event sync and with a 20 ms buffer; the default one opens with NAudio
        /// defaults.
        /// </summary>
        private IWaveIn CreateMicrophoneCapture(string deviceId)
        {
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    MMDevice device = enumerator.GetDevice(deviceId);
                    if (device != null && device.DataFlow == DataFlow.Capture && device.State == DeviceState.Active)
                    {
                        return new WasapiCapture(device, false, 20);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Selected microphone '{DeviceId}' unavailable; using default microphone.", deviceId);
                }
            }

            return new WasapiCapture();
        }

        /// <summary>
        /// Returns a live PID or 0. The configured PID wins while its process is running. Otherwise
        /// the result is the first process with the given name that has a main window, or failing
        /// that the first with that name. Lookup exceptions fall through to the next rule or to 0.
        /// </summary>
        private static int ResolveTargetProcessId(int configuredPid, string targetProcessName)
        {
            if (configuredPid > 0)
            {
                try
                {
                    using var proc = Process.GetProcessById(configuredPid);
                    if (!proc.HasExited)
                    {
                        return configuredPid;
                    }
                }
                catch
                {
                }
            }

            if (!string.IsNullOrWhiteSpace(targetProcessName))
            {
                try
                {
                    var procs = Process.GetProcessesByName(targetProcessName);
                    var proc = procs.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero) ?? procs.FirstOrDefault();
                    int pid = proc?.Id ?? 0;
                    // Every Process object from the lookup is disposed, including the chosen one,
                    // since only its Id is returned.
                    foreach (var p in procs)
                    {
                        p.Dispose();
                    }
                    return pid;
                }
                catch
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// Detaches the handlers before stopping, so no late buffer or stop event reaches this
        /// service. A StopRecording error is only logged, so Dispose still runs.
        /// </summary>
        private void DisposeCapture(IWaveIn capture)
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            try
            {
                capture.StopRecording();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error stopping audio capture.");
            }
            capture.Dispose();
        }

        /// <summary>
        /// Only abnormal stops are logged. Capture state is not changed here, so _isCapturing stays
        /// true until Stop.
        /// </summary>
        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            if (e.Exception != null)
            {
                _logger.LogWarning(e.Exception, "Audio capture stopped unexpectedly.");
            }
        }

        /// <summary>
        /// Runs on the capture thread for each device buffer. Under the lock it converts the buffer
        /// to mono, resamples it to 16 kHz and feeds one segmenting path; finished segments are
        /// dispatched after the lock is released. The energy path yields at most one segment per
        /// buffer, the detector path any number.
        /// </summary>
        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded <= 0)
            {
                return;
            }

            byte[] segmentToDispatch = null;
            int speakerIdToDispatch = 1;
            List<(byte[] wavBytes, int speakerId)> voiceDetectorSegments = null;
            lock (_captureLock)
            {
                // Buffers that arrive after Stop, or from a device already swapped out, are
                // ignored.
                if (!_isCapturing || _capture == null)
                {
                    return;
                }

                WaveFormat format = _capture.WaveFormat;
                // rms is the level of the whole buffer before resampling, so the energy gate
                // decides per buffer, not per sample.
                float[] mono = ConvertToMonoFloat(e.Buffer, e.BytesRecorded, format, out float rms);
                if (mono.Length == 0)
                {
                    return;
                }

                byte[] pcm16k = ResampleTo16kPcm16(mono, format.SampleRate, out float[] resampledFloats);
                if (pcm16k.Length == 0)
                {
                    return;
                }

                if (_useVoiceDetector)
                {
                    voiceDetectorSegments = ProcessWithVoiceDetector(resampledFloats);
                }
                else
                {
                    // Closed energy gate: a loud buffer opens a segment with the pre-roll in
                    // front, while a quiet one only feeds the pre-roll.
                    if (!_inSpeech)
                    {
                        if (rms >= SPEECH_START_RMS)
                        {
                            _inSpeech = true;
                            _trailingSilenceBytes = 0;
                            _speechPeakRms = rms;
                            _activeSpeechStream.SetLength(0);
                            _activeSpeechFloats.Clear();

                            if (_preRollBuffer.Count > 0)
                            {
                                var preRoll = _preRollBuffer.ToArray();
                                _activeSpeechStream.Write(preRoll, 0, preRoll.Length);
                                _activeSpeechFloats.AddRange(_preRollFloats);
                                _preRollBuffer.Clear();
                                _preRollFloats.Clear();
                            }

                            _activeSpeechStream.Write(pcm16k, 0, pcm16k.Length);
                            _activeSpeechFloats.AddRange(resampledFloats);
                        }
                        else
                        {
                            AppendPreRoll(pcm16k, resampledFloats);
                        }
                    }
                    else
                    {
                        _activeSpeechStream.Write(pcm16k, 0, pcm16k.Length);
                        _activeSpeechFloats.AddRange(resampledFloats);
                        // The peak follows the loudest recent buffer and otherwise decays by 3%
                        // per buffer. Example: a peak of 0.1 gives a continue threshold of 0.035,
                        // so a later buffer at 0.03 counts as quiet even though it is above 0.010.
                        _speechPeakRms = Math.Max(rms, _speechPeakRms * 0.97f);

                        var continueThreshold = Math.Max(SPEECH_CONTINUE_RMS, _speechPeakRms * 0.35f);
                        if (rms < continueThreshold)
                        {
                            // Quiet time is counted in output bytes, so a 10 ms buffer adds about
                            // 320 bytes whatever the source rate.
                            _trailingSilenceBytes += pcm16k.Length;
                        }
                        else
                        {
                            _trailingSilenceBytes = 0;
                        }

                        var speechLength = _activeSpeechStream.Length;
                        // There are three ways to close: a normal end (0.4 s of audio and 0.22 s
                        // of quiet), a soft split of long speech (1.6 s or more) at a 0.11 s
                        // pause, or a hard cut at 2.6 s. Trailing quiet counts toward the length.
                        bool shouldEmit = speechLength >= MIN_SPEECH_BYTES && _trailingSilenceBytes >= SILENCE_EMIT_BYTES;
                        bool shouldSoftSplit = speechLength >= SOFT_SPLIT_SPEECH_BYTES && _trailingSilenceBytes >= SOFT_SPLIT_SILENCE_BYTES;
                        bool shouldForceSplit = speechLength >= MAX_SEGMENT_BYTES;
                        if (shouldEmit || shouldSoftSplit || shouldForceSplit)
                        {
                            if (IsLikelyHumanSpeech(_activeSpeechFloats, TARGET_SAMPLE_RATE))
                            {
                                speakerIdToDispatch = _speakerDiarization.AnalyzeAndIdentifySpeaker(_activeSpeechFloats.ToArray(), TARGET_SAMPLE_RATE);
                                // Keeps 0.06 s of the quiet tail. Example: 7040 quiet bytes trim
                                // 7040 - 1920 = 5120 bytes. A forced cut keeps its whole tail.
                                int trimTail = (!shouldForceSplit && _trailingSilenceBytes > KEEP_TAIL_SILENCE_BYTES)
                                    ? _trailingSilenceBytes - KEEP_TAIL_SILENCE_BYTES
                                    : 0;
                                segmentToDispatch = WrapWithWavHeader(_activeSpeechStream.ToArray(), trimTail);
                            }
                            else
                            {
                                _logger.LogDebug("Discarded non-speech/music audio segment locally before STT ({Bytes} bytes).", speechLength);
                            }

                            // The segment is cleared whether it was sent or discarded. The
                            // pre-roll is already empty, so the next segment starts without
                            // lead-in.
                            _activeSpeechStream.SetLength(0);
                            _activeSpeechFloats.Clear();
                            _inSpeech = false;
                            _trailingSilenceBytes = 0;
                            _speechPeakRms = 0f;
                        }
                    }
                }
            }

            if (segmentToDispatch != null)
            {
                // Ids are taken after the lock, one per segment, in the order this thread
                // dispatches them.
                var seq = Interlocked.Increment(ref _sequenceCounter);
                DispatchSegment(segmentToDispatch, speakerIdToDispatch, seq);
            }

            if (voiceDetectorSegments != null)
            {
                foreach (var segment in voiceDetectorSegments)
                {
                    var seq = Interlocked.Increment(ref _sequenceCounter);
                    DispatchSegment(segment.wavBytes, segment.speakerId, seq);
                }
            }
        }

        /// <summary>
        /// Appends new samples to _vadPending, scores each whole window in order and passes it to
        /// HandleVoiceDetectorWindow. A trailing partial window stays pending. Example: with window
        /// size W and 2W+k samples pending, two windows are scored and k samples remain.
        /// </summary>
        private List<(byte[] wavBytes, int speakerId)> ProcessWithVoiceDetector(float[] samples)
        {
            List<(byte[] wavBytes, int speakerId)> segments = null;

            _vadPending.AddRange(samples);
            int availableFrames = _vadPending.Count - (_vadPending.Count % VAD_WINDOW_SAMPLES);
            if (availableFrames == 0)
            {
                return null;
            }

            float[] pendingArray = _vadPending.GetRange(0, availableFrames).ToArray();
            _vadPending.RemoveRange(0, availableFrames);

            for (int offset = 0; offset < availableFrames; offset += VAD_WINDOW_SAMPLES)
            {
                float probability;
                try
                {
                    probability = _voiceDetector.Process(pendingArray, offset);
                }
                catch (Exception ex)
                {
                    // A window that throws is skipped entirely and joins neither the pre-roll nor
                    // the segment.
                    _logger.LogWarning(ex, "Voice detector failed on an audio window; window skipped.");
                    continue;
                }

                // The window is copied because HandleVoiceDetectorWindow may keep it in the
                // pre-roll queue.
                float[] window = new float[VAD_WINDOW_SAMPLES];
                Array.Copy(pendingArray, offset, window, 0, VAD_WINDOW_SAMPLES);

                var segment = HandleVoiceDetectorWindow(window, probability);
                if (segment.HasValue)
                {
                    (segments ??= new List<(byte[] wavBytes, int speakerId)>(1)).Add(segment.Value);
                }
            }

            return segments;
        }

        /// <summary>
        /// Hysteresis over windows. When closed, a window scoring at least 0.50 opens a segment
        /// with the queued pre-roll in front; a lower one joins the pre-roll, which keeps the
        /// newest 6. When open, each window is appended, a score of 0.35 or more counts as voiced
        /// and resets trailing quiet, and the close rules below decide when to finish.
        /// </summary>
        private (byte[] wavBytes, int speakerId)? HandleVoiceDetectorWindow(float[] window, float probability)
        {
            if (!_vadInSpeech)
            {
                if (probability >= VAD_START_PROB)
                {
                    _vadInSpeech = true;
                    _vadSegment.Clear();
                    foreach (var preRollWindow in _vadPreRoll)
                    {
                        _vadSegment.AddRange(preRollWindow);
                    }
                    _vadPreRollWindowsInSegment = _vadPreRoll.Count;
                    _vadPreRoll.Clear();
                    _vadSegment.AddRange(window);
                    // The opening window counts as voiced and as one segment window; pre-roll
                    // windows count toward length only.
                    _vadSegmentWindows = _vadPreRollWindowsInSegment + 1;
                    _vadVoicedWindows = 1;
                    _vadTrailingSilenceWindows = 0;
                }
                else
                {
                    _vadPreRoll.Enqueue(window);
                    while (_vadPreRoll.Count > VAD_PRE_ROLL_WINDOWS)
                    {
                        _vadPreRoll.Dequeue();
                    }
                }

                return null;
            }

            _vadSegment.AddRange(window);
            _vadSegmentWindows++;
            if (probability >= VAD_CONTINUE_PROB)
            {
                _vadVoicedWindows++;
                _vadTrailingSilenceWindows = 0;
            }
            else
            {
                _vadTrailingSilenceWindows++;
            }

            bool shouldEmit = _vadSegmentWindows >= VAD_MIN_SEGMENT_WINDOWS && _vadTrailingSilenceWindows >= VAD_PAUSE_WINDOWS;
            bool shouldSoftSplit = _vadSegmentWindows >= VAD_SOFT_SPLIT_WINDOWS && _vadTrailingSilenceWindows >= VAD_SOFT_SPLIT_PAUSE_WINDOWS;
            bool shouldForceSplit = _vadSegmentWindows >= VAD_MAX_SEGMENT_WINDOWS;
            // A short burst followed by 7 quiet windows is closed too. With fewer than 13 windows,
            // at most 12 are not pre-roll and the last 7 are quiet, so at most 5 are voiced and
            // FinishVoiceDetectorSegment always drops it.
            bool speechEnded = _vadSegmentWindows < VAD_MIN_SEGMENT_WINDOWS && _vadTrailingSilenceWindows >= VAD_PAUSE_WINDOWS;

            if (shouldEmit || shouldSoftSplit || shouldForceSplit || speechEnded)
            {
                // Forced splits keep their whole tail; every other close trims trailing quiet.
                return FinishVoiceDetectorSegment(trimTail: !shouldForceSplit);
            }

            return null;
        }

        /// <summary>
        /// Snapshots the segment and resets the segment state before any check, so a dropped
        /// segment still leaves the state machine closed. It then applies the voiced gate, trims
        /// the tail and runs speaker diarization. Returns null when the segment is dropped.
        /// </summary>
        private (byte[] wavBytes, int speakerId)? FinishVoiceDetectorSegment(bool trimTail)
        {
            float[] samples = _vadSegment.ToArray();
            int totalWindows = _vadSegmentWindows;
            int voicedWindows = _vadVoicedWindows;
            int trailingWindows = _vadTrailingSilenceWindows;
            // Core windows exclude pre-roll and trailing quiet, with a floor of 1. Example: 20
            // windows with 6 pre-roll and 7 trailing give 7 core windows; 6 voiced windows give a
            // ratio of 0.86, which passes.
            int coreWindows = Math.Max(1, totalWindows - _vadPreRollWindowsInSegment - trailingWindows);

            _vadSegment.Clear();
            _vadInSpeech = false;
            _vadSegmentWindows = 0;
            _vadPreRollWindowsInSegment = 0;
            _vadVoicedWindows = 0;
            _vadTrailingSilenceWindows = 0;

            float voicedRatio = Math.Min(1f, (float)voicedWindows / coreWindows);
            if (voicedWindows < VAD_MIN_VOICED_WINDOWS || voicedRatio < VAD_MIN_VOICED_RATIO)
            {
                _segmentsDropped++;
                _logger.LogDebug("Voice filter dropped a segment locally (voiced {Voiced}/{Core} windows, ratio {Ratio:F2}); nothing was sent.",
                    voicedWindows, coreWindows, voicedRatio);
                LogVoiceGateStats();
                return null;
            }

            int keepSamples = samples.Length;
            if (trimTail && trailingWindows > VAD_KEEP_TAIL_WINDOWS)
            {
                // Keeps VAD_KEEP_TAIL_WINDOWS quiet windows. Example: 7 trailing windows remove 5
                // windows of samples.
                keepSamples -= (trailingWindows - VAD_KEEP_TAIL_WINDOWS) * VAD_WINDOW_SAMPLES;
            }
            // Trimming never leaves fewer than 6400 samples (0.4 s), or the whole segment if it is
            // shorter than that.
            int minSamples = TARGET_SAMPLE_RATE * 2 / 5;
            keepSamples = Math.Min(samples.Length, Math.Max(keepSamples, minSamples));
            float[] trimmed = (keepSamples == samples.Length) ? samples : samples.AsSpan(0, keepSamples).ToArray();

            int speakerId = _speakerDiarization.AnalyzeAndIdentifySpeaker(trimmed, TARGET_SAMPLE_RATE);
            _segmentsSent++;
            LogVoiceGateStats();
            return (FloatsToWav(trimmed), speakerId);
        }

        /// <summary>
        /// Logs once every 25 decided segments. Example: 20 sent and 5 dropped give 20% saved.
        /// </summary>
        private void LogVoiceGateStats()
        {
            long total = _segmentsSent + _segmentsDropped;
            if (total > 0 && total % 25 == 0)
            {
                _logger.LogInformation("Voice filter: {Sent} speech segments sent, {Dropped} non-speech segments dropped locally ({Percent:F0}% saved).",
                    _segmentsSent, _segmentsDropped, 100.0 * _segmentsDropped / total);
            }
        }

        /// <summary>
        /// Clears pending samples, pre-roll and any open segment, and resets the detector itself
        /// when one exists. The sent and dropped counters are kept.
        /// </summary>
        private void ResetVoiceDetectorState()
        {
            _voiceDetector?.Reset();
            _vadPending.Clear();
            _vadPreRoll.Clear();
            _vadSegment.Clear();
            _vadInSpeech = false;
            _vadSegmentWindows = 0;
            _vadPreRollWindowsInSegment = 0;
            _vadVoicedWindows = 0;
            _vadTrailingSilenceWindows = 0;
        }

        /// <summary>
        /// Converts floats in [-1, 1] to little-endian 16-bit PCM, clamping values outside that
        /// range, then adds the WAV header. With no trim requested, WrapWithWavHeader keeps every
        /// byte.
        /// </summary>
        private static byte[] FloatsToWav(float[] samples)
        {
            var pcm = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                short s = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }

            return WrapWithWavHeader(pcm, 0);
        }

        /// <summary>
        /// Fire and forget: the callback runs on the thread pool, so segments can be processed
        /// concurrently and finish in any order, and only the sequence id records their order.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private void DispatchSegment(byte[] wavBytes, int speakerId, long sequenceId)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _onUtteranceCaptured(wavBytes, speakerId, sequenceId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to process captured audio segment.");
                }
            });
        }

        /// <summary>
        /// Keeps the newest PRE_ROLL_BYTES bytes and drops the matching number of samples from the
        /// float list. The byte cut is rounded down to even so no sample is split. Example: 6000
        /// bytes held trims 880 bytes and 440 floats.
        /// </summary>
        private void AppendPreRoll(byte[] pcm16k, float[] resampledFloats)
        {
            _preRollBuffer.AddRange(pcm16k);
            _preRollFloats.AddRange(resampledFloats);

            if (_preRollBuffer.Count > PRE_ROLL_BYTES)
            {
                int remove = _preRollBuffer.Count - PRE_ROLL_BYTES;
                remove -= remove % 2;
                if (remove > 0)
                {
                    _preRollBuffer.RemoveRange(0, remove);
                    int removeFloats = Math.Min(_preRollFloats.Count, remove / 2);
                    if (removeFloats > 0)
                    {
                        _preRollFloats.RemoveRange(0, removeFloats);
                    }
                }
            }
        }

        private float[] ConvertToMonoFloat(byte[] buffer, int bytesRecorded, WaveFormat format, out float rms)
        {
            // The channel count is at least 1. Frames are whole interleaved sample groups, and a
            // trailing partial frame is ignored.
            int channels = Math.Max(1, format.Channels);
            int bytesPerSample = format.BitsPerSample / 8;
            int sampleFrameSize = channels * bytesPerSample;
            // Formats under 8 bits per sample give a frame size of 0 and produce no audio.
            if (sampleFrameSize <= 0)
            {
                rms = 0;
                return Array.Empty<float>();
            }

            int frames = bytesRecorded / sampleFrameSize;
            if (frames == 0)
            {
                rms = 0;
                return Array.Empty<float>();
            }

            float[] mono = new float[frames];
            double sumSquares = 0.0;

            for (int frame = 0; frame < frames; frame++)
            {
                int frameOffset = frame * sampleFrameSize;
                float accumulator = 0f;

                for (int ch = 0; ch < channels; ch++)
                {
                    int sampleOffset = frameOffset + (ch * bytesPerSample);
                    float sample = ReadSampleAsFloat(buffer, sampleOffset, format);
                    accumulator += sample;
                }

                // Channels are averaged, so a stereo pair (0.5, -0.5) mixes to 0.
                float monoSample = accumulator / channels;
                mono[frame] = monoSample;
                sumSquares += monoSample * monoSample;
            }

            // RMS of the mono mix over the buffer, 0 for digital silence.
            rms = (float)Math.Sqrt(sumSquares / frames);
            return mono;
        }

        /// <summary>
        /// Reads one little-endian sample as a float near [-1, 1). A 32-bit float is taken as is,
        /// and 16- and 32-bit integers are divided by their full scale. A 24-bit sample is
        /// sign-extended from its top byte, so bytes 00 00 80 read as -8388608, or -1.0. Other
        /// sizes read as 0.
        /// </summary>
        private static float ReadSampleAsFloat(byte[] buffer, int offset, WaveFormat format)
        {
            if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            {
                return BitConverter.ToSingle(buffer, offset);
            }

            if (format.BitsPerSample == 16)
            {
                return BitConverter.ToInt16(buffer, offset) / 32768f;
            }

            if (format.BitsPerSample == 32)
            {
                return BitConverter.ToInt32(buffer, offset) / 2147483648f;
            }

            if (format.BitsPerSample == 24)
            {
                int val = (buffer[offset] | (buffer[offset + 1] << 8) | ((sbyte)buffer[offset + 2] << 16));
                return val / 8388608f;
            }

            return 0f;
        }

        /// <summary>
        /// Resamples from the source rate to 16 kHz by linear interpolation. Example at 48 kHz: the
        /// ratio is 3, a 480-sample buffer yields outputs at positions 0, 3, …, 477 (160 samples),
        /// and the phase ends at 480 - 480 = 0. At 44.1 kHz the fractional remainder carries into
        /// the next buffer, so no gap or overlap appears.
        /// </summary>
        private byte[] ResampleTo16kPcm16(float[] monoSamples, int sourceRate, out float[] resampledFloats)
        {
            if (sourceRate <= 0 || monoSamples.Length == 0)
            {
                resampledFloats = Array.Empty<float>();
                return Array.Empty<byte>();
            }

            var ratio = sourceRate / (double)TARGET_SAMPLE_RATE;
            int estimatedSamples = (int)(monoSamples.Length / ratio) + 2;
            var output = new List<byte>(estimatedSamples * 2);
            var floatsOut = new List<float>(estimatedSamples);

            if (!_hasLastSample)
            {
                _lastMonoSample = monoSamples[0];
                _hasLastSample = true;
            }

            while (_resamplePhase < monoSamples.Length)
            {
                int index = (int)Math.Floor(_resamplePhase);
                double frac = _resamplePhase - index;

                float prev = index < 0 ? _lastMonoSample : monoSamples[index];
                // Interpolation stays within the current buffer; past its end the last sample is
                // reused.
                float next = (index + 1) < monoSamples.Length ? monoSamples[index + 1] : monoSamples[monoSamples.Length - 1];
                float sample = (float)(prev + ((next - prev) * frac));

                floatsOut.Add(sample);
                // Each output sample is written both as a float and as 16-bit little-endian PCM,
                // so the two outputs always have the same sample count.
                short val = (short)Math.Clamp(sample * 32767f, short.MinValue, short.MaxValue);
                output.Add((byte)(val & 0xFF));
                output.Add((byte)((val >> 8) & 0xFF));

                _resamplePhase += ratio;
            }

            // Rebases the phase onto the start of the next buffer.
            _resamplePhase -= monoSamples.Length;
            _lastMonoSample = monoSamples[monoSamples.Length - 1];

            resampledFloats = floatsOut.ToArray();
            return output.ToArray();
        }

        /// <summary>
        /// Builds a canonical 44-byte RIFF/WAVE header for 16 kHz mono 16-bit PCM and appends the
        /// data. Example: 20000 bytes with 5120 trimmed keep 14880. A trim that would leave fewer
        /// than 12800 bytes is reduced to keep 12800, or all the bytes if there are fewer.
        /// </summary>
        private static byte[] WrapWithWavHeader(byte[] pcmData, int trimTrailingBytes)
        {
            int usable = pcmData.Length - Math.Max(0, trimTrailingBytes);
            usable -= usable % 2;
            if (usable < MIN_SPEECH_BYTES)
            {
                usable = Math.Min(pcmData.Length, MIN_SPEECH_BYTES);
            }

            using var ms = new MemoryStream(44 + usable);
            using var writer = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);

            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 36 header bytes plus the data.
            writer.Write(36 + usable);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)TARGET_CHANNELS);
            writer.Write(TARGET_SAMPLE_RATE);
            writer.Write(BYTES_PER_SECOND);
            writer.Write((short)(TARGET_CHANNELS * TARGET_BITS_PER_SAMPLE / 8));
            writer.Write((short)TARGET_BITS_PER_SAMPLE);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(usable);
            writer.Write(pcmData, 0, usable);
            writer.Flush();

            return ms.ToArray();
        }

        /// <summary>
        /// A cheap local check that a segment sounds like speech. It slides 25 ms frames with a 15
        /// ms hop: at 16 kHz, 400 and 240 samples, with pitch lags of 47 to 200 samples (about 340
        /// Hz down to 80 Hz). It rejects input under 0.2 s, input with no voiced frames, input
        /// whose tone power lies mostly outside the speech tones, and steady unpitched sound.
        /// </summary>
        private static bool IsLikelyHumanSpeech(List<float> samples, int sampleRate)
        {
            if (samples == null || samples.Count < TARGET_SAMPLE_RATE / 5 || sampleRate <= 0)
            {
                return false;
            }

            int frameSize = Math.Max(256, sampleRate * 25 / 1000);
            int hop = Math.Max(128, sampleRate * 15 / 1000);
            if (samples.Count < frameSize)
            {
                return false;
            }

            int minLag = Math.Max(4, (int)(sampleRate / 340f));
            int maxLag = Math.Min(frameSize - 2, (int)(sampleRate / 80f));

            int frames = 0;
            int voicedFrames = 0;
            int periodicFrames = 0;
            int spectralFrames = 0;
            double rmsSum = 0.0;
            double rmsSquaredSum = 0.0;
            double spectralSpeechPower = 0.0;
            double spectralRumblePower = 0.0;

            for (int start = 0; start + frameSize <= samples.Count; start += hop)
            {
                double energy = 0.0;
                for (int i = 0; i < frameSize; i++)
                {
                    float s = samples[start + i];
                    energy += s * s;
                }

                double rms = Math.Sqrt(energy / frameSize);
                rmsSum += rms;
                rmsSquaredSum += rms * rms;
                frames++;

                // Quiet frames count toward the level statistics but skip the pitch and tone
                // tests.
                if (rms < SPEECH_CONTINUE_RMS)
                {
                    continue;
                }

                voicedFrames++;
                // Highest normalized autocorrelation over the pitch lags, computed on every second
                // sample to halve the cost. A value of 0.42 or more marks the frame as periodic.
                double maxHarmonicity = 0.0;
                for (int lag = minLag; lag <= maxLag; lag++)
                {
                    double dot = 0.0;
                    double xx = 0.0;
                    double yy = 0.0;
                    int count = frameSize - lag;

                    for (int i = 0; i < count; i += 2)
                    {
                        float x = samples[start + i];
                        float y = samples[start + i + lag];
                        dot += x * y;
                        xx += x * x;
                        yy += y * y;
                    }

                    double denom = Math.Sqrt(xx * yy);
                    if (denom > 1e-9)
                    {
                        double correlation = dot / denom;
                        if (correlation > maxHarmonicity)
                        {
                            maxHarmonicity = correlation;
                        }
                    }
                }

                if (maxHarmonicity >= 0.42)
                {
                    periodicFrames++;
                }

                // Tone power is sampled from the first 32 loud frames only. The speech tones (180,
                // 450, 1000 and 2200 Hz) are compared with a low hum at 55 Hz and a hiss at 6000
                // Hz.
                if (spectralFrames < 32)
                {
                    spectralFrames++;
                    spectralSpeechPower +=
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 180f) +
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 450f) +
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 1000f) +
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 2200f);
                    spectralRumblePower +=
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 55f) +
                        ComputeGoertzelPower(samples, start, frameSize, sampleRate, 6000f);
                }
            }

            if (frames == 0 || voicedFrames == 0)
            {
                return false;
            }

            double spectralTotal = spectralSpeechPower + spectralRumblePower;
            if (spectralTotal <= 1e-9)
            {
                return false;
            }

            // At least 22% of the sampled tone power must fall on the speech tones.
            double speechFormantRatio = spectralSpeechPower / spectralTotal;
            if (speechFormantRatio < 0.22)
            {
                return false;
            }

            double meanRms = rmsSum / frames;
            double variance = Math.Max(0.0, (rmsSquaredSum / frames) - (meanRms * meanRms));
            // Spread is the coefficient of variation of frame RMS. Sound at a steady level with no
            // periodic frame, such as a constant hum or noise, gives a low spread and is rejected.
            double rmsSpread = meanRms > 1e-6 ? Math.Sqrt(variance) / meanRms : 0.0;
            if (periodicFrames == 0 && rmsSpread < 0.25)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goertzel power of one frequency over a frame. q1 and q0 hold the last two filter states,
        /// and the final expression is the squared magnitude at targetFreq, clamped at 0 against
        /// rounding.
        /// </summary>
        private static double ComputeGoertzelPower(List<float> samples, int start, int length, int sampleRate, float targetFreq)
        {
            double normalizedFreq = (2.0 * Math.PI * targetFreq) / sampleRate;
            double coeff = 2.0 * Math.Cos(normalizedFreq);

            double q0 = 0;
            double q1 = 0;

            for (int i = 0; i < length; i++)
            {
                double q2 = coeff * q1 - q0 + samples[start + i];
                q0 = q1;
                q1 = q2;
            }

            return Math.Max(0.0, (q1 * q1 + q0 * q0) - (q1 * q0 * coeff));
        }

        /// <summary>
        /// Clears the energy path and the resampler. Callers that need it reset diarization and
        /// voice detector state separately.
        /// </summary>
        private void ResetState()
        {
            _preRollBuffer.Clear();
            _preRollFloats.Clear();
            _activeSpeechStream.SetLength(0);
            _activeSpeechFloats.Clear();
            _inSpeech = false;
            _trailingSilenceBytes = 0;
            _speechPeakRms = 0f;
            _resamplePhase = 0;
            _lastMonoSample = 0;
            _hasLastSample = false;
        }

        /// <summary>
        /// Stops first, which may dispatch a last segment, then releases the stream and the
        /// detector. The detector is released under the lock, like every other access to it.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _activeSpeechStream.Dispose();
            lock (_captureLock)
            {
                _voiceDetector?.Dispose();
                _voiceDetector = null;
            }
        }
    }
}
