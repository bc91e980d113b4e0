/*
 * Records the audio that one process and its child processes play, through the Windows per-process
 * loopback device, and delivers it as PCM blocks through NAudio's IWaveIn events. StartRecording
 * starts a background MTA thread that activates the loopback audio client, initializes it with
 * WaveFormat, gets the capture client and starts the stream. That thread then signals back, so any
 * setup error is thrown from StartRecording itself. It then waits on the stop event, the audio
 * event or a short poll, drains packets into DataAvailable, and on exit releases its COM objects
 * and raises RecordingStopped. StopRecording and Dispose clear _isCapturing, signal _stopEvent and
 * briefly join the thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace Translumo.Processing.Audio;

/// <summary>
/// Captures the render audio of a single process (and its child processes) through the
/// Windows 10 per-process loopback virtual audio device "VAD\\Process_Loopback".
/// Activation, the audio client and the capture client are wired up directly in interop.
/// </summary>
public sealed partial class ProcessLoopbackCapture : IWaveIn, IDisposable
{
    // Requires Windows 10 build 19041 or later and the AudioClient*_ActivationParams struct.
    private const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";
    /// <summary>
    /// WASAPI share mode, stream flags and buffer flag bits; CaptureLoop ORs the stream flags into
    /// three candidate sets, and ReadAvailablePackets tests the silent bit.
    /// </summary>
    private const int AUDCLNT_SHAREMODE_SHARED = 0;
    private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    private const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
    private const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
    private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x00000002;
    /// <summary>
    /// Values written into AUDIOCLIENT_ACTIVATION_PARAMS to request process loopback that includes
    /// the target's whole process tree.
    /// </summary>
    private const int AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
    private const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;

    /// <summary>
    /// Same identifiers as the Guid attributes on the IAudioClient and IAudioCaptureClient
    /// interfaces below; passed by ref to activation and GetService.
    /// </summary>
    private static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    /// <summary>
    /// Serializes StartRecording and StopRecording so only one capture thread is created or stopped
    /// at a time.
    /// </summary>
    private readonly object _sync = new();
    private readonly int _processId;
    private Thread? _captureThread;
    private ManualResetEvent? _stopEvent;
    /// <summary>
    /// Read on the capture thread in its loop and in ReadAvailablePackets without the lock;
    /// clearing it ends both loops at their next check.
    /// </summary>
    private volatile bool _isCapturing;

    public ProcessLoopbackCapture(int processId)
    {
        // The id becomes TargetProcessId in the activation params, so zero and negative values are
        // rejected here instead of at activation.
        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId));
        }

        _processId = processId;
        // Default 44100 Hz, 16-bit stereo gives a BlockAlign of 4 bytes per frame. CaptureLoop
        // reads WaveFormat once when it starts, so a new format only applies to the next
        // StartRecording.
        WaveFormat = new WaveFormat(44100, 16, 2);
    }

    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        ManualResetEventSlim initReady;
        Exception? initException;
        lock (_sync)
        {
            if (_isCapturing)
            {
                return;
            }

            // Each start gets a fresh, unsignalled stop event; a previous run may have left the
            // old one set.
            _stopEvent?.Dispose();
            _stopEvent = new ManualResetEvent(false);
            initReady = new ManualResetEventSlim(false);
            initException = null;
            _isCapturing = true;

            // initException is captured by the lambda, so when CaptureLoop writes it by ref, this
            // method sees the value once initReady is set.
            _captureThread = new Thread(() => CaptureLoop(initReady, ref initException))
            {
                IsBackground = true,
                Name = $"ProcessLoopback-{_processId}"
            };
            // MTA lets the COM audio objects be created and called on this thread without a
            // message pump.
            _captureThread.SetApartmentState(ApartmentState.MTA);
            _captureThread.Start();
            // Waits at most 5 s for the capture thread to signal either a successful Start or a
            // setup failure; no signal by then counts as a failed start. This method holds _sync
            // for that whole time.
            if (!initReady.Wait(5000))
            {
                initException = new TimeoutException("Process loopback capture did not start within 5 seconds.");
            }
            initReady.Dispose();

            // Covers both a setup exception from the thread and the timeout. Clearing the flag and
            // setting the stop event make a thread that is still running leave its loop on its
            // own.
            if (initException != null)
            {
                _isCapturing = false;
                _stopEvent?.Set();
                throw initException;
            }
        }
    }

    public void StopRecording()
    {
        Thread? thread;
        lock (_sync)
        {
            if (!_isCapturing)
            {
                return;
            }

            _isCapturing = false;
            _stopEvent?.Set();
            thread = _captureThread;
        }

        // Skips the join when called from the capture thread itself, such as from a DataAvailable
        // or RecordingStopped handler, which would otherwise wait on itself.
        if (thread != null && !ReferenceEquals(Thread.CurrentThread, thread))
        {
            // Waits at most 1.5 s; if the thread has not ended by then, the method returns anyway.
            thread.Join(1500);
        }
    }

    private void CaptureLoop(ManualResetEventSlim initReady, ref Exception? initException)
    {
        IAudioClient? audioClient = null;
        IAudioCaptureClient? captureClient = null;
        AutoResetEvent? captureEvent = null;
        Exception? loopError = null;
        try
        {
            audioClient = ActivateProcessLoopbackClient(_processId);

            var channels = WaveFormat.Channels;
            var sampleRate = WaveFormat.SampleRate;
            var bitsPerSample = WaveFormat.BitsPerSample;
            var blockAlign = WaveFormat.BlockAlign;

            // Builds a PCM WAVEFORMATEX from WaveFormat. For the default, nAvgBytesPerSec = 44100
            // × 4 = 176400.
            var format = new WAVEFORMATEX
            {
                wFormatTag = 1,
                nChannels = (ushort)channels,
                nSamplesPerSec = (uint)sampleRate,
                nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
                nBlockAlign = (ushort)blockAlign,
                wBitsPerSample = (ushort)bitsPerSample,
                cbSize = 0
            };

            captureEvent = new AutoResetEvent(false);
            var useEventCallback = true;
            var wfxPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEFORMATEX>());
            try
            {
                Marshal.StructureToPtr(format, wfxPtr, false);
                var loopbackFlags = AUDCLNT_STREAMFLAGS_LOOPBACK
                                    | AUDCLNT_STREAMFLAGS_EVENTCALLBACK
                                    | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY
                                    | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM;
                // 200000 is the buffer duration in 100-ns units, which is 20 ms.
                var hr = audioClient.Initialize(
                    AUDCLNT_SHAREMODE_SHARED,
                    loopbackFlags,
                    200000,
                    0,
                    wfxPtr,
                    IntPtr.Zero);
                // First fallback drops the resampling and PCM auto-convert flags but keeps event
                // callback.
                if (hr < 0)
                {
                    var fallbackFlags = AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK;
                    hr = audioClient.Initialize(
                        AUDCLNT_SHAREMODE_SHARED,
                        fallbackFlags,
                        200000,
                        0,
                        wfxPtr,
                        IntPtr.Zero);
                }
                // Last attempt drops event callback and keeps resampling and auto-convert; the
                // loop then polls instead of waiting on captureEvent. If this also fails, the next
                // line throws and the error reaches StartRecording.
                if (hr < 0)
                {
                    useEventCallback = false;
                    var pollingFlags = AUDCLNT_STREAMFLAGS_LOOPBACK
                                       | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY
                                       | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM;
                    hr = audioClient.Initialize(
                        AUDCLNT_SHAREMODE_SHARED,
                        pollingFlags,
                        200000,
                        0,
                        wfxPtr,
                        IntPtr.Zero);
                }
                Marshal.ThrowExceptionForHR(hr);
            }
            finally
            {
                // The format only has to stay valid during Initialize, so it is freed whether or
                // not Initialize succeeded.
                Marshal.FreeHGlobal(wfxPtr);
            }

            if (useEventCallback)
            {
                // Only in event mode: the audio engine signals captureEvent when a buffer is
                // ready.
                Marshal.ThrowExceptionForHR(audioClient.SetEventHandle(captureEvent.SafeWaitHandle.DangerousGetHandle()));
            }

            var captureClientGuid = IID_IAudioCaptureClient;
            Marshal.ThrowExceptionForHR(audioClient.GetService(ref captureClientGuid, out var captureClientPtr));
            try
            {
                // GetObjectForIUnknown takes its own reference for the wrapper, so the raw pointer
                // from GetService is released right after in finally.
                captureClient = (IAudioCaptureClient?)Marshal.GetObjectForIUnknown(captureClientPtr);
            }
            finally
            {
                Marshal.Release(captureClientPtr);
            }

            Marshal.ThrowExceptionForHR(audioClient.Start());
            // Signalled only after Start succeeds; any earlier exception is handed to
            // StartRecording through initException instead.
            initReady.Set();

            // Index 0 is the stop event, so WaitAny returning 0 means stop was requested.
            var waitHandles = new WaitHandle[] { _stopEvent!, captureEvent };
            // For the default format, 44100 × 4 / 5 = 35280 bytes. ReadAvailablePackets replaces
            // it with a larger array if a packet needs more.
            var managedBuffer = new byte[sampleRate * blockAlign / 5]; // ~200ms, grows as needed
            while (_isCapturing)
            {
                if (useEventCallback)
                {
                    // A 50 ms timeout still falls through to reading packets, so data is drained
                    // even if an event is missed.
                    if (WaitHandle.WaitAny(waitHandles, 50) == 0)
                    {
                        break;
                    }

                    // Rechecked after waking, since StopRecording clears the flag before it sets
                    // the stop event.
                    if (!_isCapturing)
                    {
                        break;
                    }
                }
                else
                {
                    // Polling mode: checks for stop and reads packets about every 15 ms.
                    if (_stopEvent!.WaitOne(15) || !_isCapturing)
                    {
                        break;
                    }
                }

                ReadAvailablePackets(captureClient!, blockAlign, ref managedBuffer);
            }

            try
            {
                // Stop failures are ignored so the COM release and RecordingStopped in finally
                // still run.
                audioClient.Stop();
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Before initReady is set, StartRecording is still waiting and gets the exception.
            // After that, the error can only be reported through RecordingStopped.
            if (!initReady.IsSet)
            {
                initException = ex;
                initReady.Set();
            }
            else
            {
                loopError = ex;
            }
        }
        finally
        {
            if (captureClient != null)
            {
                // FinalReleaseComObject drops every reference the wrappers hold, releasing the
                // capture client before the audio client that produced it.
                Marshal.FinalReleaseComObject(captureClient);
            }
            if (audioClient != null)
            {
                Marshal.FinalReleaseComObject(audioClient);
            }
            captureEvent?.Dispose();

            // Raised on the capture thread on every exit: after stop, after a loop error, and also
            // after a failed start, when loopError is null.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(loopError));
        }
    }

    /// <summary>
    /// Drains every ready packet off the capture client into <see cref="DataAvailable"/>.
    /// </summary>
    private void ReadAvailablePackets(IAudioCaptureClient captureClient, int blockAlign, ref byte[] managedBuffer)
    {
        // Runs until no packet is ready, GetNextPacketSize fails, or capture is stopped.
        while (_isCapturing && captureClient.GetNextPacketSize(out var nextPacketSize) >= 0 && nextPacketSize != 0)
        {
            // When GetBuffer fails nothing was obtained, so the loop breaks before the try and
            // ReleaseBuffer is not called.
            if (captureClient.GetBuffer(out var dataPointer, out var framesRead, out var flags, out _, out _) < 0)
            {
                break;
            }

            try
            {
                // For example, 441 frames × 4 bytes = 1764 bytes.
                var byteCount = (int)framesRead * blockAlign;
                if (byteCount <= 0)
                {
                    // continue inside try still runs finally, so even an empty packet is released.
                    continue;
                }

                if (managedBuffer.Length < byteCount)
                {
                    managedBuffer = new byte[byteCount];
                }

                if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                {
                    // A packet flagged silent is delivered as zeros instead of being copied from
                    // its pointer.
                    Array.Clear(managedBuffer, 0, byteCount);
                }
                else if (dataPointer != IntPtr.Zero)
                {
                    Marshal.Copy(dataPointer, managedBuffer, 0, byteCount);
                }

                // The same array is passed on every call and overwritten by the next packet, so
                // handlers must copy the bytes before returning. Only the first byteCount bytes
                // are valid.
                DataAvailable?.Invoke(this, new WaveInEventArgs(managedBuffer, byteCount));
            }
            finally
            {
                // Each successful GetBuffer is paired with a ReleaseBuffer for the same frame
                // count before the next packet is requested.
                captureClient.ReleaseBuffer(framesRead);
            }
        }
    }

    private static IAudioClient ActivateProcessLoopbackClient(int processId)
    {
        // This struct is wrapped in a VT_BLOB PROPVARIANT and passed to
        // ActivateAudioInterfaceAsync as the activation params.
        var activationParams = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            TargetProcessId = (uint)processId,
            ProcessLoopbackMode = PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
        };

        var paramSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
        var paramsPtr = Marshal.AllocHGlobal(paramSize);
        var propPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PROPVARIANT_BLOB>());
        var handler = new ActivateCompletionHandler();

        try
        {
            Marshal.StructureToPtr(activationParams, paramsPtr, false);
            Marshal.StructureToPtr(new PROPVARIANT_BLOB
            {
                vt = 65, // VT_BLOB
                cbSize = (uint)paramSize,
                pBlobData = paramsPtr
            }, propPtr, false);

            var iid = IID_IAudioClient;
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK, ref iid, propPtr, handler, out var activationOperation));

            // Activation completes asynchronously through handler.ActivateCompleted; the params
            // memory has to stay allocated until then, which is why it is freed only in finally
            // after this wait.
            if (!handler.Wait(3000))
            {
                throw new TimeoutException("Timed out activating Windows per-process audio loopback.");
            }

            // Falls back to the operation returned by ActivateAudioInterfaceAsync if the callback
            // did not store one.
            if (handler.Operation == null)
            {
                handler.Operation = activationOperation;
            }

            // Two results are checked: whether GetActivateResult succeeded, and whether the
            // activation itself succeeded.
            Marshal.ThrowExceptionForHR(handler.Operation!.GetActivateResult(out var activateResult, out var activatedInterface));
            Marshal.ThrowExceptionForHR(activateResult);
            return (IAudioClient)activatedInterface;
        }
        finally
        {
            Marshal.FreeHGlobal(propPtr);
            Marshal.FreeHGlobal(paramsPtr);
            handler.Dispose();
        }
    }

    public void Dispose()
    {
        // Stops capture first, so the capture thread is done waiting on _stopEvent before it is
        // disposed.
        StopRecording();
        _stopEvent?.Dispose();
        _stopEvent = null;
    }

    #region Native (Windows 10 per-process app capture)

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        [MarshalAs(UnmanagedType.Interface)] IActivateAudioInterfaceCompletionHandler completionHandler,
        [MarshalAs(UnmanagedType.Interface)] out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Explicit offsets put the blob size and pointer after the 8-byte PROPVARIANT header, at 8 and
    /// 16, for a 24-byte total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PROPVARIANT_BLOB
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint cbSize;
        [FieldOffset(16)] public IntPtr pBlobData;
    }

    private struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public int ActivationType;
        // AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS follows (TargetProcessId, ProcessLoopbackMode)
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// Pack = 2 keeps the native layout of seven packed fields, 18 bytes with no padding before
    /// cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Implemented by ActivateCompletionHandler and called by the audio system when activation
    /// completes.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// Signalled by the async-activation machinery once the virtual loopback device has been
    /// activated. Agile so the activation callback may arrive on any thread.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class ActivateCompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject, IDisposable
    {
        private readonly ManualResetEventSlim _completed = new(false);

        public IActivateAudioInterfaceAsyncOperation? Operation { get; set; }

        /// <summary>
        /// Stores the operation before setting the event, so Operation is set by the time Wait
        /// returns true.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            Operation = activateOperation;
            _completed.Set();
            return 0;
        }

        public bool Wait(int timeoutMs) => _completed.Wait(timeoutMs);

        public void Dispose() => _completed.Dispose();
    }

    /// <summary>
    /// Methods are declared in native vtable order, including ones not called here, so each slot
    /// maps to the right native method.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    private interface IAudioClient
    {
        [PreserveSig]
        int Initialize(int shareMode, uint streamFlags, long hnsBufferDuration, long hnsPeriodicity, IntPtr pFormat, IntPtr audioSessionGuid);

        [PreserveSig]
        int GetBufferSize(out uint pNumBufferFrames);

        [PreserveSig]
        int GetStreamLatency(out long phnsLatency);

        [PreserveSig]
        int GetCurrentPadding(out uint pNumPaddingFrames);

        [PreserveSig]
        int IsFormatSupported(int shareMode, IntPtr pFormat, out IntPtr ppClosestMatch);

        [PreserveSig]
        int GetMixFormat(out IntPtr ppDeviceFormat);

        [PreserveSig]
        int GetDevicePeriod(out long phnsDefaultDevicePeriod, out long phnsMinimumDevicePeriod);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(IntPtr eventHandle);

        [PreserveSig]
        int GetService(ref Guid riid, out IntPtr ppv);
    }

    /// <summary>
    /// Only GetNextPacketSize, GetBuffer and ReleaseBuffer are used, from ReadAvailablePackets; all
    /// return HRESULTs that are checked by hand.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    private interface IAudioCaptureClient
    {
        [PreserveSig]
        int GetBuffer(out IntPtr ppData, out uint pNumFramesToRead, out uint pdwFlags, out ulong pu64DevicePosition, out ulong pu64QPCPosition);

        [PreserveSig]
        int ReleaseBuffer(uint numFramesRead);

        [PreserveSig]
        int GetNextPacketSize(out uint pNumFramesInNextPacket);
    }

    #endregion
}
