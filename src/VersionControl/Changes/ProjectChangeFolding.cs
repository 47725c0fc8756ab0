/*
 * Collapses repeated project changes. Each change is keyed by kind, comma-joined object path,
 * property name and title, and its index is grouped under that key in input order. If every group
 * has fewer than four entries, the same list instance comes back. Otherwise a new list keeps small
 * groups as they are and replaces each larger group with one entry at its first member's position.
 */
namespace Beutl.Editor.VersionControl.Changes;

internal static class ProjectChangeFolding
{
    public const int Threshold = 4;

    public static IReadOnlyList<ProjectChange> Fold(IReadOnlyList<ProjectChange> items)
    {
        var groups = new Dictionary<FoldKey, List<int>>();
        var keys = new FoldKey[items.Count];

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            keys[i] = new FoldKey(
                item.Kind,
                string.Join(',', item.ObjectPath),
                item.PropertyName,
                item.Title);

            if (!groups.TryGetValue(keys[i], out var members))
                groups[keys[i]] = members = [];

            members.Add(i);
        }

        // No group is large enough to fold: hand back the same instance.
        if (groups.Values.All(members => members.Count < Threshold))
            return items;

        var result = new List<ProjectChange>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            var members = groups[keys[i]];
            if (members.Count < Threshold)
            {
                result.Add(items[i]);
                continue;
            }

            // Later members of a folded group are dropped, because the first one stands for the
            // whole group.
            if (members[0] != i)
                continue;

            string? path = items[i].Path;
            // Path is kept only when every member has the same one. Time is the earliest non-null
            // time, or null when no member has one. Count is the sum of the members' counts.
            result.Add(items[i] with
            {
                Path = members.All(index => items[index].Path == path) ? path : null,
                OldValue = null,
                NewValue = null,
                Time = members.Select(index => items[index].Time).Where(time => time.HasValue).Min(),
                KeyFrameId = null,
                MarkerId = null,
                Count = members.Sum(index => items[index].Count)
            });
        }

        return result;
    }

    private readonly record struct FoldKey(
        ProjectChangeKind Kind, string? ObjectPath, string? PropertyName, string? Title);
}
