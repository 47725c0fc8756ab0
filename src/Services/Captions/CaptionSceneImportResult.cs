/*
 * Reports whether a scene import succeeded, with an optional failure ID.
 */
using Beutl.Extensibility;

namespace Beutl.Editor.Services.Captions;

internal readonly record struct CaptionSceneImportResult(bool IsSuccess, ElementAddFailureId? FailureId);
