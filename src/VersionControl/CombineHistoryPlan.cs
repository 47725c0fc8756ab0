/*
 * Builds a plan for squashing a commit graph at a chosen base commit without changing anything.
 * Create sorts each ref into one of four cases: moved onto the base, kept where it is, moved back
 * along its first-parent chain, or dropped. It then walks ancestors from each resulting root so
 * that every reachable commit is assigned to exactly one root. Commits that refs reach above those
 * roots are listed for rewriting, and ancestors of dropped refs are recorded so they are not
 * reported as removed. The derived properties read only the state Create fixes.
 */
namespace Beutl.Editor.VersionControl;

internal sealed record CombinedHistoryAdoption(
	string BranchRef,
	string LocalTip,
	string RemoteTip,
	IReadOnlyList<string> UnpushedSnapshots,
	bool ChangesFiles);

internal enum CombineRefKind
{
	LocalBranch,
	LocalTag,
	RemoteBranch,
	RemoteTag
}

internal sealed record CombineRef(
	string Name,
	CombineRefKind Kind,
	string Value,
	string Commit,
	bool IsAnnotatedTag,
	string? RemoteRef = null)
{
	public bool IsTag => Kind is CombineRefKind.LocalTag or CombineRefKind.RemoteTag;

	public bool IsRemote => Kind is CombineRefKind.RemoteBranch or CombineRefKind.RemoteTag;

	public string ShortTagName => Kind == CombineRefKind.RemoteTag
		? Name["refs/beutl/combine-remote/tags/".Length..]
		: Name["refs/tags/".Length..];
}

internal sealed record CombineCommitNode(
	IReadOnlyList<string> Parents,
	long CommitterTime,
	int Order);

internal sealed class CombineHistoryPlan
{
	private CombineHistoryPlan(
		string baseCommit,
		IReadOnlyList<string> roots,
		IReadOnlyDictionary<string, string> combinedInto,
		IReadOnlyList<string> rewritten,
		IReadOnlyList<CombineRef> touchedRefs,
		IReadOnlySet<string> keptByUntouchedRefs)
	{
		BaseCommit = baseCommit;
		Roots = roots;
		CombinedInto = combinedInto;
		Rewritten = rewritten;
		TouchedRefs = touchedRefs;
		KeptByUntouchedRefs = keptByUntouchedRefs;
	}

	public string BaseCommit { get; }

	public IReadOnlyList<string> Roots { get; }

	/// <summary>
	/// Maps every commit reachable from a root to the root that absorbs it. The earliest root in
	/// Roots order wins, and each root maps to itself.
	/// </summary>
	public IReadOnlyDictionary<string, string> CombinedInto { get; }

	public IReadOnlyList<string> Rewritten { get; }

	public IReadOnlyList<CombineRef> TouchedRefs { get; }

	public IReadOnlySet<string> KeptByUntouchedRefs { get; }

	public bool HasChanges { get; private init; }

	/// <summary>
	/// Roots and any commit still reachable from a dropped ref are excluded, so those survive the
	/// rewrite.
	/// </summary>
	public IEnumerable<string> RemovedCommits => CombinedInto.Keys
		.Where(commit => !KeptByUntouchedRefs.Contains(commit) && !Roots.Contains(commit));

	public int CombinedSnapshotCount => CombinedInto.Keys
		.Count(commit => !KeptByUntouchedRefs.Contains(commit));

	/// <summary>
	/// Checks the ref's original commit. A tag on any absorbed commit, including the base itself,
	/// counts as removed. A tag on a strict descendant of the base is not in the map, so it is
	/// moved instead.
	/// </summary>
	public bool IsRemovedTag(CombineRef reference) =>
		reference.IsTag && CombinedInto.ContainsKey(reference.Commit);

	public IReadOnlyList<string> RemovedTagNames => TouchedRefs
		.Where(IsRemovedTag)
		.Select(reference => reference.ShortTagName)
		.Distinct(StringComparer.Ordinal)
		.Order(StringComparer.Ordinal)
		.ToArray();

	public static CombineHistoryPlan Create(
		IReadOnlyDictionary<string, CombineCommitNode> graph,
		IReadOnlyList<CombineRef> refs,
		string currentBranchRef,
		string baseCommit)
	{
		if (!graph.TryGetValue(baseCommit, out CombineCommitNode? baseNode))
			throw new InvalidOperationException($"The commit {baseCommit} is not part of the history.");

		// Both sets contain baseCommit itself. Walk with a stop that never fires returns the full
		// ancestry.
		var descendants = CollectDescendants(graph, baseCommit);
		var baseAncestors = Walk(graph, [baseCommit], _ => false).ToHashSet(StringComparer.Ordinal);
		var rewrittenByRef = new Dictionary<CombineRef, string>();
		var dropped = new List<CombineRef>();

		foreach (CombineRef reference in refs)
		{
			string? rewritten;
			if (string.Equals(reference.Name, currentBranchRef, StringComparison.Ordinal))
			{
				// The current branch must sit at or above the base, otherwise the pick is
				// rejected.
				if (!descendants.Contains(reference.Commit))
					throw new InvalidOperationException("The picked snapshot is not part of the current branch.");
				rewritten = baseCommit;
			}
			else if (descendants.Contains(reference.Commit))
			{
				rewritten = baseCommit;
			}
			else if (baseAncestors.Contains(reference.Commit))
			{
				rewritten = reference.Commit;
			}
			else
			{
				// Example: base time 100, ref at X (150), X's first parent Y (120), Y's parent Z
				// (90). This yields Z. If the chain ends or leaves the graph first, the ref is
				// dropped.
				rewritten = FindFirstParentAtOrBefore(graph, reference.Commit, baseNode.CommitterTime);
			}

			if (rewritten is null)
				dropped.Add(reference);
			else
				rewrittenByRef[reference] = rewritten;
		}

		// The base always comes first. The other targets are ordered newest first, with ties
		// broken by descending ordinal hash, e.g. targets B, P(80), Q(90) give B, Q, P.
		var roots = new[] { baseCommit }.Concat(rewrittenByRef.Values
			.Where(commit => !string.Equals(commit, baseCommit, StringComparison.Ordinal))
			.Distinct(StringComparer.Ordinal)
			.OrderByDescending(commit => graph[commit].CommitterTime)
			.ThenByDescending(commit => commit, StringComparer.Ordinal));

		var combinedInto = new Dictionary<string, string>(StringComparer.Ordinal);
		var orderedRoots = new List<string>();
		foreach (string root in roots)
		{
			// A root already absorbed by an earlier, newer root gets no entry here.
			if (combinedInto.ContainsKey(root))
				continue;

			orderedRoots.Add(root);
			// The stop predicate keeps commits claimed by earlier roots from being reassigned or
			// walked again.
			foreach (string commit in Walk(graph, [root], combinedInto.ContainsKey))
				combinedInto[commit] = root;
		}

		// Branches, and tags on unabsorbed commits, always get their target listed as a root. This
		// holds even when the target was absorbed, e.g. a branch on an ancestor of the base. Tags
		// on absorbed commits get none.
		foreach ((CombineRef reference, string rewritten) in rewrittenByRef)
		{
			if (!reference.IsTag || !combinedInto.ContainsKey(reference.Commit))
			{
				if (!orderedRoots.Contains(rewritten))
					orderedRoots.Add(rewritten);
			}
		}

		// The whole ancestry of dropped refs, which the plan leaves untouched.
		HashSet<string> keptByUntouchedRefs = Walk(
				graph,
				dropped.Select(reference => reference.Commit),
				_ => false)
			.ToHashSet(StringComparer.Ordinal);

		// Walks from each touched ref's original commit down to, but not into, absorbed commits.
		// This yields the commits above the roots, sorted by their node Order.
		string[] rewrittenCommits = Walk(graph, rewrittenByRef.Keys.Select(reference => reference.Commit), combinedInto.ContainsKey)
			.OrderBy(commit => graph[commit].Order)
			.ToArray();

		CombineRef[] touched = refs.Where(rewrittenByRef.ContainsKey).ToArray();
		return new CombineHistoryPlan(baseCommit, orderedRoots, combinedInto, rewrittenCommits, touched, keptByUntouchedRefs)
		{
			HasChanges = orderedRoots.Any(root => graph[root].Parents.Count > 0)
		};
	}

	/// <summary>
	/// Builds a parent-to-children index over the whole graph once, then runs a stack-based
	/// traversal from the commit. The result includes the commit itself.
	/// </summary>
	private static HashSet<string> CollectDescendants(
		IReadOnlyDictionary<string, CombineCommitNode> graph,
		string commit)
	{
		var childrenByParent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		foreach ((string child, CombineCommitNode node) in graph)
		{
			foreach (string parent in node.Parents)
			{
				if (!childrenByParent.TryGetValue(parent, out List<string>? children))
					childrenByParent[parent] = children = [];
				children.Add(child);
			}
		}

		var result = new HashSet<string>(StringComparer.Ordinal) { commit };
		var pending = new Stack<string>();
		pending.Push(commit);
		while (pending.TryPop(out string? current))
		{
			if (!childrenByParent.TryGetValue(current, out List<string>? children))
				continue;

			foreach (string child in children)
			{
				if (result.Add(child))
					pending.Push(child);
			}
		}

		return result;
	}

	private static string? FindFirstParentAtOrBefore(
		IReadOnlyDictionary<string, CombineCommitNode> graph,
		string commit, long committerTime)
	{
		string? current = commit;
		while (current is not null && graph.TryGetValue(current, out CombineCommitNode? node))
		{
			if (node.CommitterTime <= committerTime)
				return current;
			current = node.Parents.Count > 0 ? node.Parents[0] : null;
		}

		return null;
	}

	/// <summary>
	/// Depth-first over parents using a stack. Each commit is emitted once in visit order, and any
	/// start or parent for which stop returns true is neither emitted nor expanded.
	/// </summary>
	private static List<string> Walk(
		IReadOnlyDictionary<string, CombineCommitNode> graph,
		IEnumerable<string> starts,
		Func<string, bool> stop)
	{
		var visited = new HashSet<string>(StringComparer.Ordinal);
		var values = new List<string>();
		var pending = new Stack<string>();
		foreach (string start in starts)
		{
			if (!stop(start) && visited.Add(start))
				pending.Push(start);
		}

		while (pending.TryPop(out string? commit))
		{
			values.Add(commit);
			// A commit missing from the graph is still returned but has no parents to follow.
			if (!graph.TryGetValue(commit, out CombineCommitNode? node))
				continue;

			foreach (string parent in node.Parents)
			{
				if (!stop(parent) && visited.Add(parent))
					pending.Push(parent);
			}
		}

		return values;
	}
}
