namespace Beutl.Editor;

/// <summary>Who made a history edit; see <see cref="HistoryOrigin"/>.</summary>
public enum HistoryOriginKind
{
    User,
    AgentTurn,
    ExternalMcp,
    FileSession,
}
