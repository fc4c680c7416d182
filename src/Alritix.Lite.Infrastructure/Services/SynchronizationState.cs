using Alritix.Lite.Core.Interfaces;

namespace Alritix.Lite.Infrastructure.Services;

/// <summary>
/// Provides the single shared synchronization execution lock and state.
/// </summary>
public sealed class SynchronizationState : ISynchronizationState
{
    /// <summary>
    /// Guards both flags so the check and set in TryBegin happen as one step.
    /// </summary>
    private readonly object syncRoot = new();
    private bool isRunning;
    private bool isAutomatic;

    /// <summary>
    /// Gets a value indicating whether export is running.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (syncRoot)
            {
                return isRunning;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the running export is automatic.
    /// </summary>
    public bool IsAutomatic
    {
        get
        {
            lock (syncRoot)
            {
                return isAutomatic;
            }
        }
    }

    /// <summary>
    /// Raised when the running state changes.
    /// </summary>
    public event EventHandler<SynchronizationStateChangedEventArgs>? Changed;

    /// <summary>
    /// Attempts to start an export.
    /// </summary>
    /// <param name="automatic">A value indicating whether the export is automatic.</param>
    /// <returns><see langword="true" /> when the export lock was acquired; otherwise, <see langword="false" />.</returns>
    public bool TryBegin(bool automatic)
    {
        lock (syncRoot)
        {
            if (isRunning)
            {
                // A refused start raises no Changed event.
                return false;
            }

            isRunning = true;
            isAutomatic = automatic;
        }

        // Raised outside the lock so handlers can read IsRunning or call End without waiting on
        // syncRoot. The args carry the values set here, because the fields may change before
        // handlers run.
        Changed?.Invoke(this, new SynchronizationStateChangedEventArgs(true, automatic));
        return true;
    }

    /// <summary>
    /// Ends the current export and releases the lock.
    /// </summary>
    public void End()
    {
        lock (syncRoot)
        {
            // End does not check that an export is running, so it always clears both flags and
            // raises Changed.
            isRunning = false;
            isAutomatic = false;
        }

        Changed?.Invoke(this, new SynchronizationStateChangedEventArgs(false, false));
    }
}
