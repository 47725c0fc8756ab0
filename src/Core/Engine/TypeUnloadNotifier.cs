namespace Beutl.Engine;

/// <summary>Tells the editor's registries that types are going away with an unloading plug-in assembly.</summary>
public static class TypeUnloadNotifier
{
    public static event Action<Type[]>? TypesUnloading;

    /// <summary>Called by the plug-in loader before it unloads the assembly that holds <paramref name="types"/>.</summary>
    public static void NotifyUnloading(Type[] types) => TypesUnloading?.Invoke(types);
}
