/*
 * Records who made a history edit as a kind plus optional thread, turn, client and session
 * identifiers, with one shared User instance and a factory for each other kind. IsSameActor first
 * requires equal kinds, then compares only the identity fields that matter for that kind.
 * ExternalMcp and FileSession share the client comparison, and FileSession also needs an equal
 * SessionId. TurnId is never consulted, so different turns of one thread count as one actor.
 */
namespace Beutl.Editor;

/// <summary>
/// Identifies who performed a history operation. Recorded on every
/// <see cref="HistoryTransaction"/> so timeline panels can label entries
/// and classify outside edits.
/// </summary>
/// <remarks>
/// Keep this type lightweight (it's recorded per transaction). Credentials, full
/// ACL state and OS-level process details are deliberately absent: store
/// references/ids only, so the origin is safe to persist in the transaction log
/// and to display in the UI.
/// </remarks>
public sealed record HistoryOrigin(
    HistoryOriginKind Kind,
    Guid? ThreadId = null,
    Guid? TurnId = null,
    string? ClientId = null,
    string? ClientName = null,
    string? SessionId = null)
{
    /// <summary>A user-driven edit from GUI/keyboard.</summary>
    public static HistoryOrigin User { get; } = new(HistoryOriginKind.User);

    /// <summary>An edit performed by an LLM agent thread.</summary>
    public static HistoryOrigin ForAgentTurn(Guid threadId, Guid? turnId = null) =>
        new(HistoryOriginKind.AgentTurn, ThreadId: threadId, TurnId: turnId);

    /// <summary>An edit forwarded in by an external (ACP) MCP client.</summary>
    public static HistoryOrigin ForExternalMcp(string? clientId = null, string? clientName = null) =>
        new(HistoryOriginKind.ExternalMcp, ClientId: clientId, ClientName: clientName);

    /// <summary>An edit performed through a cross-process file session.</summary>
    public static HistoryOrigin ForFileSession(string sessionId, string? clientId = null, string? clientName = null) =>
        new(HistoryOriginKind.FileSession, ClientId: clientId, ClientName: clientName, SessionId: sessionId);

    /// <summary>
    /// Two edits belong to the same "actor" when their kind matches and, for agent/external
    /// edits, they share the same client / thread / session identity.
    /// </summary>
    public bool IsSameActor(HistoryOrigin? other)
    {
        // A null or differently kinded origin never matches, so each case below compares origins
        // of the same kind.
        if (other is null || Kind != other.Kind)
        {
            return false;
        }

        switch (Kind)
        {
            case HistoryOriginKind.User:
                return true;
            case HistoryOriginKind.AgentTurn:
                // An agent origin without a ThreadId matches nothing, not even another origin
                // without one.
                return ThreadId is not null && ThreadId == other.ThreadId;
            case HistoryOriginKind.ExternalMcp:
                return IsSameExternalMcp(other);
            case HistoryOriginKind.FileSession:
                // The ordinal comparison treats two null session ids as equal, and the client
                // check must also pass.
                return string.Equals(SessionId, other.SessionId, StringComparison.Ordinal) &&
                       IsSameExternalMcp(other);
            default:
                return false;
        }
    }

    // Two ExternalMcp/FileSession edits are from the same external client when their
    // ClientId (if both present) is equal; otherwise fall back to ClientName. An edit with
    // no client identity is conservatively distinct from one with one.
    private bool IsSameExternalMcp(HistoryOrigin other)
    {
        bool hasId = !string.IsNullOrEmpty(ClientId);
        bool otherHasId = !string.IsNullOrEmpty(other.ClientId);
        // ClientId wins when either side has one: both need it and it must match exactly, so ids
        // "a" and null differ even if the names agree.
        if (hasId || otherHasId)
        {
            return hasId && otherHasId && string.Equals(ClientId, other.ClientId, StringComparison.Ordinal);
        }

        bool hasName = !string.IsNullOrEmpty(ClientName);
        bool otherHasName = !string.IsNullOrEmpty(other.ClientName);
        // With no id on either side, two nameless origins match, as do two with the same ordinal
        // name; named versus unnamed do not.
        return !(hasName || otherHasName) || (hasName && otherHasName && string.Equals(ClientName, other.ClientName, StringComparison.Ordinal));
    }
}
