/*
 * The contract between this library and the editor that loads it for writes to project files: the
 * editor registers hosts, and a host may grant an admission for an editor context.
 */
namespace Beutl.Extensibility;

/// <summary>An open editor, as the loading program identifies it.</summary>
public interface IEditorContext
{
}

/// <summary>Leave, granted by a host, to write the project files of an editor.</summary>
public interface IProjectFileWriteAdmission
{
}

public interface IProjectFileWriteAdmissionHost
{
    IProjectFileWriteAdmission? TryGetAdmission(IEditorContext context);
}
