/*
 * Snapshot raised with ISynchronizationState.Changed: whether a run is active and whether it was
 * started automatically.
 */
namespace Alritix.Lite.Core.Interfaces;

public sealed class SynchronizationStateChangedEventArgs : EventArgs
{
    public SynchronizationStateChangedEventArgs(bool isRunning, bool isAutomatic)
    {
        IsRunning = isRunning;
        IsAutomatic = isAutomatic;
    }

    public bool IsRunning { get; }

    public bool IsAutomatic { get; }
}
