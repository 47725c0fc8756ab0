/*
 * Tests the helpers that compare, fold and format the persisted values behind version-control
 * change entries. Times appear either as TimeSpan text or as raw numbers in the unit held by
 * Second. The assertions pin down the match tolerances, the range comparison, the folding
 * threshold and the text truncation.
 */
using System.Text.Json.Nodes;
using Beutl;
using Beutl.Editor.VersionControl.Changes;

namespace Editor.Tests;

public class ChangeValueTests
{
    /// <summary>
    /// One second in the unit used by persisted MediaTime numbers, as the range check below
    /// confirms: 2·Second + 8·Second reads back as an end of 10 s.
    /// </summary>
    private const long Second = 705_600_000;

    [Fact]
    public void Match_ReadsTimeTextWithinToleranceAndRangesReportWhatMoved()
    {
        // Text one TimeSpan tick (100 ns) over one second still matches, and ten ticks (1 µs) over
        // does not. Raw numbers must match exactly, so Second + 1 is refused.
        Assert.True(PersistedValues.Match(JsonValue.Create("00:00:01.0000001"), JsonValue.Create(Second), typeof(MediaTime)));
        Assert.False(PersistedValues.Match(JsonValue.Create("00:00:01.0000010"), JsonValue.Create(Second), typeof(MediaTime)));
        Assert.False(PersistedValues.Match(JsonValue.Create(Second + 1), JsonValue.Create(Second), typeof(MediaTime)));

        var old = new JsonObject { ["Start"] = 0, ["Length"] = 10 * Second };
        var moved = new JsonObject { ["Start"] = 2 * Second, ["Length"] = 8 * Second };
        // Start moves from 0 to 2 s and Length from 10 s to 8 s, so the end stays at 10 s and only
        // Start and Length are reported as moved.
        PersistedRange range = PersistedValues.ReadRange(moved, "Start", "Length");
        Assert.Equal(MediaTime.FromSeconds(10), range.End);
        Assert.Equal(new RangeChange(Start: true, End: false, Length: true),
            PersistedValues.Compare(PersistedValues.ReadRange(old, "Start", "Length"), range));
    }

    [Fact]
    public void Fold_CollapsesFourRepeatsAtTheFirstPositionAndKeepsTheListOtherwise()
    {
        // Every change edits Opacity; the changes differ only in title, path and time.
        ProjectChange Change(string title, string? path, int seconds) => new(ProjectChangeKind.PropertyChanged, title, path,
            null, null, MediaTime.FromSeconds(seconds), [], "Opacity");

        // Only three repeats of ("a", "x"), so Fold hands back the very same list instance.
        List<ProjectChange> few = [Change("a", "x", 1), Change("a", "x", 2), Change("a", "x", 3), Change("b", "x", 0)];
        Assert.Same(few, ProjectChangeFolding.Fold(few));

        List<ProjectChange> many = [Change("b", "x", 0), Change("a", "x", 5), Change("a", "y", 2), Change("a", "x", 3), Change("a", "x", 4)];
        // The four "a" changes, one of them on path "y", fold into one entry in the place of the
        // first. It has a count of 4, no path because the paths differ, and 2 s, the earliest of
        // their times.
        IReadOnlyList<ProjectChange> folded = ProjectChangeFolding.Fold(many);
        Assert.Equal(2, folded.Count);
        Assert.Same(many[0], folded[0]);
        Assert.Equal((4, null, MediaTime.FromSeconds(2)), (folded[1].Count, folded[1].Path, folded[1].Time));
    }

    [Fact]
    public void Format_CutsLongTextAndShowsWhereEqualLookingValuesDiffer()
    {
        // A 100-character value must be cut to 80 characters ending in an ellipsis. The pair below
        // shares those 100 characters and differs only at the end, so both texts must still differ
        // and show X and Y.
        string common = new('a', 100);
        ProjectChangeValue cut = ChangeValueFormatter.Format(JsonValue.Create(common), typeof(string));
        Assert.Equal(80, cut.Text.Length);
        Assert.EndsWith("…", cut.Text);

        (ProjectChangeValue oldValue, ProjectChangeValue newValue) = ChangeValueFormatter.FormatChange(
            JsonValue.Create(common + "X"), JsonValue.Create(common + "Y"), typeof(string));
        Assert.NotEqual(oldValue.Text, newValue.Text);
        Assert.Contains("X", oldValue.Text);
        Assert.Contains("Y", newValue.Text);
    }
}
