/*
 * The crash-recovery state of loaded scenes. The loader holds back an element whose stored
 * definition could not be adopted (the element stays read-only until that storage is reinstated) and
 * each value it could not read, as a dropped value of its property (a recovery blocker until the
 * user applies it again).
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor;

public static class SceneRecovery
{
    private static readonly ConditionalWeakTable<IProperty, JsonNode> s_droppedValues = [];

    public static void HoldElementStorage(Element element, JsonObject storage) => element.HeldStorage = new SuppressedStorageSource(storage);

    public static void HoldDroppedValue(IProperty property, JsonNode value) => s_droppedValues.AddOrUpdate(property, value);

    public static bool HeldDroppedValue(IProperty property) => s_droppedValues.TryGetValue(property, out _);

    public static bool HoldsUnresolvedDroppedValue(CoreObject obj)
        => CoreObject.GetMembers(obj.GetType()).Any(member => member.GetValue(obj) is IProperty property && HeldDroppedValue(property));

    /// <summary>Whether <paramref name="content"/> is a property with a dropped value or an object holding one.</summary>
    public static bool HoldsRecoveryBlocker(object? content)
        => content is IProperty property ? HeldDroppedValue(property) : content is CoreObject obj && HoldsUnresolvedDroppedValue(obj);

    public static bool HasUnresolvedRecoveryBlocker(Element element)
        => CoreSerializer.Visit(element, visit => visit.Value is CoreObject obj && HoldsUnresolvedDroppedValue(obj));

    /// <summary>Puts a protected element's held storage back into use and returns it; null when the element is not protected.</summary>
    public static SuppressedStorageSource? TryResumeElementPersistence(Element element)
    {
        if (!element.IsRecoveryProtected)
            return null;

        SuppressedStorageSource storage = element.HeldStorage!;
        storage.WasReinstated = true;
        element.SuppressedStorageSource = storage;
        return storage;
    }
}
