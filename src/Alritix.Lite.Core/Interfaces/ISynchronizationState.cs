/*
 * Guards one run at a time: TryBegin must succeed before work, and End releases it.
 */
namespace Alritix.Lite.Core.Interfaces;

public interface ISynchronizationState
{
    bool IsRunning { get; }

    bool IsAutomatic { get; }

    event EventHandler<SynchronizationStateChangedEventArgs>? Changed;

    bool TryBegin(bool automatic);

    void End();
}
