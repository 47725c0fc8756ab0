/*
 * Holds a pending yes-or-no answer. The requester awaits Completion while another party calls
 * Respond, and only the first Respond or Cancel takes effect.
 */
using System.Threading.Tasks;

namespace Beutl.Editor.VersionControl;

/// <summary>
/// Describes a blocking offer to associate an unrelated repository with the current working directory.
/// </summary>
internal sealed class RepositoryAdoptionRequest
{
    private readonly TaskCompletionSource<bool> _completion;

    public RepositoryAdoptionRequest(RepositoryInfo repository)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that calls Respond or Cancel.
        _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Repository = repository;
    }

    public RepositoryInfo Repository { get; }

    internal Task<bool> Completion => _completion.Task;

    /// <summary>
    /// Returns false when the request was already answered or cancelled.
    /// </summary>
    public bool Respond(bool accepted) => _completion.TrySetResult(accepted);

    internal void Cancel(CancellationToken cancellationToken) => _completion.TrySetCanceled(cancellationToken);
}
