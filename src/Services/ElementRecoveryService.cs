/*
 * Reinstates an element's suppressed storage through SceneRecovery, then records the change on a
 * HistoryManager so that undo and redo toggle it.
 */
using Beutl.Editor.Operations;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>
/// Presentation side of recovery for an element whose stored definition could not
/// be adopted when its scene loaded. The reinstatement itself stays with
/// <see cref="SceneRecovery"/>; this layer adds the undo step.
/// </summary>
public static class ElementRecoveryService
{
    /// <summary>
    /// Makes an unadopted element editable again, recording the step on the given
    /// history so it can be undone like any other edit.
    /// </summary>
    public static bool TryCompleteRepair(
        Element element, HistoryManager history)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(history);

        // A null result means there was nothing to resume, so false is returned and no history
        // entry is made.
        SuppressedStorageSource? suppression = SceneRecovery.TryResumeElementPersistence(element);
        if (suppression is null)
            return false;

        try
        {
            // Undo clears SuppressedStorageSource; redo puts back the same suppression object and
            // marks it reinstated.
            history.Record(
                undo: () => element.SuppressedStorageSource = null,
                redo: () =>
                {
                    suppression.WasReinstated = true;
                    element.SuppressedStorageSource = suppression;
                });
        }
        catch
        {
            // If recording throws, the element is given the returned suppression before the
            // exception propagates.
            element.SuppressedStorageSource = suppression;
            throw;
        }

        return true;
    }
}
