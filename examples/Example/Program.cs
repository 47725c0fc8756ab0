// Usage example: validates two revisions and plans combining a three-commit history at its middle commit.
using Beutl.Editor.VersionControl;

foreach (string revision in new[] { "3f2a9c1", "not-a-sha" })
    Console.WriteLine($"{revision}: {(GitRevisionValidator.IsHexadecimalRevision(revision) ? "valid" : "invalid")}");

// Keys are commit ids and each node's first argument lists its parents, so the history is a chain
// c3 → b2 → a1 in which a1 alone has no parent.
var graph = new Dictionary<string, CombineCommitNode>
{
    ["a1"] = new([], 10, 0),
    ["b2"] = new(["a1"], 20, 1),
    ["c3"] = new(["b2"], 30, 2),
};
CombineRef main = new("refs/heads/main", CombineRefKind.LocalBranch, "c3", "c3", false);
CombineHistoryPlan plan = CombineHistoryPlan.Create(graph, [main], main.Name, "b2");
Console.WriteLine($"roots: {string.Join(", ", plan.Roots)}");
// CombinedInto is enumerated as key/value pairs, each printed as key->value and joined with
// commas.
Console.WriteLine($"combined: {string.Join(", ", plan.CombinedInto.Select(pair => $"{pair.Key}->{pair.Value}"))}");
Console.WriteLine($"rewritten: {string.Join(", ", plan.Rewritten)}; removed: {string.Join(", ", plan.RemovedCommits)}");
