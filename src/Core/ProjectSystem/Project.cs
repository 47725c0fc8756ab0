using Beutl.Collections;
using Beutl.Engine;

namespace Beutl.ProjectSystem;

/// <summary>A document of a project: a scene or another item saved in a file of its own.</summary>
public abstract class ProjectItem : EngineObject
{
}

public sealed class Project : CoreObject
{
    public CoreList<ProjectItem> Items { get; } = [];

    /// <summary>Named values that expressions and paths of the project may use.</summary>
    public IProperty<Dictionary<string, string>> Variables { get; } = new Property<Dictionary<string, string>>(nameof(Variables), []);
}
