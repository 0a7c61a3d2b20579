/*
 * Keeps one signed WebSocket link per publishing session. ConnectAsync stops any earlier session,
 * resets the sequence and clock state, and connects with the stream key and token in the query
 * string. It then optionally sends client info and starts three background loops that share one
 * linked cancellation source. The heartbeat and clock-sync loops, and public callers, send text
 * frames through a single send gate, while the receive loop reassembles messages and dispatches
 * each JSON packet by its type field. Incoming packets must match the session's stream key and
 * pass a TelemetryProtocol signature check made with the telemetry token before they update state
 * or raise events.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BraroLix;

/// <summary>
/// Sends browser-friendly JSON telemetry to the MediaMTX HLS read server in parallel with WHIP publishing.
/// The receive loop intentionally treats unknown packet types as non-fatal so the server can add new packet types later.
/// </summary>
public sealed class StreamTelemetryClient : IAsyncDisposable
{
    /// <summary>
    /// Every incoming packet's key must equal this ordinally, or the packet is dropped before any
    /// other field is used.
    /// </summary>
    private string _streamKey = "";
    /// <summary>
    /// Sent in the connect query and also used as the signing key for outgoing heartbeats and for
    /// verifying every incoming packet.
    /// </summary>
    private string _telemetryToken = "";
    private ClientWebSocket? _ws;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync; cancelling it ends all three loops and any
    /// send waiting on the gate.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private Task? _heartbeatTask;
    private Task? _clockSyncTask;
    /// <summary>
    /// Polled on every heartbeat tick; a result of zero or less means no heartbeat is sent that
    /// tick.
    /// </summary>
    private Func<long>? _encodedMediaMsProvider;
    /// <summary>
    /// Incremented atomically just before each heartbeat is sent, so after a reset the first
    /// heartbeat carries seq 1.
    /// </summary>
    private long _heartbeatSeq;
    /// <summary>
    /// Unix ms when the current best clock sample was accepted; once it is older than 60 seconds,
    /// any passing sample may replace it.
    /// </summary>
    private long _clockBestSampleAtMs;
    /// <summary>
    /// Highest accepted HLS packet sequence and its media end; -1 means none yet. Both drive
    /// duplicate dropping and server restart detection.
    /// </summary>
    private long _lastSequence = -1;
    private long _lastMediaEndMs = -1;
    /// <summary>
    /// ClientWebSocket allows only one outstanding send, and three loops plus the public send
    /// methods can send at the same time, so every send waits here.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Guards the clock estimate fields and the pipeline snapshot, which the receive loop writes
    /// while other threads read them.
    /// </summary>
    private readonly object _syncGate = new();
    /// <summary>
    /// NaN until a verified clock reply is accepted; snapshots copy it and report ClockSynced as
    /// false while it stays NaN.
    /// </summary>
    private double _clockOffsetMs = double.NaN;
    private long _clockRttMs = -1;
    private ServerPipelineSnapshot? _pipelineSnapshot;

    /// <summary>
    /// These events fire on the background loop threads, not on the thread that called
    /// ConnectAsync.
    /// </summary>
    public event EventHandler<HlsChunkReadyEventArgs>? HlsChunkReady;
    public event EventHandler<ServerPipelineSnapshot>? PipelineStatus;
    /// <summary>
    /// Carries "connecting", "connected", "closed", "stopped", or an error text prefixed by the
    /// loop that failed.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Returns the latest server ingest/RTSP pipeline heartbeat, if one has arrived.
    /// </summary>
    public ServerPipelineSnapshot? GetPipelineSnapshot()
    {
        // Taken so this read pairs with the locked writes in HandlePipelineStatus and
        // ResetSyncState.
        lock (_syncGate)
        {
            return _pipelineSnapshot;
        }
    }

    /// <summary>
    /// Connects to the read-server telemetry WebSocket.
    /// encodedMediaMsProvider should return the highest local media timestamp known to have been encoded/submitted.
    /// It is used only for heartbeats; streaming stats remain UI-only.
    /// </summary>
    public async Task ConnectAsync(Uri telemetryUri, string streamKey, string telemetryToken, Func<long> encodedMediaMsProvider, CancellationToken outerToken, StreamTelemetryInfo? clientInfo = null)
    {
        // Stops any previous session first so its loops, socket and counters cannot mix with the
        // new one.
        await StopAsync().ConfigureAwait(false);
        _streamKey = streamKey;
        _telemetryToken = telemetryToken;
        _encodedMediaMsProvider = encodedMediaMsProvider;
        // Cleared before connecting so no packet of the new session is compared with the old
        // session's sequence or clock.
        ResetSyncState();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
        var ct = _cts.Token;

        _ws = new ClientWebSocket();
        var uriBuilder = new UriBuilder(telemetryUri);
        // Keeps an existing query: "?a=1" gives the prefix "a=1&" and the final query
        // "a=1&key=…&token=…"; with no query the prefix is empty.
        var prefix = string.IsNullOrWhiteSpace(uriBuilder.Query) ? "" : uriBuilder.Query.TrimStart('?') + "&";
        uriBuilder.Query = prefix + "key=" + Uri.EscapeDataString(streamKey) + "&token=" + Uri.EscapeDataString(telemetryToken);

        // If the connect throws, the exception reaches the caller, the status stays "connecting"
        // and no loop starts.
        StatusChanged?.Invoke(this, "connecting");
        await _ws.ConnectAsync(uriBuilder.Uri, ct).ConfigureAwait(false);
        StatusChanged?.Invoke(this, "connected");
        // Sent before the loops start, so client info is the first message on the socket.
        if (clientInfo is not null)
        {
            await SendClientInfoAsync(clientInfo, ct).ConfigureAwait(false);
        }
        // Each loop receives the socket and token captured here, so a later reconnect that
        // replaces _ws does not redirect an older loop.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(_ws, ct), ct);
        _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(_ws, ct), ct);
        _clockSyncTask = Task.Run(() => ClockSyncLoopAsync(_ws, ct), ct);
    }

    /// <summary>
    /// Completes when the receive loop ends through a server close, an error or cancellation, and
    /// returns at once if no session was started. Only ct can make this throw, because the loop
    /// catches its own exceptions.
    /// </summary>
    public async Task WaitForDisconnectAsync(CancellationToken ct)
    {
        var task = _receiveTask;
        if (task is not null)
        {
            await task.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task StopAsync()
    {
        // Cancelled first so the loops leave their delays and receives before the socket closes;
        // errors are ignored so stopping always proceeds.
        try { _cts?.Cancel(); } catch { }
        var ws = _ws;
        // Cleared before any await so the public send methods see no socket and return early.
        _ws = null;
        if (ws is not null)
        {
            try
            {
                // A close frame is sent only where the socket can still send one, using
                // CancellationToken.None because the session token is already cancelled.
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch { }
            try { ws.Dispose(); } catch { }
        }
        var task = _receiveTask;
        _receiveTask = null;
        if (task is not null)
        {
            // Each loop gets at most 500 ms to finish, so stopping waits at most about 1.5 s after
            // the close. A loop that is still running is left behind.
            try { await Task.WhenAny(task, Task.Delay(500)).ConfigureAwait(false); } catch { }
        }
        var heartbeatTask = _heartbeatTask;
        _heartbeatTask = null;
        if (heartbeatTask is not null)
        {
            try { await Task.WhenAny(heartbeatTask, Task.Delay(500)).ConfigureAwait(false); } catch { }
        }
        var clockTask = _clockSyncTask;
        _clockSyncTask = null;
        if (clockTask is not null)
        {
            try { await Task.WhenAny(clockTask, Task.Delay(500)).ConfigureAwait(false); } catch { }
        }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        // Reset after the loops are given time to finish, so the cleared state starts the next
        // ConnectAsync from scratch.
        ResetSyncState();
        StatusChanged?.Invoke(this, "stopped");
    }

    /// <summary>
    /// Returns without sending or queueing anything when there is no open socket.
    /// </summary>
    public async Task SendClientInfoAsync(StreamTelemetryInfo info, CancellationToken ct = default)
    {
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return;
        var json = TelemetryProtocol.ClientInfoJson(info);
        await SendTextAsync(ws, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Also dropped silently without an open socket. Code and Message go through
    /// PrivacyScrub.ScrubMessage with limits of 100 and 300, and the time is converted to UTC in
    /// round-trip "O" format.
    /// </summary>
    public async Task SendClientEventAsync(StreamTelemetryEvent info, CancellationToken ct = default)
    {
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open) return;

        // The @ prefix lets the C# keyword serve as a property name, so the JSON field is "event".
        var payload = new
        {
            type = "client_event",
            @event = info.Event,
            installId = info.InstallId,
            occurredUtc = info.OccurredUtc.ToUniversalTime().ToString("O"),
            code = PrivacyScrub.ScrubMessage(info.Code, 100),
            message = PrivacyScrub.ScrubMessage(info.Message, 300)
        };
        var json = JsonSerializer.Serialize(payload);
        await SendTextAsync(ws, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes before taking the gate so the gate is held only for the send. The state check is
    /// repeated inside because the socket may close while waiting, and then the message is dropped
    /// without an error.
    /// </summary>
    private async Task SendTextAsync(ClientWebSocket ws, string json, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Every 500 ms sends the key, seq, encoded media ms and local send time, plus a signature over
    /// those four values. The JSON is built by hand, and only the key needs escaping.
    /// </summary>
    private async Task HeartbeatLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
                var mediaMs = Math.Max(0, _encodedMediaMsProvider?.Invoke() ?? 0);
                // Nothing is sent until the encoder reports progress, and skipped ticks use no
                // sequence number.
                if (mediaMs <= 0) continue;
                var seq = Interlocked.Increment(ref _heartbeatSeq);
                var sendMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var sig = SignHeartbeat(_streamKey, seq, mediaMs, sendMs);
                var json = "{\"type\":\"heartbeat\",\"key\":\"" + JsonEscape(_streamKey) + "\",\"seq\":" + seq + ",\"localMediaMs\":" + mediaMs + ",\"clientSendMs\":" + sendMs + ",\"sig\":\"" + sig + "\"}";
                await SendTextAsync(ws, json, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure ends heartbeats for this session; the receive and clock loops keep
            // running.
            StatusChanged?.Invoke(this, "heartbeat error: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends a fresh nonce and local time t1 right away and then every 5 seconds. The nonce is not
    /// stored; replies are accepted by key and signature in HandleClockSyncReply.
    /// </summary>
    private async Task ClockSyncLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var nonce = Guid.NewGuid().ToString("N");
                var t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var json = "{\"type\":\"clock_sync\",\"nonce\":\"" + nonce + "\",\"t1\":" + t1 + "}";
                await SendTextAsync(ws, json, ct).ConfigureAwait(false);
                await Task.Delay(5000, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, "clock sync error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reassembles messages split over several frames into a MemoryStream. A close frame ends the
    /// loop without replying; StopAsync later closes the socket because it is in CloseReceived
    /// state.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // A new stream per message keeps bytes from one message out of the next.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        StatusChanged?.Invoke(this, "closed");
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());
                // HandlePacket catches its own exceptions, so a bad message never ends the loop.
                HandlePacket(json);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, "error: " + ex.Message);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Types compare without regard to case. A missing type becomes "", which falls through to the
    /// ignore branch.
    /// </summary>
    private void HandlePacket(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
            if (string.Equals(type, "hello", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (string.Equals(type, "clock_sync_reply", StringComparison.OrdinalIgnoreCase))
            {
                HandleClockSyncReply(root);
                return;
            }
            if (string.Equals(type, "pipeline_status", StringComparison.OrdinalIgnoreCase))
            {
                HandlePipelineStatus(root);
                return;
            }
            if (!string.Equals(type, "hls_part_ready", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(type, "hls_segment_ready", StringComparison.OrdinalIgnoreCase))
            {
                // Ignore optional metrics/setup messages without disconnecting.
                return;
            }

            // key, seq, mediaEndMs and serverTimeMs are required; GetProperty throws when one is
            // missing and the catch below drops the packet. serverReadyDelayMs is optional, and -1
            // stands in for it in the signature check.
            var key = root.GetProperty("key").GetString() ?? "";
            if (!string.Equals(key, _streamKey, StringComparison.Ordinal))
            {
                return;
            }
            var seq = root.GetProperty("seq").GetInt64();
            var mediaEndMs = root.GetProperty("mediaEndMs").GetInt64();
            var serverTimeMs = root.GetProperty("serverTimeMs").GetInt64();
            var serverReadyDelayMs = root.TryGetProperty("serverReadyDelayMs", out var readyDelayEl) ? readyDelayEl.GetInt64() : -1L;
            var providedHex = root.TryGetProperty("sig", out var sigEl) ? (sigEl.GetString() ?? "") : "";
            if (!VerifyServerPacket(key, seq, mediaEndMs, serverTimeMs, serverReadyDelayMs, providedHex))
            {
                return;
            }

            // MediaMTX restarts its local sequence counter when HTTPStreamer is restarted.
            // The control key stays the same, so a simple per-key sequence guard is not enough:
            // a new stream may start again at seq=1 with a completely different clock.
            // Detect that session reset and clear the delay baseline before comparing this packet.
            var restartedBySequence = _lastSequence >= 0 && seq <= _lastSequence && (seq == 1 || mediaEndMs < _lastMediaEndMs);
            var restartedByTime = _lastMediaEndMs >= 0 && mediaEndMs < _lastMediaEndMs;
            if (restartedBySequence || restartedByTime)
            {
                // Also clears the clock estimate, the pipeline snapshot and the heartbeat counter,
                // not only the sequence baseline.
                ResetSyncState();
            }

            // Drops duplicate and out-of-order packets from the same server session.
            if (_lastSequence >= 0 && seq <= _lastSequence)
            {
                return;
            }
            _lastSequence = seq;
            _lastMediaEndMs = mediaEndMs;

            // Important: do NOT subtract encoder progress here.  The server now reports
            // serverReadyDelayMs as the gap between HTTPStreamer bringing an HLS part online
            // and MediaMTX's HLS muxer saving/reporting it.  The OBS client uses that number
            // to retime the mini iPhone preview without mixing in capture/encoder callback lag.
            HlsChunkReady?.Invoke(this, new HlsChunkReadyEventArgs
            {
                StreamKey = key,
                Sequence = seq,
                MediaEndMs = mediaEndMs,
                ServerTimeMs = serverTimeMs,
                ReceivedUtc = DateTime.UtcNow,
                HlsReadyDelaySeconds = serverReadyDelayMs >= 0 ? serverReadyDelayMs / 1000.0 : -1.0
            });
        }
        catch
        {
            // Unknown future packet types and malformed optional packets are non-fatal.
        }
    }

    /// <summary>
    /// Missing fields default to "" or 0 instead of throwing, and the positive-value check then
    /// rejects the reply before the signature is checked.
    /// </summary>
    private void HandleClockSyncReply(JsonElement root)
    {
        var key = root.TryGetProperty("key", out var keyEl) ? (keyEl.GetString() ?? "") : "";
        if (!string.Equals(key, _streamKey, StringComparison.Ordinal)) return;
        var nonce = root.TryGetProperty("nonce", out var nonceEl) ? (nonceEl.GetString() ?? "") : "";
        var t1 = root.TryGetProperty("t1", out var t1El) ? t1El.GetInt64() : 0L;
        var t2 = root.TryGetProperty("t2", out var t2El) ? t2El.GetInt64() : 0L;
        var t3 = root.TryGetProperty("t3", out var t3El) ? t3El.GetInt64() : 0L;
        var sig = root.TryGetProperty("sig", out var sigEl) ? (sigEl.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(nonce) || t1 <= 0 || t2 <= 0 || t3 <= 0) return;

        if (!VerifyClockSyncPacket(key, nonce, t1, t2, t3, sig))
        {
            // Delay diagnostics are UI-only.  Ignore a forged or replayed sample instead
            // of trusting its rtt/offset hints.
            return;
        }

        var clientRecvMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Round trip is total elapsed time minus the server's hold time. Example: t1=1000,
        // t2=1520, t3=1530 and receipt at 1100 give rtt 100−10=90 and offset (520+430)/2=475, so
        // the server clock reads about 475 ms ahead.
        var rtt = Math.Max(0L, clientRecvMs - t1 - (t3 - t2));
        // Ignore clearly broken samples so the diagnostic estimate does not jump around
        // when one request was delayed by a temporary network spike.
        if (rtt > 5000) return;

        // Standard NTP-style midpoint convention: server_time_ms ~= local_time_ms + offset.
        var offset = ((t2 - t1) + (t3 - clientRecvMs)) / 2.0;
        lock (_syncGate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Keeps the lowest-rtt sample, and lets any sample replace one older than 60 s.
            // Example: the best rtt is 40 at T; an rtt of 90 is rejected at T+30s but accepted at
            // T+61s.
            if (_clockRttMs < 0 || rtt <= _clockRttMs || now - _clockBestSampleAtMs > 60_000)
            {
                _clockRttMs = rtt;
                _clockOffsetMs = offset;
                _clockBestSampleAtMs = now;
            }
        }
    }

    /// <summary>
    /// Every numeric field is required, so a missing one throws and HandlePacket drops the packet.
    /// The clock estimate is copied at receipt, so each snapshot keeps the offset that applied when
    /// it arrived.
    /// </summary>
    private void HandlePipelineStatus(JsonElement root)
    {
        var key = root.TryGetProperty("key", out var keyEl) ? (keyEl.GetString() ?? "") : "";
        if (!string.Equals(key, _streamKey, StringComparison.Ordinal)) return;

        var seq = root.GetProperty("seq").GetInt64();
        var serverTimeMs = root.GetProperty("serverTimeMs").GetInt64();
        var ingestAgeMs = root.GetProperty("ingestAgeMs").GetInt64();
        var rtspAgeMs = root.GetProperty("rtspAgeMs").GetInt64();
        var ingestBps = root.GetProperty("ingestBps").GetInt64();
        var rtspPps = root.GetProperty("rtspPps").GetInt64();
        var readers = root.GetProperty("readers").GetInt32();
        var providedHex = root.TryGetProperty("sig", out var sigEl) ? (sigEl.GetString() ?? "") : "";
        if (!VerifyPipelinePacket(key, seq, serverTimeMs, ingestAgeMs, rtspAgeMs, ingestBps, rtspPps, readers, providedHex))
        {
            return;
        }

        double offsetMs;
        long rttMs;
        lock (_syncGate)
        {
            offsetMs = _clockOffsetMs;
            rttMs = _clockRttMs;
        }

        var snapshot = new ServerPipelineSnapshot
        {
            Sequence = seq,
            ServerTimeMs = serverTimeMs,
            ReceivedClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IngestAgeMs = ingestAgeMs,
            RtspAgeMs = rtspAgeMs,
            IngestBytesPerSecond = ingestBps,
            RtspPacketsPerSecond = rtspPps,
            Readers = readers,
            ClockOffsetMs = offsetMs,
            ClockRttMs = rttMs
        };

        lock (_syncGate)
        {
            _pipelineSnapshot = snapshot;
        }

        // Raised after the lock is released, so handlers can call GetPipelineSnapshot without
        // blocking on it.
        PipelineStatus?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Called on connect, on stop and when a server restart is detected. After it runs, the next
    /// heartbeat is seq 1 and the snapshot reports no clock sync.
    /// </summary>
    private void ResetSyncState()
    {
        _lastSequence = -1;
        _lastMediaEndMs = -1;
        _heartbeatSeq = 0;
        lock (_syncGate)
        {
            _clockOffsetMs = double.NaN;
            _clockRttMs = -1;
            _clockBestSampleAtMs = 0;
            _pipelineSnapshot = null;
        }
    }

    /// <summary>
    /// The field order and format of the signed payloads are defined in TelemetryProtocol; this and
    /// the verify helpers only choose the payload and the token.
    /// </summary>
    private string SignHeartbeat(string key, long seq, long localMediaMs, long clientSendMs)
    {
        return TelemetryProtocol.Sign(_telemetryToken, TelemetryProtocol.HeartbeatPayload(key, seq, localMediaMs, clientSendMs));
    }

    /// <summary>
    /// serverReadyDelayMs arrives here as -1 when the packet omitted it.
    /// </summary>
    private bool VerifyServerPacket(string key, long seq, long mediaEndMs, long serverTimeMs, long serverReadyDelayMs, string providedHex)
    {
        return TelemetryProtocol.Verify(_telemetryToken, TelemetryProtocol.ServerPacketPayload(key, seq, mediaEndMs, serverTimeMs, serverReadyDelayMs), providedHex);
    }

    private bool VerifyClockSyncPacket(string key, string nonce, long t1, long t2, long t3, string providedHex)
    {
        return TelemetryProtocol.Verify(_telemetryToken, TelemetryProtocol.ClockSyncPayload(key, nonce, t1, t2, t3), providedHex);
    }

    private bool VerifyPipelinePacket(string key, long seq, long serverTimeMs, long ingestAgeMs, long rtspAgeMs, long ingestBps, long rtspPps, int readers, string providedHex)
    {
        return TelemetryProtocol.Verify(_telemetryToken, TelemetryProtocol.PipelinePayload(key, seq, serverTimeMs, ingestAgeMs, rtspAgeMs, ingestBps, rtspPps, readers), providedHex);
    }

    private static string JsonEscape(string value) => TelemetryProtocol.JsonEscape(value);

    /// <summary>
    /// Disposal is the same as StopAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// One instance per accepted part or segment packet; HlsReadyDelaySeconds is -1.0 when the server
/// sent no delay, or 0.25 for 250 ms.
/// </summary>
public sealed class HlsChunkReadyEventArgs : EventArgs
{
    public required string StreamKey { get; init; }
    public required long Sequence { get; init; }
    public required long MediaEndMs { get; init; }
    public required long ServerTimeMs { get; init; }
    /// <summary>
    /// Client clock time when the packet was handled; PacketAgeSeconds measures from it and never
    /// goes below zero.
    /// </summary>
    public required DateTime ReceivedUtc { get; init; }

    /// <summary>
    /// Elapsed HLS server processing delay in seconds.  This is captured on the server from a monotonic
    /// clock after the HTTPStreamer callback that walked the local fMP4 part and made it available.
    /// It deliberately excludes application/OBS encoder timing.
    /// </summary>
    public double HlsReadyDelaySeconds { get; init; }

    /// <summary>The HLS part's file extension, without the dot.</summary>
    public string Extension { get; init; } = "m4s";

    /// <summary>
    /// Age since this app received the HLS part packet, for optional diagnostics.
    /// </summary>
    public double PacketAgeSeconds => Math.Max(0.0, (DateTime.UtcNow - ReceivedUtc).TotalSeconds);
}

/// <summary>
/// Read-only server pipeline health packets. These are UI diagnostics only and
/// are deliberately bounded/non-identifying.
/// </summary>
public sealed class ServerPipelineSnapshot : EventArgs
{
    public long Sequence { get; init; }
    public long ServerTimeMs { get; init; }
    public long ReceivedClientTimeMs { get; init; }
    /// <summary>
    /// -1 means unknown; the matching freshness properties then return -1 as well.
    /// </summary>
    public long IngestAgeMs { get; init; } = -1;
    public long RtspAgeMs { get; init; } = -1;
    public long IngestBytesPerSecond { get; init; }
    public long RtspPacketsPerSecond { get; init; }
    public int Readers { get; init; }
    public double ClockOffsetMs { get; init; } = double.NaN;
    public long ClockRttMs { get; init; } = -1;

    /// <summary>
    /// True only when the snapshot copied an accepted clock sample.
    /// </summary>
    public bool ClockSynced => !double.IsNaN(ClockOffsetMs) && ClockRttMs >= 0;

    /// <summary>
    /// Worked out again on each read, so it keeps growing while the snapshot is held.
    /// </summary>
    public long DeliveryAgeMs
    {
        get
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (ClockSynced)
            {
                // Example: ServerTimeMs 10000 with offset 475 is local 9525; at local now 9700 the
                // age is 175. Without sync it only counts time since arrival and leaves out
                // network transit.
                var serverTimeLocalMs = ServerTimeMs - ClockOffsetMs;
                return (long)Math.Max(0.0, now - serverTimeLocalMs);
            }
            return Math.Max(0L, now - ReceivedClientTimeMs);
        }
    }

    /// <summary>
    /// Example: IngestAgeMs 300 plus DeliveryAgeMs 175 gives 475.
    /// </summary>
    public long CurrentIngestFreshnessMs => IngestAgeMs >= 0 ? IngestAgeMs + DeliveryAgeMs : -1;

    public long CurrentRtspFreshnessMs => RtspAgeMs >= 0 ? RtspAgeMs + DeliveryAgeMs : -1;
}
/// <summary>
/// Passed to TelemetryProtocol.ClientInfoJson; properties left unset keep the defaults shown.
/// </summary>
public sealed class StreamTelemetryInfo
{
    public required string InstallId { get; init; }
    public string AccountId { get; init; } = "";
    public string AppVersion { get; init; } = "unknown";
    public string Tier { get; init; } = "Free";
    public string Mode { get; init; } = "unknown";
    public string Encoder { get; init; } = "unknown";
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public int BitrateKbps { get; init; }
}

public sealed class StreamTelemetryEvent
{
    public required string Event { get; init; }
    public required string InstallId { get; init; }
    /// <summary>
    /// The default is taken when the object is built, not when it is sent.
    /// </summary>
    public DateTime OccurredUtc { get; init; } = DateTime.UtcNow;
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}

/// <summary>
/// Stable non-personal per-app-install identifier used only to separate
/// concurrent anonymous/free sessions in the control panel.  It is generated
/// locally, persisted under the current user's local app data, and is not a
/// device UID and not an account identifier.
/// </summary>
public static class BelrevanInstallIdentity
{
    /// <summary>
    /// The lock means concurrent first calls create and write at most one ID per process; later
    /// calls return the cache.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _cached;

    public static string GetOrCreate()
    {
        lock (Gate)
        {
            if (!string.IsNullOrWhiteSpace(_cached)) return _cached!;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belrevan");
            var path = Path.Combine(root, "install.id");
            try
            {
                if (File.Exists(path))
                {
                    // The stored text is trimmed, lowercased and stripped of hyphens, then
                    // accepted only if it is 32 characters that parse as an "N" Guid. Anything
                    // else leads to a new ID overwriting the file.
                    var existing = File.ReadAllText(path).Trim().ToLowerInvariant().Replace("-", "");
                    if (existing.Length == 32 && Guid.TryParseExact(existing, "N", out _))
                    {
                        _cached = existing;
                        return existing;
                    }
                }
                Directory.CreateDirectory(root);
                var guid = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, guid);
                _cached = guid;
                return guid;
            }
            catch
            {
                // Account-backed clients can still telemeter without this.  Free/anonymous
                // simultaneous users may collapse if local storage is unavailable.
                _cached = Guid.NewGuid().ToString("N");
                // This ID is cached, so it stays the same for the rest of the process even though
                // it was never stored.
                return _cached;
            }
        }
    }

    /// <summary>
    /// Read again on each access; returns "unknown" when there is no entry assembly or it has no
    /// version.
    /// </summary>
    public static string AppVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
}
