/*
 * The window's state that the other MainWindow parts share: the running ffmpeg and capture
 * objects, cancellation sources for each background loop, counters read and written through
 * Interlocked, and the controls the window looks up by name.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BraroLix;

public partial class MainWindow
{
    private Process? _ffmpeg;
    private Process? _publishingFfmpeg;
    private JobObject? _ffmpegJob;
    private FreshWgcPipeStreamer? _wgcCapture;
    private string? _videoPipePath;

    private WasapiLoopbackCapture? _desktopAudio;
    private MMDevice? _desktopAudioDevice;
    private ProcessLoopbackCapture? _procAudio;
    private Action<byte[]>? _procDataHandler;
    private Action<string>? _procErrorHandler;
    private EventHandler<WaveInEventArgs>? _desktopDataHandler;
    private EventHandler<StoppedEventArgs>? _desktopStoppedHandler;
    private Channel<byte[]>? _audioChannel;
    private Task? _audioWriterTask;
    private string? _activeAudioFormat;
    private int _activeAudioRate;
    private int _activeAudioChannels;
    private double _audioMeterLevel;
    private long _lastAudioMeterUiMs;

    private Task? _ffmpegWatchdogTask;
    private Task? _encodingDelayTask;
    private Task<RelaySnapshot>? _relayRefresh;
    private RelaySnapshot? _relaySnapshot;

    private CancellationTokenSource? _startRequestCts;
    private CancellationTokenSource? _streamCts;
    private CancellationTokenSource? _automaticRestartCts;
    private CancellationTokenSource? _restartDebounceCts;
    private CancellationTokenSource? _ffmpegWatchdogCts;
    private CancellationTokenSource? _encodingDelayCts;
    private CancellationTokenSource? _diagnosticsCts;
    private CancellationTokenSource? _serverStatsCts;
    /// <summary>The stop path's name for the start request that is still running.</summary>
    private CancellationTokenSource? _streamStartupCts => _startRequestCts;

    private long _stopGeneration;
    private long _lastAudioMs;
    private long _lastEncodedMediaMs;
    private long _lastFfmpegElapsedMs;
    private long _lastFfmpegProgressSeenMs;
    private long _lastFfmpegFrameAdvanceMs;
    private long _streamWallClockStartMs;
    private long _streamDiagnosticStartTickMs;
    private int _manualStopRequested;
    private int _automaticRestartAttempt;
    private int _expectingFfmpegExit;
    private int _ffmpegRestartRequested;
    private int _audioReconfigurationActive;
    private int _audioResetRequested;
    private static int _crashLoggingInstalled;

    private int _capturedAppPid;
    private long _capturedAppStartUtcTicks;
    private int _appRebindChecks;
    private int _preferenceUpdatesSuppressed;
    private string? _startupFailure;
    private string? _connectionFailure;
    private bool _accountRefreshInFlight;
    private bool _audioHotSwapFailed;
    private bool _closeCompleted;
    private bool _closeInProgress;
    private bool _developerNoticeRefreshing;
    private bool _isStartingStream;
    private bool _isStreaming;
    private bool _preferencesInitialized;
    private bool _refreshingAppList;
    private bool _relayPreferencePending;
    private bool _streamLinkPresented;
    private bool _updaterStarted;

    private MochiAccountSession? _mochiAccountSession;
    private bool _mochiAccountNeedsSignIn;
    private ClientMochiTier _licensedTier = ClientMochiTier.Lite;
    private AccountSettingsUi? _accountSettingsUi;
    private UiSnapshot? _activeStreamUi;
    private StreamTelemetryInfo? _currentTelemetryInfo;
    private StreamTelemetryClient? _telemetryClient;
    private DispatcherTimer? _developerNoticeTimer;
    private Window? _diagnosticsWindow;
    private Action? _relaySettingsChanged;

    private Border? _audioLevelFill;
    private Border? _statusDot;
    private TextBlock? _audioLevelText;
    private TextBlock? _encodingDelayText;
}
