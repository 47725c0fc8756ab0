/*
 * Keeps a process-wide, lock-guarded map from engine object type to one recipe, stored with its
 * delegate's module and sample choice. Register and Unregister change it and raise Changed. On
 * unload, entries whose type or recipe code belongs to an unloading assembly are dropped and
 * reported together.
 */
using System.Reflection;

using Beutl.Engine;

namespace Beutl.Editor.Services.LibraryThumbnails;

public static class LibraryThumbnailRecipes
{
    private static readonly Lock s_lock = new();
    private static readonly Dictionary<Type, Recipe> s_recipes = [];

    /// <summary>
    /// Subscribes once, on first use of the class, so unload cleanup is in place before any recipe
    /// is stored.
    /// </summary>
    static LibraryThumbnailRecipes()
        => TypeUnloadNotifier.TypesUnloading += OnTypesUnloading;

    public static event Action<IReadOnlyList<Type>>? Changed;

    public static void Register<T>(
        Action<T, LibraryThumbnailContext> recipe)
        where T : EngineObject
    {
        Register(LibraryThumbnailSample.Landscape, recipe);
    }

    public static void Register<T>(
        LibraryThumbnailSample sample,
        Action<T, LibraryThumbnailContext> recipe)
        where T : EngineObject
    {
        ArgumentNullException.ThrowIfNull(recipe);
        if (!Enum.IsDefined(sample))
        {
            throw new ArgumentOutOfRangeException(nameof(sample), sample, null);
        }

        using (s_lock.EnterScope())
        {
            // A second registration for the same type replaces the first. The wrapper casts back
            // to T, so Apply throws if it is given an object of another type.
            s_recipes[typeof(T)] = new Recipe(
                recipe.Method.Module,
                sample,
                (obj, context) => recipe((T)obj, context));
        }

        // Raised after the lock is released, and also when an earlier recipe was replaced.
        Changed?.Invoke([typeof(T)]);
    }

    public static bool Unregister<T>()
        where T : EngineObject
    {
        bool removed;
        using (s_lock.EnterScope())
        {
            removed = s_recipes.Remove(typeof(T));
        }

        if (removed)
        {
            Changed?.Invoke([typeof(T)]);
        }

        return removed;
    }

    internal static Recipe? Find(Type type)
    {
        using (s_lock.EnterScope())
        {
            return s_recipes.GetValueOrDefault(type);
        }
    }

    internal sealed record Recipe(
        Module Module,
        LibraryThumbnailSample Sample,
        Action<EngineObject, LibraryThumbnailContext> Apply);

    private static void OnTypesUnloading(Type[] types)
    {
        HashSet<Assembly> assemblies = types.Select(type => type.Assembly).ToHashSet();
        List<Type> removed = [];
        using (s_lock.EnterScope())
        {
            // Iterates a copy so entries can be removed from the dictionary inside the loop.
            foreach ((Type type, Recipe recipe) in s_recipes.ToArray())
            {
                if (assemblies.Contains(type.Assembly) || assemblies.Contains(recipe.Module.Assembly))
                {
                    s_recipes.Remove(type);
                    removed.Add(type);
                }
            }
        }

        if (removed.Count > 0)
        {
            Changed?.Invoke(removed);
        }
    }
}
