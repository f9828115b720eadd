using System.Diagnostics;
using System.IO;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// The protocol and product version an agent reports about itself.
/// </summary>
public sealed record AgentVersionInfo(int ProtocolVersion, string AgentVersion) {
    public bool IsCompatible => AgentProtocol.IsCompatible(ProtocolVersion);
}

/// <summary>
/// Points at one stored erasure record and the task it belongs to.
/// </summary>
public sealed record ErasureRecordReference(Guid RecordId, string Task);

public class AgentRequest {
    public string RequestId { get; set; } = string.Empty;

    public string MessageType { get; set; } = string.Empty;
    public Dictionary<string, object>? Payload { get; set; }

    /// <summary>
    /// The protocol version the client declared for this request.
    /// </summary>
    public int ProtocolVersion { get; set; }

    /// <summary>
    /// Defaults to the time the request object was created, in UTC.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public sealed class AgentRequestCancellation {
    public AgentRequestCancellation(Func<DateTime>? utcNow = null) {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Removes a registration if, and only if, it still belongs to the registration that is leaving i.e.
    /// the same source instance, so a replacement registration is never erased.
    /// </summary>
    private void Unregister(string requestId, CancellationTokenSource source) {
        lock (_lock) {
            // Matching by source instance keeps a replacement registration under the same id from
            // being removed.
            if (_running.TryGetValue(requestId, out (CancellationTokenSource Source, string? OwnerSid) current)
                && ReferenceEquals(current.Source, source)) {
                _running.Remove(requestId);
            }
        }
    }

    /// <summary>
    /// Cancels a registered request if it's still running on this host. A cancel for a request that is not
    /// registered is remembered, so that request is cancelled as soon as it registers.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An administrator may cancel any owner's work. A non-administrator may cancel only its own, or a
    /// request whose owner was not recorded. The SID comparison is case-insensitive.
    /// </para>
    /// </remarks>
    /// <returns>The outcome, for the caller that asked.</returns>
    public CancelResult Cancel(string requestId, string? callerSid, bool callerIsAdministrator) {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        CancellationTokenSource source;
        lock (_lock) {
            if (!_running.TryGetValue(requestId, out (CancellationTokenSource Source, string? OwnerSid) running)) {
                // Never registered. Queue it so a request that arrives after its cancel still stops before it
                // starts, rather than running to completion.
                //
                // Prune expired entries on the way in.
                DateTime utcNow = _utcNow();
                // ToList takes a copy of the keys first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (string expired in _earlyCancels
                             .Where(e => utcNow - e.Value.ReceivedUtc > EarlyCancelLifetime)
                             .Select(e => e.Key).ToList()) {
                    _earlyCancels.Remove(expired);
                }

                // Bound the map so a client can't grow it without limit by cancelling arbitrary ids.
                // When full, a cancel for a new id evicts the oldest remembered one.
                if (_earlyCancels.Count >= MaxEarlyCancels && !_earlyCancels.ContainsKey(requestId)) {
                    // Only a cancel for a new id evicts when the map is full. A repeat cancel for
                    // an id already remembered overwrites its own entry below, so the count never
                    // goes past MaxEarlyCancels.
                    _earlyCancels.Remove(_earlyCancels.MinBy(e => e.Value.ReceivedUtc).Key);
                }

                // A later cancel for the same id replaces the earlier one, resetting its time and
                // the caller that Register will judge it by.
                _earlyCancels[requestId] = (utcNow, callerSid, callerIsAdministrator);
                return CancelResult.Remembered;
            }

            // SameAccount treats an unrecorded owner as matching, so a non-administrator may
            // cancel such a request.
            if (!callerIsAdministrator && !SameAccount(running.OwnerSid, callerSid)) {
                return CancelResult.Refused;
            }

            source = running.Source;
        }

        // Outside the lock: cancelling runs callbacks registered on the token, and those must not be
        // able to take this lock (a registration that re-enters Cancel would deadlock otherwise).
        try {
            source.Cancel();
        } catch (ObjectDisposedException) {
            // The registration finished between the lookup above and now.
        }

        // Reported as cancelled even when the source was already disposed, because the request had
        // left by then.
        return CancelResult.Cancelled;
    }

    /// <summary>
    /// Bounds how many remembered cancels may wait at once.
    /// </summary>
    public const int MaxEarlyCancels = 256;

    // Injectable time source so the expiry cutoffs do not depend on the real clock.
    private readonly Func<DateTime> _utcNow;

    /// <summary>How long a remembered cancel is honoured when its request registers.</summary>
    public static readonly TimeSpan EarlyCancelLifetime = TimeSpan.FromMinutes(1);

    private readonly object _lock = new();
    // Running requests by id, with the SID of the account that registered them.
    private readonly Dictionary<string, (CancellationTokenSource Source, string? OwnerSid)> _running =
        new(StringComparer.Ordinal);
    // A cancel that arrives before its request has even begun registering is remembered here rather
    // than dropped, so a request arriving afterwards is born already cancelled. Bounded by
    // MaxEarlyCancels and EarlyCancelLifetime.
    private readonly Dictionary<string, (DateTime ReceivedUtc, string? CallerSid, bool IsAdmin)> _earlyCancels =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Starts watching a request, cancelling it at once when it has been cancelled beforehand.
    /// </summary>
    /// <remarks>
    /// The <c>ownerSid</c> recorded here is what every later cancel is judged against. When it is
    /// <c>null</c> any caller may cancel the request.
    /// </remarks>
    public Registration Register(string requestId, CancellationToken cancellationToken, string? ownerSid = null) {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        // The source is created before taking the lock and is disposed again if registration is
        // refused.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bool remembered;
        lock (_lock) {
            // The same account, or any account when the holder's owner was not recorded, may
            // register the id again. The new source then replaces the old one in the map, and the
            // old Registration's Unregister leaves it in place because the source instances
            // differ.
            if (_running.TryGetValue(requestId, out (CancellationTokenSource, string? OwnerSid) held)
                && !SameAccount(held.OwnerSid, ownerSid)) {
                // Two accounts colliding on one request id would mean one picks up the other's cancel.
                // Disposing the source we just made leaves the caller's own token alone -
                // the source is a *linked* one, so only its own registration is severed.
                source.Dispose();
                throw new InvalidOperationException($"Request {requestId} of another account is running.");
            }

            _running[requestId] = (source, ownerSid);

            // Consume any cancel that arrived before now, under the same lock that publishes this
            // registration. A cancel only counts for an administrator or the account that owns the
            // request - anyone else's is dropped.
            remembered = _earlyCancels.Remove(requestId, out (DateTime ReceivedUtc, string? CallerSid, bool IsAdmin) early)
                         && _utcNow() - early.ReceivedUtc <= EarlyCancelLifetime
                         && (early.IsAdmin || SameAccount(ownerSid, early.CallerSid));
        }

        if (remembered) {
            // Cancelled outside the lock for the same reason as in Cancel: token callbacks must
            // not run while this lock is held.
            source.Cancel();
        }

        return new Registration(this, requestId, source);
    }

    /// <summary>
    /// Cancels a registered request with no notion of ownership to check.
    /// </summary>
    public bool Cancel(string requestId) =>
        Cancel(requestId, null, true) == CancelResult.Cancelled;

    /// <summary>Whether a caller counts as the owner's account.</summary>
    /// <remarks>
    /// An owner that was not recorded matches any caller; otherwise the SIDs are compared as strings,
    /// ignoring case.
    /// </remarks>
    private static bool SameAccount(string? owner, string? caller) {
        return owner == null || string.Equals(owner, caller, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Number of requests currently registered. For tests and diagnostics.</summary>
    public int RunningCount {
        get {
            lock (_lock) {
                return _running.Count;
            }
        }
    }

    /// <summary>
    /// One registered request. Disposing it stops watching the request.
    /// </summary>
    public sealed class Registration : IDisposable {
        private readonly AgentRequestCancellation _owner;
        private readonly string _requestId;
        private readonly CancellationTokenSource _source;
        private bool _disposed;

        internal Registration(AgentRequestCancellation owner, string requestId, CancellationTokenSource source) {
            _owner = owner;
            _requestId = requestId;
            _source = source;
            Token = source.Token;
        }

        /// <summary>Cancelled by the caller's token or by an accepted cancel.</summary>
        public CancellationToken Token { get; }

        public void Dispose() {
            // Repeated Dispose calls do nothing after the first.
            if (_disposed) {
                return;
            }

            _disposed = true;
            // Unregister before disposing, so a later lookup in Cancel cannot find a disposed
            // source. A Cancel that already holds it catches ObjectDisposedException.
            _owner.Unregister(_requestId, _source);
            _source.Dispose();
        }
    }

    /// <summary>
    /// Remembered means the cancel was stored, not applied yet. It takes effect only if the request
    /// registers within EarlyCancelLifetime.
    /// </summary>
    public enum CancelResult {
        Cancelled = 0,
        Remembered = 1,
        Refused = 2,
    }
}

/// <summary>
/// One accepted pipe connection.
///
/// Cancelled when the linked connection token is cancelled or when a send finds the transport gone.
/// </summary>
public sealed class AgentRequestConnection : IDisposable {
    private readonly CancellationTokenSource _source;
    private int _broken;

    public AgentRequestConnection(CancellationToken connectionToken) {
        _source = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
    }

    /// <summary>Cancelled when the connection breaks or the linked token is cancelled.</summary>
    public CancellationToken Token => _source.Token;

    /// <summary>
    /// Whether this connection can still report anything. False after the first send that finds the
    /// transport gone.
    /// </summary>
    public bool IsBroken => Volatile.Read(ref _broken) != 0;

    /// <summary>
    /// Attempts a send on the caller's line, and cancels this connection if the transport is gone.
    /// </summary>
    /// <param name="send">Writes one line to the caller's own pipe.</param>
    /// <param name="onBroken">
    /// Runs once, on the first transport failure.
    /// </param>
    /// <param name="onError">Runs for any other failure of the send.</param>
    /// <returns>False when the line could not be sent, because the send failed or this connection was already broken.</returns>
    public bool TrySend(Action send, Action<Exception>? onBroken = null, Action<Exception>? onError = null) {
        ArgumentNullException.ThrowIfNull(send);

        // Once broken, the send delegate is never invoked again.
        if (IsBroken) {
            return false;
        }

        try {
            send();
            return true;
        } catch (Exception ex) when (IsConnectionFailure(ex)) {
            // Exchange makes onBroken and the cancel run once, even when several sends fail at the
            // same time.
            if (Interlocked.Exchange(ref _broken, 1) == 0) {
                onBroken?.Invoke(ex);
                try {
                    _source.Cancel();
                } catch (ObjectDisposedException) {
                    // The connection was disposed while a send was still in flight.
                }
            }

            return false;
        } catch (Exception ex) {
            // Not a transport failure: the connection stays usable.
            onError?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="ex"/> means the <i>transport</i> went away.
    /// </summary>
    public static bool IsConnectionFailure(Exception ex) {
        // Cancellation and invalid-operation exceptions count as transport loss here, so they
        // break the connection instead of reaching onError.
        return ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException;
    }

    public void Dispose() {
        _source.Dispose();
    }
}

public class AgentResponse {
    public bool Success { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string MessageType { get; set; } = "Response";
    public Dictionary<string, object>? Payload { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
}

public class ProgressEventArgs(ProgressUpdate progress) : EventArgs {
    /// <summary>
    /// Rejects a null update, so handlers can always read Progress.
    /// </summary>
    public ProgressUpdate Progress { get; } = progress ?? throw new ArgumentNullException(nameof(progress));
}

/// <summary>
/// Sends a heartbeat update whenever nothing has been sent for a full interval, so a consumer that
/// is waiting on a quiet stream sees that the agent is still working.
/// </summary>
public sealed class ProgressHeartbeat : IAsyncDisposable {
    /// <summary>How often a quiet stream is answered. At most one heartbeat per interval.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

    private readonly Action<ProgressUpdate> _send;
    private readonly Func<ProgressUpdate> _createHeartbeat;
    private readonly Action<Exception>? _onError;
    private readonly Task _loop;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _stop = new();

    private readonly object _sendLock = new();
    private TimeSpan _lastSent;
    private int _disposed;

    public ProgressHeartbeat(
        Action<ProgressUpdate> send,
        Func<ProgressUpdate> createHeartbeat,
        Action<Exception>? onError = null,
        TimeSpan? interval = null) {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _createHeartbeat = createHeartbeat ?? throw new ArgumentNullException(nameof(createHeartbeat));
        _onError = onError;

        Interval = interval ?? DefaultInterval;
        // This is checked after the default is applied, so only an explicit zero or negative
        // interval is rejected.
        if (Interval <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "The interval must be positive.");
        }

        // Interval must be assigned before the loop starts, because RunAsync reads it straight
        // away.
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>The quiet period that triggers a heartbeat.</summary>
    public TimeSpan Interval { get; }

    /// <summary>Heartbeats written so far.</summary>
    public int HeartbeatsSent { get; private set; }

    /// <summary>Sends an update, deferring the next heartbeat by a full interval.</summary>
    /// <remarks>
    /// Updates and heartbeats are written under the same lock, so a heartbeat never interleaves with
    /// a line that is still being written.
    /// </remarks>
    public void Send(ProgressUpdate progress) {
        ArgumentNullException.ThrowIfNull(progress);

        lock (_sendLock) {
            _send(progress);
            // The time is recorded under the same lock the loop reads it under, so the loop never
            // sees a stale time while a line is being written.
            _lastSent = _clock.Elapsed;
        }
    }

    private async Task RunAsync(CancellationToken stop) {
        try {
            while (true) {
                await Task.Delay(Interval, stop).ConfigureAwait(false);

                lock (_sendLock) {
                    // Checked again under the lock, because DisposeAsync may cancel while this
                    // loop waits for a Send to finish.
                    if (stop.IsCancellationRequested) {
                        // Stopped while waiting for the write lock; write nothing more.
                        return;
                    }

                    // Checks happen only once per interval, so a heartbeat can come up to almost
                    // two intervals after the last line. With a 2 s interval, a line at 3.5 s
                    // gives idle 0.5 s at the 4 s check, so nothing is sent; the next heartbeat
                    // goes out at the 6 s check, with idle 2.5 s.
                    TimeSpan idle = _clock.Elapsed - _lastSent;
                    if (idle < Interval) {
                        // A line went out within this interval.
                        continue;
                    }

                    ProgressUpdate heartbeat = _createHeartbeat();
                    // The flag is set on whatever createHeartbeat returns, so the factory does not
                    // need to set it.
                    heartbeat.IsHeartbeat = true;
                    _send(heartbeat);
                    // A heartbeat resets the quiet period like any other line, which gives at most
                    // one per interval.
                    _lastSent = _clock.Elapsed;
                    HeartbeatsSent++;
                }
            }
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
            // Normal shutdown path.
        } catch (Exception ex) {
            if (_onError is null) {
                return;
            }

            _onError(ex);
        }
    }

    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) {
            return;
        }

        _stop.Cancel();
        // RunAsync handles its own failures, so this await normally completes quietly. An
        // exception thrown by onError surfaces here instead.
        await _loop.ConfigureAwait(false);
        // Disposed only after the loop has observed cancellation.
        _stop.Dispose();
    }
}

/// <summary>
/// Represents a progress update for one data-removal operation.
/// </summary>
public class ProgressUpdate {
    public double PercentComplete { get; set; }
    public int PassCurrent { get; set; }
    public int PassTotal { get; set; }
    public long BytesProcessed { get; set; }
    public string? CurrentFile { get; set; }
    public int CurrentItem { get; set; }
    public int TotalItems { get; set; }
    public bool IsError { get; set; }
    public int Win32Error { get; set; }
    public bool IsItemDone { get; set; }
    public EraseOutcome Outcome { get; set; }
    public string? LinkTarget { get; set; }
    public int DiskId { get; set; }
    public int RegionId { get; set; }
    public int ProcessStep { get; set; }

    public long FreeClusterTotalBytesErase { get; set; }
    public long FreeFSTotalBytesErase { get; set; }

    public string RequestId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;

    public int? ShadowCopiesFound { get; set; }

    public int ShadowCopiesDeleted { get; set; }
    public int? ShadowCopiesRemaining { get; set; }
    public long SectorCurrent { get; set; }
    public long SectorTotal { get; set; }
    public bool Done { get; set; }

    public DiskFormatResult Format { get; set; }

    public bool IsStepChange { get; set; }

    /// <summary>True for a heartbeat sent by <see cref="ProgressHeartbeat"/>: it carries no new observation.</summary>
    public bool IsHeartbeat { get; set; }
}
