/*
 * Checks how history origins decide whether two edits came from the same actor. Also checks how
 * HistoryOriginScope keeps the current origin as a stack that flows into awaited work. With no
 * scope entered, Current is null and CurrentOrUser falls back to the User origin.
 */
using Beutl.Editor;

namespace Editor.Tests;

public class HistoryOriginTests
{
    [Fact]
    public void IsSameActor_ComparesTheIdentityOfEachKind()
    {
        Guid thread = Guid.NewGuid();
        Assert.True(HistoryOrigin.User.IsSameActor(new HistoryOrigin(HistoryOriginKind.User)));
        // Origins of different kinds do not match, and comparing with null is false.
        Assert.False(HistoryOrigin.User.IsSameActor(HistoryOrigin.ForExternalMcp()));
        Assert.False(HistoryOrigin.User.IsSameActor(null));

        // Turns of one thread are one actor; an agent without a thread matches nothing.
        Assert.True(HistoryOrigin.ForAgentTurn(thread, Guid.NewGuid()).IsSameActor(HistoryOrigin.ForAgentTurn(thread, Guid.NewGuid())));
        var noThread = new HistoryOrigin(HistoryOriginKind.AgentTurn);
        Assert.False(noThread.IsSameActor(noThread));

        // A client id wins over the name; without ids the names decide.
        Assert.False(HistoryOrigin.ForExternalMcp("a", "n").IsSameActor(HistoryOrigin.ForExternalMcp(null, "n")));
        Assert.True(HistoryOrigin.ForExternalMcp(null, "n").IsSameActor(HistoryOrigin.ForExternalMcp(null, "n")));
        Assert.False(HistoryOrigin.ForExternalMcp(null, "n").IsSameActor(HistoryOrigin.ForExternalMcp()));

        // A file session also needs the same session id.
        Assert.True(HistoryOrigin.ForFileSession("s", "c").IsSameActor(HistoryOrigin.ForFileSession("s", "c")));
        Assert.False(HistoryOrigin.ForFileSession("s", "c").IsSameActor(HistoryOrigin.ForFileSession("t", "c")));
    }

    [Fact]
    public async Task Scope_NestsInReverseAndFlowsIntoAwaitedWork()
    {
        Assert.Same(HistoryOrigin.User, HistoryOriginScope.CurrentOrUser);
        var outer = HistoryOrigin.ForExternalMcp("outer");
        var inner = HistoryOrigin.ForExternalMcp("inner");
        using (HistoryOriginScope.Enter(outer))
        {
            // Entered without using so that it can be disposed twice. The second Dispose must not
            // pop the outer scope.
            IDisposable scope = HistoryOriginScope.Enter(inner);
            // Work started through Task.Run sees the origin that was current when it was started.
            Assert.Same(inner, await Task.Run(() => HistoryOriginScope.Current));
            scope.Dispose();
            scope.Dispose();
            Assert.Same(outer, HistoryOriginScope.Current);
        }

        Assert.Null(HistoryOriginScope.Current);
    }
}
