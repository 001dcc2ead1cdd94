/*
 * Tracks who holds control authority and in which mode (local, remote or locked) as one snapshot
 * guarded by a lock. Each public request checks cancellation, then goes through one private
 * setter. The setter validates the owner, refuses local or remote requests while locked, replaces
 * the snapshot, and publishes a change event when an event bus was given. Lock and unlock skip the
 * locked check. Results come back as completed tasks.
 */
using SDM.Core.Events;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.OperationGovernance.Services;

[Singleton]
[Singleton<ICtrlAuthorityService>]
public sealed class DefaultCtrlAuthorityService : ICtrlAuthorityService
{
    private readonly object _gate = new();
    private readonly ISDMEventBus? _eventBus;
    /// <summary>
    /// Starts as Local and is only ever replaced as a whole by SetSnapshotAsync.
    /// </summary>
    private CtrlAuthoritySnapshot _snapshot = CtrlAuthoritySnapshot.Local;

    public DefaultCtrlAuthorityService(ISDMEventBus? eventBus = null)
    {
        _eventBus = eventBus;
    }

    public CtrlAuthoritySnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public Task<CtrlAuthoritySnapshot> RequestLocalAsync(string owner, string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SetSnapshotAsync(ControlMode.Local, owner, reason, overridesLock: false);
    }

    public Task<CtrlAuthoritySnapshot> RequestRemoteAsync(string owner, string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SetSnapshotAsync(ControlMode.Remote, owner, reason, overridesLock: false);
    }

    public Task<CtrlAuthoritySnapshot> LockAsync(string owner, string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only locking demands a non-blank reason.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("锁定控制权必须提供原因。", nameof(reason));
        }

        return SetSnapshotAsync(ControlMode.Locked, owner, reason);
    }

    public Task<CtrlAuthoritySnapshot> UnlockAsync(string owner, string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unlocking always returns to Local, not to the mode held before the lock.
        return SetSnapshotAsync(ControlMode.Local, owner, reason);
    }

    /// <summary>
    /// overridesLock defaults to true so Lock and Unlock can replace a Locked snapshot, while the
    /// Request methods pass false.
    /// </summary>
    private Task<CtrlAuthoritySnapshot> SetSnapshotAsync(ControlMode mode, string owner, string reason, bool overridesLock = true)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("控制权持有者不能为空。", nameof(owner));
        }

        CtrlAuthoritySnapshot snapshot;
        lock (_gate)
        {
            // The check and the replacement share one lock, so no request can slip in between.
            if (!overridesLock && _snapshot.Mode == ControlMode.Locked)
            {
                throw new InvalidOperationException("控制权已锁定，请先解锁再申请控制权。");
            }

            _snapshot = new CtrlAuthoritySnapshot(mode, owner, reason, DateTimeOffset.Now);
            snapshot = _snapshot;
        }

        // Published after the lock is released, so handlers never run while _gate is held.
        _eventBus?.Publish(new ControlAuthorityChangedEvent(snapshot));
        return Task.FromResult(snapshot);
    }
}
