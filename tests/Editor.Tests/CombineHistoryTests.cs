/*
 * Tests planning the combination of commit history into a base commit, and loading the journal
 * that records such a rewrite. The graph maps each commit id to a node holding its parent ids and
 * two numbers, and each ref names the commit it points at. The second test writes journals into a
 * temporary file and expects saved, malformed, wrong-version and missing files to be told apart.
 */
using System.Text.Json;
using Beutl.Editor.VersionControl;

namespace Editor.Tests;

public class CombineHistoryTests
{
    [Fact]
    public void Create_MovesKeepsAndDropsRefs()
    {
        // A <- B (base) <- C <- D; X's parent lies outside the graph.
        var graph = new Dictionary<string, CombineCommitNode>
        {
            ["A"] = new([], 50, 0),
            ["B"] = new(["A"], 100, 1),
            ["C"] = new(["B"], 150, 2),
            ["D"] = new(["C"], 200, 3),
            ["X"] = new(["gone"], 300, 4),
        };
        // main is the ref being combined. old points at A below the base, and other points at X,
        // which lies off main's history.
        CombineRef main = new("refs/heads/main", CombineRefKind.LocalBranch, "D", "D", false);
        CombineRef old = new("refs/heads/old", CombineRefKind.LocalBranch, "A", "A", false);
        CombineRef other = new("refs/heads/other", CombineRefKind.LocalBranch, "X", "X", false);

        // B and its ancestor A become roots, with A folded into B. C and D above the base are
        // rewritten, main and old are touched, and X with its absent parent "gone" is kept only
        // for the untouched ref other.
        CombineHistoryPlan plan = CombineHistoryPlan.Create(graph, [main, old, other], "refs/heads/main", "B");

        Assert.Equal(["B", "A"], plan.Roots);
        Assert.Equal("B", plan.CombinedInto["A"]);
        Assert.Equal(["C", "D"], plan.Rewritten);
        Assert.Equal([main, old], plan.TouchedRefs);
        Assert.Equal(["X", "gone"], plan.KeptByUntouchedRefs);
        Assert.Empty(plan.RemovedCommits);
        Assert.Equal(2, plan.CombinedSnapshotCount);
        Assert.True(plan.HasChanges);
        // A base missing from the graph is refused, and so is B for the ref old, whose head A lies
        // below B.
        Assert.Throws<InvalidOperationException>(() => CombineHistoryPlan.Create(graph, [main], "refs/heads/main", "Q"));
        Assert.Throws<InvalidOperationException>(() => CombineHistoryPlan.Create(graph, [old], "refs/heads/old", "B"));
    }

    [Fact]
    public async Task Journal_LoadsSavedAndRefusesMissingMalformedOrOtherVersion()
    {
        // GetTempFileName creates the file, so after the finally block deletes it, the last check
        // loads a path with nothing there.
        string path = Path.GetTempFileName();
        try
        {
            // Rewrite keys must keep their case through the round trip: "c" is found and "C" is
            // not.
            var journal = new CombineHistoryJournal { BaseCommit = "B", Rewrites = { ["c"] = "d" } };
            File.WriteAllText(path, JsonSerializer.Serialize(journal));
            CombineHistoryJournal? loaded = await CombineHistoryJournal.LoadAsync(path, default);
            Assert.Equal("B", loaded!.BaseCommit);
            Assert.False(loaded.Rewrites.ContainsKey("C"));
            Assert.Equal("d", loaded.Rewrites["c"]);

            // A Version of 2 and truncated JSON are both refused with InvalidOperationException,
            // whereas a missing file gives null.
            File.WriteAllText(path, "{\"Version\":2}");
            await Assert.ThrowsAsync<InvalidOperationException>(() => CombineHistoryJournal.LoadAsync(path, default));
            File.WriteAllText(path, "{");
            await Assert.ThrowsAsync<InvalidOperationException>(() => CombineHistoryJournal.LoadAsync(path, default));
        }
        finally
        {
            File.Delete(path);
        }

        Assert.Null(await CombineHistoryJournal.LoadAsync(path, default));
    }
}
