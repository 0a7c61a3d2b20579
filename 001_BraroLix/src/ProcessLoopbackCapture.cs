/*
 * Captures the audio played by one process, optionally together with its child processes, as 48
 * kHz stereo 16-bit PCM. StartAsync creates the object and asks Core Audio to activate an
 * IAudioClient for that process ID, then awaits a TaskCompletionSource that the completion handler
 * settles on a system thread. After activation it runs Initialize, SetEventHandle, GetService and
 * Start in that order. A background thread then waits on an auto-reset event, drains every ready
 * packet and raises DataAvailable with a new array for each packet, or raises Error once and ends
 * if a call fails. Stop or Dispose ends that thread and releases the COM objects.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLix;

/// <summary>
/// Captures the audio of a target process (and optionally its process tree) through
/// WASAPI process loopback, then reads it in event-driven shared mode.
///
/// The activation completion handler runs on a worker thread; the result is awaited
/// asynchronously.
/// </summary>
public sealed class ProcessLoopbackCapture : IDisposable
{
    /// <summary>
    /// Virtual device path given to activation; which process is captured comes from the activation
    /// blob, not from this path.
    /// </summary>
    private const string VirtualDeviceInterfacePath = "VAD\\Process_Loopback";

    private readonly Action<string>? _log;
    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private EventWaitHandle? _frameEvent;
    private Thread? _thread;
    /// <summary>
    /// Volatile because Stop writes the flag on the caller's thread while the capture thread reads
    /// it after every wait.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Bytes per frame, copied from the format's block align (4 for 16-bit stereo); it sizes each
    /// packet copy.
    /// </summary>
    private int _bytesPerFrame;
    /// <summary>
    /// Set to 1 by the first of Stop and the capture thread's end; the second one releases.
    /// </summary>
    private int _releaseHandoff;

    /// Raw interleaved little-endian PCM, delivered from the event thread.
    public event Action<byte[]>? DataAvailable;
    public event Action<string>? Error;

    /// Format string to hand ffmpeg.
    public string FfmpegSampleFormat => "s16le";
    /// <summary>
    /// Matches the format built by Pcm16Stereo48k; the AUTOCONVERTPCM flag asks the audio engine to
    /// convert and resample into this format.
    /// </summary>
    public int SampleRate => 48000;
    public int Channels => 2;

    /// <summary>
    /// Private, so callers receive an instance only from StartAsync, after startup has finished
    /// without throwing.
    /// </summary>
    private ProcessLoopbackCapture(Action<string>? log) { _log = log; }

    public static Task<ProcessLoopbackCapture> StartAsync(int pid, bool includeProcessTree = true) =>
        StartAsync(pid, includeProcessTree, CancellationToken.None, null);

    public static async Task<ProcessLoopbackCapture> StartAsync(
        int targetPid, bool includeProcessTree, CancellationToken ct, Action<string>? log = null)
    {
        var cap = new ProcessLoopbackCapture(log);
        // A start that fails part-way releases what it has already activated.
        try { await cap.StartInternalAsync(targetPid, includeProcessTree, ct).ConfigureAwait(false); }
        catch { cap.Dispose(); throw; }
        return cap;
    }

    private async Task StartInternalAsync(int targetPid, bool includeProcessTree, CancellationToken ct)
    {
        _log?.Invoke($"[AppLoopback] Target PID={targetPid} mode={(includeProcessTree ? "IncludeTree" : "ExcludeTree")}");
        // The activation call and the interface calls run with this thread in COM's multithreaded
        // apartment.
        EnsureComInitialized();
        var actParams = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = unchecked((uint)targetPid),
                ProcessLoopbackMode = includeProcessTree
                    ? PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                    : PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE,
            },
        };
        // PROPVARIANT can only carry the activation struct as a pointer to a blob, so the struct
        // is copied into unmanaged memory. Both buffers stay allocated until the awaited
        // activation has finished, because the finally blocks run after the await.
        int actSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
        IntPtr actPtr = Marshal.AllocHGlobal(actSize);
        try
        {
            Marshal.StructureToPtr(actParams, actPtr, false);
            // With VT_BLOB, activation reads cbSize bytes from pBlobData, here the 12-byte
            // activation parameters.
            var prop = new PROPVARIANT
            {
                vt = 65, // VT_BLOB
                wReserved1 = 0, wReserved2 = 0, wReserved3 = 0,
                blob = new BLOB { cbSize = (uint)actSize, pBlobData = actPtr },
            };
            IntPtr propPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PROPVARIANT>());
            try
            {
                Marshal.StructureToPtr(prop, propPtr, false);
                // RunContinuationsAsynchronously stops the code after the await from running
                // inline on the system thread that calls ActivateCompleted.
                var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

                var handler = new ActivateHandler(_log, tcs);
                var iidAudioClient = new Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
                _log?.Invoke($"[AppLoopback] ActivateAudioInterfaceAsync('{VirtualDeviceInterfacePath}', IID_IAudioClient, blobSize={actSize})…");
                // This result only says whether the request was accepted; the outcome of the
                // activation itself arrives through the handler.
                int activateHr = ActivateAudioInterfaceAsync(VirtualDeviceInterfacePath, ref iidAudioClient, propPtr, handler, out IntPtr operation);
                if (operation != IntPtr.Zero) Marshal.Release(operation);
                _log?.Invoke($"[AppLoopback] ActivateAudioInterfaceAsync hr=0x{activateHr:X8} ({HrToString(activateHr)})");
                if (activateHr < 0) Marshal.ThrowExceptionForHR(activateHr);

                // Cancelling the token makes the await throw TaskCanceledException; the
                // registration is removed when this block exits.
                using var registration = ct.Register(() => tcs.TrySetCanceled(ct));

                object activated = await tcs.Task.ConfigureAwait(false);
                // A successful activation can still return null or a different object, and both
                // cases are reported as E_NOINTERFACE.
                if (activated is not IAudioClient ac)
                {
                    string detail = activated is null ? "activatedInterface is null" : $"activatedInterface type={activated.GetType().FullName}";
                    throw new COMException($"Activation returned non-IAudioClient. {detail}", unchecked((int)0x80004002)); // E_NOINTERFACE
                }
                _audioClient = ac;
            }
            finally { Marshal.FreeHGlobal(propPtr); }
        }
        finally { Marshal.FreeHGlobal(actPtr); }

        // Auto-reset, so each WaitOne consumes one signal and the next wait blocks until the
        // engine signals again.
        _frameEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        var fmt = WAVEFORMATEX.Pcm16Stereo48k();
        // The unit is 100 ns, so 1,000,000 units request a 100 ms buffer; the size actually
        // granted is what GetBufferSize reports.
        const long BufferDuration100ns = 1_000_000L; // 100 ms
        AUDCLNT_STREAMFLAGS flags = AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_LOOPBACK
                                  | AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_EVENTCALLBACK
                                  | AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM
                                  | AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY;

        // Shared mode with periodicity 0 and no session GUID. The event-callback flag makes the
        // engine signal _frameEvent, which is registered through SetEventHandle before Start.
        int initHr = _audioClient!.Initialize(
            AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED,
            flags, BufferDuration100ns, 0, ref fmt, IntPtr.Zero);
        _log?.Invoke($"[AppLoopback] IAudioClient.Initialize hr=0x{initHr:X8} ({HrToString(initHr)})");
        if (initHr < 0) Marshal.ThrowExceptionForHR(initHr);

        int seHr = _audioClient.SetEventHandle(_frameEvent.SafeWaitHandle.DangerousGetHandle());
        _log?.Invoke($"[AppLoopback] SetEventHandle hr=0x{seHr:X8} ({HrToString(seHr)})");
        if (seHr < 0) Marshal.ThrowExceptionForHR(seHr);

        int gbsHr = _audioClient.GetBufferSize(out uint bufferFrames);
        _log?.Invoke($"[AppLoopback] GetBufferSize hr=0x{gbsHr:X8} ({HrToString(gbsHr)}), frames={bufferFrames}");
        if (gbsHr < 0) Marshal.ThrowExceptionForHR(gbsHr);
        // 2 channels × 2 bytes gives 4 bytes per frame.
        _bytesPerFrame = fmt.nBlockAlign;

        var iidCaptureClient = new Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"); // IID_IAudioCaptureClient
        int gsHr = _audioClient.GetService(ref iidCaptureClient, out object captureObj);
        _log?.Invoke($"[AppLoopback] GetService(IAudioCaptureClient) hr=0x{gsHr:X8} ({HrToString(gsHr)})");
        if (gsHr < 0) Marshal.ThrowExceptionForHR(gsHr);
        _captureClient = (IAudioCaptureClient)captureObj;

        int startHr = _audioClient.Start();
        _log?.Invoke($"[AppLoopback] Start hr=0x{startHr:X8} ({HrToString(startHr)})");
        if (startHr < 0) Marshal.ThrowExceptionForHR(startHr);

        // The flag is set before the thread starts, so the loop's first test succeeds.
        _running = true;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = "ProcessLoopbackCapture" };
        _thread.Start();
    }

    private void CaptureThread()
    {
        try
        {
            while (_running)
            {
                // The 500 ms timeout lets the loop check _running again even when no signal
                // arrives.
                _frameEvent!.WaitOne(500);
                if (!_running) break;

                // One signal can cover several packets, so the loop keeps draining until
                // GetNextPacketSize reports 0 frames or Stop clears the flag.
                while (_running)
                {
                    int hr0 = _captureClient!.GetNextPacketSize(out uint packet);
                    if (hr0 < 0) Marshal.ThrowExceptionForHR(hr0);
                    if (packet == 0) break;

                    int hr = _captureClient.GetBuffer(out IntPtr data, out uint frames, out uint flags,
                                                     out _, out _);
                    if (hr < 0) Marshal.ThrowExceptionForHR(hr);

                    // For example, a 480-frame packet gives 1920 bytes. An overflow throws here,
                    // which ends the thread through the catch block.
                    int byteCount = checked((int)frames * _bytesPerFrame);
                    var bytes = new byte[byteCount];
                    // A packet flagged silent, or one without a data pointer, is delivered as a
                    // zero-filled array of the same length, so the byte count still matches the
                    // number of frames.
                    if ((flags & 2u) == 0 && data != IntPtr.Zero && byteCount > 0) // AUDCLNT_BUFFERFLAGS_SILENT
                        Marshal.Copy(data, bytes, 0, byteCount);

                    // The data is copied before ReleaseBuffer hands the buffer back to the engine,
                    // and DataAvailable runs only after the release, so a slow handler does not
                    // hold the engine's buffer.
                    int hrRel = _captureClient.ReleaseBuffer(frames);
                    if (hrRel < 0) Marshal.ThrowExceptionForHR(hrRel);

                    // Handlers run on the capture thread, and each call receives a newly allocated
                    // array.
                    DataAvailable?.Invoke(bytes);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends the capture loop. Error receives only the exception type and
            // message, while the log receives the full exception.
            Error?.Invoke(ex.GetType().Name + ": " + ex.Message);
            _log?.Invoke("[AppLoopback] ERROR: " + ex);
        }
        // Stop came first and left the release to this thread, so it releases now.
        finally { if (Interlocked.Exchange(ref _releaseHandoff, 1) == 1) Stop(); }
    }

    public void Dispose()
    {
        // Exceptions from Stop are swallowed so that Dispose does not throw.
        try { Stop(); } catch { }
    }

    public void Stop()
    {
        // Clearing the flag and setting the event wakes the thread so it can leave its wait. The
        // COM objects are released after a join of up to one second. Called from a DataAvailable
        // handler, or with one still running after that second, the thread still uses them, so
        // whichever of this call and the thread's end comes second releases them.
        _running = false;
        try { _frameEvent?.Set(); } catch { }
        try { _audioClient?.Stop(); } catch { }
        if (_thread is { IsAlive: true } thread && (thread == Thread.CurrentThread || !thread.Join(1000))
            && Interlocked.Exchange(ref _releaseHandoff, 1) == 0) return;
        // FinalReleaseComObject drops every runtime reference to the object. The fields are then
        // nulled, so a second Stop or Dispose finds nothing to release.
        if (_captureClient != null) Marshal.FinalReleaseComObject(_captureClient);
        if (_audioClient != null) Marshal.FinalReleaseComObject(_audioClient);
        _captureClient = null;
        _audioClient = null;
        _frameEvent?.Dispose();
        _frameEvent = null;
        _thread = null;
    }

    /// <summary>
    /// Win32Exception supplies the system message for the code. 0 is reported as S_OK, and any
    /// failure while formatting falls back to the text HRESULT.
    /// </summary>
    private static string HrToString(int hr)
    {
        try
        {
            if (hr == 0) return "S_OK";
            var ex = new Win32Exception(hr);
            return ex.Message;
        }
        catch { return "HRESULT"; }
    }

    private static void EnsureComInitialized()
    {
        CoInitializeEx(IntPtr.Zero, COINIT.COINIT_MULTITHREADED);
    }

    private sealed class ActivateHandler : IActivateAudioInterfaceCompletionHandler
    {
        private readonly Action<string>? _log;
        private readonly TaskCompletionSource<object> _tcs;
        public ActivateHandler(Action<string>? log, TaskCompletionSource<object> tcs) { _log = log; _tcs = tcs; }

        /// <summary>
        /// Called by the system when activation finishes. A failed fetch, a failed activation, an
        /// exception or the activated object each settles the task at most once, and 0 is returned
        /// in every case.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                // hr says whether the result could be fetched and actHr whether the activation
                // itself succeeded; a failure in either one faults the task.
                int hr = activateOperation.GetActivateResult(out int actHr, out object activated);
                _log?.Invoke($"[AppLoopback] ActivateCompleted: opHr=0x{hr:X8} ({HrToString(hr)}), actHr=0x{actHr:X8} ({HrToString(actHr)}), activatedNull={activated is null}");
                if (hr < 0) { _tcs.TrySetException(Marshal.GetExceptionForHR(hr)!); return 0; }
                if (actHr < 0) { _tcs.TrySetException(Marshal.GetExceptionForHR(actHr)!); return 0; }
                // After a cancelled wait nobody takes the client, so it is released here.
                if (!_tcs.TrySetResult(activated) && activated != null) Marshal.FinalReleaseComObject(activated);
            }
            catch (Exception ex) { _tcs.TrySetException(ex); }
            return 0;
        }
    }

    // ---- PInvoke / COM ---- //

    private enum AUDCLNT_SHAREMODE : int { AUDCLNT_SHAREMODE_SHARED = 0, AUDCLNT_SHAREMODE_EXCLUSIVE = 1 }

    [Flags]
    private enum AUDCLNT_STREAMFLAGS : uint
    {
        AUDCLNT_STREAMFLAGS_LOOPBACK            = 0x00020000,
        AUDCLNT_STREAMFLAGS_EVENTCALLBACK       = 0x00040000,
        AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM      = 0x80000000,
        AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000,
    }

    /// <summary>
    /// Sequential layout follows the native field order, and cbSize 0 means no extra format bytes
    /// follow the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint   nSamplesPerSec;
        public uint   nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;

        public static WAVEFORMATEX Pcm16Stereo48k()
        {
            const ushort ch = 2, bits = 16;
            const uint rate = 48000;
            // block = 2 × (16 / 8) = 4 bytes per frame, and avg = 48000 × 4 = 192000 bytes per
            // second.
            ushort block = (ushort)(ch * (bits / 8));
            uint   avg   = rate * block;
            return new WAVEFORMATEX { wFormatTag = 1, nChannels = ch, nSamplesPerSec = rate,
                                      nAvgBytesPerSec = avg, nBlockAlign = block, wBitsPerSample = bits, cbSize = 0 };
        }
    }

    /// <summary>
    /// The methods are declared in vtable order, so none may be removed or reordered even if
    /// unused. PreserveSig returns the raw HRESULT instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(AUDCLNT_SHAREMODE ShareMode, AUDCLNT_STREAMFLAGS StreamFlags, long hnsBufferDuration, long hnsPeriodicity, ref WAVEFORMATEX pFormat, IntPtr AudioSessionGuid);
        [PreserveSig] int GetBufferSize(out uint pNumBufferFrames);
        [PreserveSig] int GetStreamLatency(out long phnsLatency);
        [PreserveSig] int GetCurrentPadding(out uint pNumPaddingFrames);
        [PreserveSig] int IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, ref WAVEFORMATEX pFormat, IntPtr ppClosestMatch);
        [PreserveSig] int GetMixFormat(out IntPtr ppDeviceFormat);
        [PreserveSig] int GetDevicePeriod(out long phnsDefaultDevicePeriod, out long phnsMinimumDevicePeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr eventHandle);
        [PreserveSig] int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }

    /// <summary>
    /// The same vtable-order rule applies here: GetBuffer, ReleaseBuffer, GetNextPacketSize.
    /// </summary>
    [ComImport]
    [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr ppData, out uint pNumFramesToRead, out uint pdwFlags, out ulong pu64DevicePosition, out ulong pu64QPCPosition);
        [PreserveSig] int ReleaseBuffer(uint NumFramesRead);
        [PreserveSig] int GetNextPacketSize(out uint pNumFramesInNextPacket);
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    /// <summary>
    /// Sequential layout makes Marshal.SizeOf return 12: the 4-byte activation type followed by the
    /// 8-byte loopback parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
        public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }

    private enum AUDIOCLIENT_ACTIVATION_TYPE : uint
    {
        AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT = 0,
        AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1,
    }

    private enum PROCESS_LOOPBACK_MODE : uint
    {
        PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0,
        PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
    {
        public uint TargetProcessId;
        public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
    }

    /// <summary>
    /// Only the blob member is modelled. vt and the three reserved fields fill 8 bytes, and the
    /// BLOB follows where the native union starts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROPVARIANT
    {
        public ushort   vt;
        public ushort   wReserved1;
        public ushort   wReserved2;
        public ushort   wReserved3;
        public BLOB     blob;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BLOB
    {
        public uint   cbSize;
        public IntPtr pBlobData;
    }

    /// <summary>
    /// Returns as soon as the request is queued, and the result arrives through the handler; the
    /// caller releases the operation pointer.
    /// </summary>
    [DllImport("mmdevapi.dll", CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        [MarshalAs(UnmanagedType.Interface)] IActivateAudioInterfaceCompletionHandler completionHandler,
        out IntPtr activationOperation);

    [Flags]
    private enum COINIT : uint { COINIT_MULTITHREADED = 0 }

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr pvReserved, COINIT dwCoInit);
}
