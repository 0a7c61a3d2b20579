/*
 * Captures the audio of one Windows process, and optionally its descendants, through process
 * loopback, and hands it out as 48 kHz stereo 16-bit PCM byte arrays. StartAsync puts the
 * activation parameters in a VT_BLOB PROPVARIANT, calls ActivateAudioInterfaceAsync, and awaits
 * the ActivateHandler callback, which completes a TaskCompletionSource with the IAudioClient. It
 * then initializes an event-driven shared loopback stream, gets the IAudioCaptureClient, starts
 * the stream and launches a background capture thread. That thread waits on the auto-reset event,
 * drains packets into DataAvailable, and reports an exception once through Error. Stop and the end
 * of the thread share _releaseHandoff, so the COM objects are released only after neither of them
 * still uses them.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLix
{
    /// <summary>
    /// Process-scoped WASAPI loopback capture of a single process's audio (optionally including descendants).
    ///
    /// Pure P/Invoke, event-driven polling on a separate capture thread.
    /// COM is initialized as MTA, the model used for ActivateAudioInterfaceAsync.
    /// </summary>
    public sealed class ProcessLoopbackCapture : IDisposable
    {
        // -------------------- Public API --------------------

        public event Action<byte[]>? DataAvailable;
        /// <summary>
        /// Both events are raised on the capture thread. DataAvailable gets a new array for each
        /// packet, frames × 4 bytes long, left as zeros when the packet is flagged silent. Error is
        /// raised once, with the exception's type name and message, when that thread stops on an
        /// exception.
        /// </summary>
        public event Action<string>? Error;

        /// <summary>
        /// These fixed values describe the format that WAVEFORMATEX.Pcm16Stereo48k passes to
        /// Initialize; AUTOCONVERTPCM asks the audio engine to deliver that format.
        /// </summary>
        public string FfmpegSampleFormat => "s16le";
        public int SampleRate => 48_000;
        public int Channels => 2;

        // -------------------- Ctor --------------------

        private readonly Action<string>? _log;

        /// <summary>
        /// Private, so an instance only comes from StartAsync, already started or disposed.
        /// </summary>
        private ProcessLoopbackCapture(Action<string>? log) { _log = log; }

        // -------------------- Public start --------------------

        /// <summary>
        /// Starts capture without cancellation and without logging.
        /// </summary>
        public static Task<ProcessLoopbackCapture> StartAsync(int pid, bool includeProcessTree = true)
            => StartAsync(pid, includeProcessTree, CancellationToken.None);

        /// <summary>
        /// The token is only observed while waiting for the activation callback. Once that wait is
        /// over, the rest of the start runs to completion or throws. Either way a failed start
        /// disposes the instance before rethrowing.
        /// </summary>
        public static async Task<ProcessLoopbackCapture> StartAsync(int targetPid, bool includeProcessTree, CancellationToken ct, Action<string>? log = null)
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

            // Always init COM as MTA on the calling thread (the CoInit reference is never released).
            EnsureComInitialized();

            // Only the process id and tree mode vary; the activation type always selects process
            // loopback, not a device endpoint.
            var actParams = new AUDIOCLIENT_ACTIVATION_PARAMS
            {
                ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
                ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
                {
                    TargetProcessId = (uint)targetPid,
                    ProcessLoopbackMode = includeProcessTree
                        ? PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                        : PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE,
                },
            };

            // The size covers the whole struct, including the nested loopback params, and is
            // reused as the blob's cbSize so native code reads exactly what was marshalled.
            int actSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
            IntPtr actPtr = Marshal.AllocHGlobal(actSize);
            try
            {
                Marshal.StructureToPtr(actParams, actPtr, fDeleteOld: false);
                var propVariant = new PROPVARIANT
                {
                    vt = (ushort)VarType.VT_BLOB,
                    wReserved1 = 0,
                    wReserved2 = 0,
                    wReserved3 = 0,
                    blob = new BLOB { cbSize = (uint)actSize, pBlobData = actPtr },
                };
                // The PROPVARIANT points into actPtr, so both buffers are freed only in the
                // finally blocks, after the activation wait has ended.
                IntPtr propVarPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PROPVARIANT>());
                try
                {
                    Marshal.StructureToPtr(propVariant, propVarPtr, fDeleteOld: false);

                    // RunContinuationsAsynchronously keeps the code after the await from running
                    // inline on whatever thread calls ActivateCompleted.
                    var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var handler = new ActivateHandler(_log, tcs);
                    // The IID comes from the Guid attribute on the ComImport interface below.
                    Guid iid = typeof(IAudioClient).GUID;

                    _log?.Invoke($"[AppLoopback] ActivateAudioInterfaceAsync('{VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK}', IID_IAudioClient, blobSize={actSize})…");
                    int hr = ActivateAudioInterfaceAsync(
                        VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK,
                        ref iid,
                        propVarPtr,
                        handler,
                        out IntPtr operation);
                    // The returned operation object is not needed, because the result arrives
                    // through the handler, so its reference is dropped at once.
                    if (operation != IntPtr.Zero) Marshal.Release(operation);
                    _log?.Invoke($"[AppLoopback] ActivateAudioInterfaceAsync hr=0x{hr:X8} ({HrToString(hr)})");
                    // A failed call never invokes the handler, so it throws here rather than
                    // awaiting a task that would never complete.
                    if (hr < 0) Marshal.ThrowExceptionForHR(hr);

                    // Cancellation only ends the wait; because the handler uses Try* calls, a
                    // callback that arrives after cancellation settles nothing and releases its client.
                    using (ct.Register(() => tcs.TrySetCanceled(ct)))
                    {
                        object? activated = await tcs.Task.ConfigureAwait(false);
                        // Both a null result and an object without IAudioClient end the start with
                        // a COMException that carries the HRESULT shown.
                        if (activated is not IAudioClient ac)
                        {
                            string detail = activated == null ? "activatedInterface is null" : $"activatedInterface type={activated.GetType().FullName}";
                            throw new COMException($"Activation returned non-IAudioClient. {detail}", unchecked((int)0x80004002));
                        }
                        _audioClient = ac;
                    }
                }
                finally { Marshal.FreeHGlobal(propVarPtr); }
            }
            finally { Marshal.FreeHGlobal(actPtr); }

            // Auto-reset, so each WaitOne in CaptureThread consumes one signal. The event exists
            // before SetEventHandle gives its handle to the client.
            _frameEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset);

            var fmt = WAVEFORMATEX.Pcm16Stereo48k();
            // 1,000,000 × 100 ns = 100 ms of engine buffer.
            long bufferDur100ns = 1_000_000; // 100ms
            var streamFlags = AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_LOOPBACK |
                              AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_EVENTCALLBACK |
                              AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM |
                              AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY;

            // EVENTCALLBACK makes the engine signal the handle given in SetEventHandle when data
            // is ready, so that call has to follow Initialize.
            int initHr = _audioClient!.Initialize(
                AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED,
                streamFlags,
                bufferDur100ns,
                0,
                ref fmt,
                IntPtr.Zero);
            _log?.Invoke($"[AppLoopback] IAudioClient.Initialize hr=0x{initHr:X8} ({HrToString(initHr)})");
            if (initHr < 0) Marshal.ThrowExceptionForHR(initHr);

            // DangerousGetHandle takes no reference on the handle. Stop releases the audio client
            // before it disposes the event.
            int seHr = _audioClient.SetEventHandle(_frameEvent.SafeWaitHandle.DangerousGetHandle());
            _log?.Invoke($"[AppLoopback] SetEventHandle hr=0x{seHr:X8} ({HrToString(seHr)})");
            if (seHr < 0) Marshal.ThrowExceptionForHR(seHr);

            // The buffer size is only logged; packet sizes come from GetNextPacketSize.
            int gbHr = _audioClient.GetBufferSize(out uint bufSize);
            _log?.Invoke($"[AppLoopback] GetBufferSize hr=0x{gbHr:X8} ({HrToString(gbHr)}), frames={bufSize}");
            if (gbHr < 0) Marshal.ThrowExceptionForHR(gbHr);

            // 2 channels × 2 bytes = 4 bytes per frame, so a 480-frame packet becomes 1,920 bytes.
            _bytesPerFrame = fmt.nBlockAlign;

            Guid iidCapture = typeof(IAudioCaptureClient).GUID;
            int gsHr = _audioClient.GetService(ref iidCapture, out object captureObj);
            _log?.Invoke($"[AppLoopback] GetService(IAudioCaptureClient) hr=0x{gsHr:X8} ({HrToString(gsHr)})");
            if (gsHr < 0) Marshal.ThrowExceptionForHR(gsHr);
            _captureClient = (IAudioCaptureClient)captureObj;

            // Starting comes last, after every interface the capture thread needs has been
            // obtained.
            int startHr = _audioClient.Start();
            _log?.Invoke($"[AppLoopback] Start hr=0x{startHr:X8} ({HrToString(startHr)})");
            if (startHr < 0) Marshal.ThrowExceptionForHR(startHr);

            // The flag is set before the thread starts; otherwise its loop would exit at once.
            _running = true;
            // A background thread, so it does not keep the process alive.
            _thread = new Thread(CaptureThread) { IsBackground = true, Name = "ProcessLoopbackCapture" };
            _thread.Start();
        }

        private void CaptureThread()
        {
            try
            {
                while (_running)
                {
                    // The 500 ms timeout makes the loop recheck _running even if no signal comes;
                    // Stop also sets the event to wake it at once.
                    _frameEvent!.WaitOne(500);
                    if (!_running) break;

                    // One signal can cover several queued packets, so this loop drains until the
                    // next packet size is zero or Stop clears the flag.
                    while (_running)
                    {
                        int hr = _captureClient!.GetNextPacketSize(out uint numFramesInPacket);
                        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                        if (numFramesInPacket == 0) break;

                        // The read length is taken from numFramesToRead, not from the earlier
                        // packet size.
                        hr = _captureClient.GetBuffer(out IntPtr pData, out uint numFramesToRead, out uint dwFlags,
                            out _, out _);
                        if (hr < 0) Marshal.ThrowExceptionForHR(hr);

                        // checked makes an overflowing size throw; the catch below turns that into
                        // an Error event and ends the thread.
                        int bufBytes = checked((int)numFramesToRead * _bytesPerFrame);
                        byte[] bytes = new byte[bufBytes];
                        // A silent packet's data is not read, so the array stays all zeros and the
                        // stream keeps its timing.
                        if ((dwFlags & AUDCLNT_BUFFERFLAGS_SILENT) == 0 &&
                            pData != IntPtr.Zero && bufBytes > 0)
                        {
                            Marshal.Copy(pData, bytes, 0, bufBytes);
                        }

                        // The buffer goes back to the engine before the event is raised, so a slow
                        // handler does not hold it. The handler still runs synchronously and
                        // delays the next drain.
                        int relHr = _captureClient.ReleaseBuffer(numFramesToRead);
                        if (relHr < 0) Marshal.ThrowExceptionForHR(relHr);

                        DataAvailable?.Invoke(bytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // After this the loop is over; only DataAvailable and Error are affected, and the
                // COM objects stay until Stop or the finally below.
                Error?.Invoke(ex.GetType().Name + ": " + ex.Message);
                _log?.Invoke($"[AppLoopback] ERROR: {ex}");
            }
            // Stop came first and left the release to this thread, so it releases now.
            finally { if (Interlocked.Exchange(ref _releaseHandoff, 1) == 1) Stop(); }
        }

        /// <summary>
        /// Exceptions from Stop are swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose()
        {
            try { Stop(); } catch { }
        }

        /// <summary>
        /// Steps run in order: clear the flag, wake the thread, stop the stream, wait up to 1 s for
        /// the thread, then release the COM objects. Every field is nulled, so a repeated call does
        /// nothing more. Called from a DataAvailable handler, or with one still running after that
        /// second, the thread still uses the objects, so whichever of this call and the thread's
        /// end comes second releases them.
        /// </summary>
        public void Stop()
        {
            // _running is volatile so that the capture thread sees the change without locking.
            _running = false;
            try { _frameEvent?.Set(); } catch { }
            // A failing client Stop is ignored so that the release steps still run.
            try { _audioClient?.Stop(); } catch { }
            // The early return happens only when the thread is alive and either is this thread or
            // misses the 1 s join, and this call is the first to set _releaseHandoff. For example,
            // a DataAvailable handler calling Stop sets the flag to 1 and returns; the loop then
            // sees _running false, and the finally finds 1 and calls Stop again, which releases.
            if (_thread != null && _thread.IsAlive && (_thread == Thread.CurrentThread || !_thread.Join(1000))
                && Interlocked.Exchange(ref _releaseHandoff, 1) == 0)
                return;

            // The capture client is released first, since it was obtained from the audio client;
            // FinalReleaseComObject drops every runtime reference at once.
            if (_captureClient != null) Marshal.FinalReleaseComObject(_captureClient);
            if (_audioClient != null) Marshal.FinalReleaseComObject(_audioClient);
            _captureClient = null;
            _audioClient = null;
            // The event is disposed only after the client that signals it has been released.
            _frameEvent?.Dispose();
            _frameEvent = null;
            _thread = null;
        }

        // -------------------- Helpers --------------------

        private static string HrToString(int hr)
        {
            try
            {
                // Zero gets a fixed text; any other value gets the system message for that code,
                // and any failure falls back to "HRESULT".
                if (hr == 0) return "S_OK";
                return new System.ComponentModel.Win32Exception(hr).Message;
            }
            catch { return "HRESULT"; }
        }

        // -------------------- Fields --------------------

        private const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";
        /// <summary>
        /// Bit tested against the GetBuffer flags in CaptureThread.
        /// </summary>
        private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;

        private IAudioClient? _audioClient;
        private IAudioCaptureClient? _captureClient;
        private EventWaitHandle? _frameEvent;
        private Thread? _thread;
        private volatile bool _running;
        /// <summary>
        /// Set from nBlockAlign in StartInternalAsync and used to turn frame counts into byte
        /// counts.
        /// </summary>
        private int _bytesPerFrame;
        /// <summary>
        /// Set to 1 by the first of Stop and the capture thread's end; the second one releases.
        /// </summary>
        private int _releaseHandoff;

        /// <summary>
        /// PreserveSig returns the HRESULT as the int instead of throwing, so StartInternalAsync
        /// logs it before checking it.
        /// </summary>
        [DllImport("mmdevapi.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            ref Guid riid,
            IntPtr activationParams,
            [MarshalAs(UnmanagedType.Interface)] IActivateAudioInterfaceCompletionHandler completionHandler,
            out IntPtr activationOperation);

        [DllImport("ole32.dll", PreserveSig = true)]
        private static extern int CoInitializeEx(IntPtr pvReserved, COINIT dwCoInit);

        [Flags]
        private enum COINIT : uint
        {
            COINIT_MULTITHREADED = 0,
        }

        /// <summary>
        /// The result is ignored. Each StartAsync call runs this on its calling thread, and the
        /// reference is never released.
        /// </summary>
        private static void EnsureComInitialized()
        {
            CoInitializeEx(IntPtr.Zero, COINIT.COINIT_MULTITHREADED);
        }

        // -------------------- Activate handler --------------------

        private sealed class ActivateHandler : IActivateAudioInterfaceCompletionHandler
        {
            private readonly Action<string>? _log;
            private readonly TaskCompletionSource<object?> _tcs;
            public ActivateHandler(Action<string>? log, TaskCompletionSource<object?> tcs) { _log = log; _tcs = tcs; }

            /// <summary>
            /// Always returns 0 to the caller. Errors are handed to the awaiting start through the
            /// task, including any thrown while reading the result.
            /// </summary>
            public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
            {
                try
                {
                    // Two codes are checked in turn: the call's own result, then the activation
                    // result it reports.
                    int opHr = activateOperation.GetActivateResult(out int actHr, out object activated);
                    _log?.Invoke($"[AppLoopback] ActivateCompleted: opHr=0x{opHr:X8} ({HrToString(opHr)}), actHr=0x{actHr:X8} ({HrToString(actHr)}), activatedNull={activated==null}");
                    if (opHr < 0) { _tcs.TrySetException(Marshal.GetExceptionForHR(opHr)!); return 0; }
                    if (actHr < 0) { _tcs.TrySetException(Marshal.GetExceptionForHR(actHr)!); return 0; }
                    // After a cancelled wait nobody takes the client, so it is released here.
                    if (!_tcs.TrySetResult(activated) && activated != null) Marshal.FinalReleaseComObject(activated);
                }
                catch (Exception ex) { _tcs.TrySetException(ex); }
                return 0;
            }
        }

        // -------------------- ComImport interfaces --------------------

        [ComImport]
        [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateAudioInterfaceCompletionHandler
        {
            [PreserveSig]
            int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
        }

        [ComImport]
        [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateAudioInterfaceAsyncOperation
        {
            int GetActivateResult(
                [Out] out int activateResult,
                [Out] [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
        }

        /// <summary>
        /// ComImport methods are called by vtable slot, so they must stay in declared order;
        /// methods this class never calls are kept only to hold their slots.
        /// </summary>
        [ComImport]
        [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioClient
        {
            [PreserveSig]
            int Initialize(
                AUDCLNT_SHAREMODE ShareMode,
                AUDCLNT_STREAMFLAGS StreamFlags,
                long hnsBufferDuration,
                long hnsPeriodicity,
                ref WAVEFORMATEX pFormat,
                IntPtr AudioSessionGuid);
            [PreserveSig]
            int GetBufferSize(out uint pNumBufferFrames);
            [PreserveSig]
            int GetStreamLatency(out long phnsLatency);
            [PreserveSig]
            int GetCurrentPadding(out uint pNumPaddingFrames);
            [PreserveSig]
            int IsFormatSupported(
                AUDCLNT_SHAREMODE ShareMode,
                ref WAVEFORMATEX pFormat,
                IntPtr ppClosestMatch);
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
            int GetService(
                ref Guid riid,
                [Out] [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        }

        /// <summary>
        /// Same rule: declaration order fixes the slot each call uses.
        /// </summary>
        [ComImport]
        [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioCaptureClient
        {
            [PreserveSig]
            int GetBuffer(
                out IntPtr ppData,
                out uint pNumFramesToRead,
                out uint pdwFlags,
                out ulong pu64DevicePosition,
                out ulong pu64QPCPosition);
            [PreserveSig]
            int ReleaseBuffer(uint NumFramesRead);
            [PreserveSig]
            int GetNextPacketSize(out uint pNumFramesInNextPacket);
        }

        // -------------------- Structs / enums --------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIOCLIENT_ACTIVATION_PARAMS
        {
            /// <summary>
            /// Sequential layout mirrors the native struct; Marshal.SizeOf of this type gives the
            /// blob size.
            /// </summary>
            public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
            public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
        {
            public uint TargetProcessId;
            public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
        }

        private enum PROCESS_LOOPBACK_MODE : uint
        {
            /// <summary>
            /// includeProcessTree = true selects 0, false selects 1.
            /// </summary>
            PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0,
            PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1,
        }

        /// <summary>
        /// Pack = 2 keeps the layout at 18 bytes (fields at offsets 0, 2, 4, 8, 12, 14, 16);
        /// default packing would add two trailing padding bytes.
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

            public static WAVEFORMATEX Pcm16Stereo48k()
            {
                ushort channels = 2;
                ushort bits = 16;
                uint sr = 48_000;
                // 2 × (16 / 8) = 4 bytes per frame; 48,000 × 4 = 192,000 bytes per second.
                ushort blockAlign = (ushort)(channels * (bits / 8));
                uint bytesPerSec = sr * blockAlign;
                return new WAVEFORMATEX
                {
                    wFormatTag = 1,
                    nChannels = channels,
                    nSamplesPerSec = sr,
                    nAvgBytesPerSec = bytesPerSec,
                    nBlockAlign = blockAlign,
                    wBitsPerSample = bits,
                    cbSize = 0,
                };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROPVARIANT
        {
            public ushort vt;
            public ushort wReserved1;
            public ushort wReserved2;
            public ushort wReserved3;
            /// <summary>
            /// The blob comes after vt and the three reserved words, at offset 8, where the native
            /// value union begins.
            /// </summary>
            public BLOB blob;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BLOB
        {
            public uint cbSize;
            public IntPtr pBlobData;
        }

        private enum VarType : ushort
        {
            VT_BLOB = 65,
        }

        private enum AUDIOCLIENT_ACTIVATION_TYPE : uint
        {
            AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT = 0,
            AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1,
        }

        [Flags]
        private enum AUDCLNT_STREAMFLAGS : uint
        {
            /// <summary>
            /// Combined with | into streamFlags before Initialize.
            /// </summary>
            AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000,
            AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000,
            AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000,
            AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000,
        }

        private enum AUDCLNT_SHAREMODE
        {
            AUDCLNT_SHAREMODE_SHARED = 0,
            AUDCLNT_SHAREMODE_EXCLUSIVE = 1,
        }
    }
}
