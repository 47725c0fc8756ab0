namespace Beutl.Editor;

/// <summary>
/// Marks a catchable replay failure after history recovery has been applied.
/// Callers may report this because editing can continue, but they must not
/// automatically retry or replay across the failed boundary.
/// </summary>
public sealed class HistoryReplayException(Exception innerException)
    : Exception(
        "The history operation partially failed. History was preserved, but replay across the failure is blocked; editing and saving can continue.",
        innerException);
