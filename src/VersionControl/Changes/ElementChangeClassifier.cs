/*
 * Walks two persisted JSON versions of one timeline element side by side and turns each difference
 * into a ProjectChange with a title, a readable path, old and new values and a time. Classify is
 * the entry point. It reports a one-sided pair at once; otherwise it builds a classifier whose
 * CompareElement descends from the element root through CompareMember, CompareValues, CompareSlot
 * and CompareObject, and branches to dedicated routines for animations, key frames, expressions,
 * node graphs and markers. Every routine appends to the single _items list, which Classify folds
 * into the result. A Frame record travels down the recursion, carrying the owner type used for
 * metadata lookups, the ids and labels of the objects entered so far, and the old and new time
 * origins that key frame times resolve against.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beutl.Editor.Services;
using Beutl.ProjectSystem;
using Beutl.Language;
using Beutl.NodeGraph;

namespace Beutl.Editor.VersionControl.Changes;

// Classifies a version diff of an element into user-meaningful changes,
// reading the persisted JSON relative to each type's CoreProperty metadata.
internal sealed class ElementChangeClassifier
{
    // Separates the parts of a location, a member path and an ancestry.
    internal const string PathSeparator = " › ";

    // Timing and identity own properties excluded from ordinary member comparison.
    private const string StartKey = "Start";
    private const string LengthKey = "Length";
    private const string ZIndexKey = "ZIndex";
    private const string DurationKey = "Duration";
    private const string NameKey = "Name";
    private const string EnterTransitionKey = "EnterTransition";
    private const string ExitTransitionKey = "ExitTransition";

    // Property group keys and their members.
    private const string AnimationsKey = "Animations";
    private const string ExpressionsKey = "Expressions";
    private const string KeyFramesKey = "KeyFrames";
    private const string UseGlobalClockKey = "UseGlobalClock";
    private const string KeyTimeKey = "KeyTime";
    private const string EasingKey = "Easing";
    private const string ValueKey = "Value";

    // Node graph node-editor keys.
    private const string NodesKey = "Nodes";
    private const string ConnectionsKey = "AllConnections";
    private const string PositionKey = "Position";
    private const string EditorSizeKey = "EditorSize";
    private const string IsExpandedKey = "IsExpanded";
    private const string ItemsKey = "Items";
    private const string NestedInputPortsKey = "NestedInputPorts";
    private const string InputKey = "Input";
    private const string OutputKey = "Output";
    private const string PortConnectionKey = "Connection";
    private const string PortConnectionsKey = "Connections";
    /// <summary>
    /// Setter is the one node member key with no property metadata; GetValueType resolves its value
    /// type from the NodeMember&lt;T&gt; generic argument instead.
    /// </summary>
    private const string SetterKey = "Setter";

    // Element markers and their persisted fields.
    private const string MarkersKey = "Markers";
    private const string MarkerTimeKey = "Time";
    private const string MarkerObjectIdKey = "ObjectId";
    private const string MarkerPropertyNameKey = "PropertyName";

    /// <summary>
    /// Every change found during one comparison, in the order the routines discover them; Classify
    /// hands the list to ProjectChangeFolding.Fold and reads an empty list as no modification.
    /// </summary>
    private readonly List<ProjectChange> _items = new();

    /// <summary>
    /// Instances exist only inside Classify, one per comparison, so _items always starts empty.
    /// </summary>
    private ElementChangeClassifier() { }

    // Compares the element's version pair. A present file alone yields an added or
    // removed element; files of different types yield nothing.
    public static ElementChanges? Classify(ElementFile? oldFile, ElementFile? newFile)
    {
        // The summary is read from the newer side whenever there is one, so a modified or added
        // element is described as it is now and a removed one as it was.
        var file = newFile ?? oldFile
            ?? throw new ArgumentException("Neither side has the element.");
        var summary = ElementSummary.Read(file.Root);

        // With one side missing there is nothing to descend into: a single added or removed change
        // is reported, with no path or values, timed at the element's start.
        if (oldFile == null || newFile == null)
        {
            bool added = oldFile == null;
            var change = new ProjectChange(added
                ? ProjectChangeKind.ObjectAdded : ProjectChangeKind.ObjectRemoved,
                added ? Strings.VersionChange_ElementAdded : Strings.VersionChange_ElementRemoved,
                null, null, null, summary.Start, []);
            return summary.ToChanges(file, added
                ? ElementChangeStatus.Added : ElementChangeStatus.Removed, [change]);
        }

        var classifier = new ElementChangeClassifier();
        classifier.CompareElement(oldFile.Root, newFile.Root);
        // A pair whose only differences lie in skipped members, such as Id or the app version
        // fields, classifies as unchanged and yields null rather than an empty modified entry.
        if (classifier._items.Count == 0)
            return null;

        return summary.ToChanges(file, ElementChangeStatus.Modified,
            ProjectChangeFolding.Fold(classifier._items));
    }

    private void CompareElement(JsonObject oldRoot, JsonObject newRoot)
    {
        // Both ranges are read first because their starts become the root frame's time anchors,
        // which key frame and animation times below resolve against; marker times use them too.
        var oldRange = PersistedValues.ReadRange(oldRoot, StartKey, LengthKey);
        var newRange = PersistedValues.ReadRange(newRoot, StartKey, LengthKey);
        CompareTiming(oldRoot, newRoot, oldRange, newRange);

        // Member metadata comes from the newer side's persisted type, falling back to Element when
        // that can't be resolved; the older side is read through the same type.
        var seed = PersistedType.Of(newRoot, typeof(Element)).Type ?? typeof(Element);
        // The root frame has no object ids and no crumbs, so a change made directly on the element
        // gets a path made of the member label alone.
        var frame = new Frame([], [], seed, oldRange.Start, newRange.Start);
        // Each member comes with the key it is stored under on each side; a null key means that
        // side lacks the member, which CompareMember uses to tell additions from edits.
        foreach (var (name, oldKey, newKey) in PersistedMembers.PairMembers(oldRoot, newRoot, seed))
        {
            switch (name)
            {
                // Transitions go straight to CompareValues, bypassing CompareMember's animation
                // and expression routing and its lookup of declared defaults for added members.
                case EnterTransitionKey or ExitTransitionKey:
                    CompareValues(frame, name,
                        PersistedJson.Get(oldRoot, oldKey), PersistedJson.Get(newRoot, newKey),
                        ProjectChangeKind.PropertyChanged);
                    break;
                case MarkersKey:
                    // A marker list missing on either side counts as empty, so every marker on the
                    // other side becomes an addition or a removal.
                    CompareMarkers(oldRoot, newRoot,
                        PersistedJson.Get(oldRoot, oldKey) as JsonArray ?? new JsonArray(),
                        PersistedJson.Get(newRoot, newKey) as JsonArray ?? new JsonArray(),
                        oldRange.Start, newRange.Start);
                    break;
                case "Id" or "$type" or StartKey or LengthKey or ZIndexKey
                    or "minAppVersion" or "appVersion":
                    // Continuity, schema version arbitration, timing reported with its meaning.
                    break;
                default:
                    CompareMember(frame, name, oldRoot, oldKey, newRoot, newKey,
                        ProjectChangeKind.ElementSettingChanged);
                    break;
            }
        }
    }

    private void CompareTiming(JsonObject oldRoot, JsonObject newRoot,
        PersistedRange oldRange, PersistedRange newRange)
    {
        // The returned flags drive which timing changes are reported. Example: a clip at 2s for 3s
        // that becomes 3s for 2s keeps its end, so only the start trims; 4s for 3s is a move
        // alone; 4s for 1s gives a move plus an end trim.
        var change = PersistedValues.Compare(oldRange, newRange);
        // The start changed with the end held, so the left edge was dragged; that reads as a trim
        // of the start rather than a move.
        if (change.Start && !change.End)
        {
            AddTiming(ProjectChangeKind.Trimmed, Strings.VersionChange_TrimmedStart, StartKey,
                ChangeValueFormatter.Time(oldRange.Start), ChangeValueFormatter.Time(newRange.Start),
                newRange.Start);
        }
        else if (change.Start)
        {
            AddTiming(ProjectChangeKind.Moved, Strings.VersionChange_Moved, StartKey,
                ChangeValueFormatter.Time(oldRange.Start), ChangeValueFormatter.Time(newRange.Start),
                newRange.Start);
        }

        // The end trim is reported when the end alone changed, or when the length changed as well
        // as the start; a move that keeps its length already explains its new end.
        if (change.End && (!change.Start || change.Length))
        {
            AddTiming(ProjectChangeKind.Trimmed, Strings.VersionChange_TrimmedEnd, LengthKey,
                ChangeValueFormatter.Time(oldRange.Length), ChangeValueFormatter.Time(newRange.Length),
                newRange.End);
        }

        // Layer changes are judged on the persisted ZIndex read as an int, shown as formatted ints
        // and timed at the new start.
        if (!PersistedValues.Match(oldRoot[ZIndexKey], newRoot[ZIndexKey], typeof(int)))
        {
            AddTiming(ProjectChangeKind.Moved, Strings.VersionChange_MovedToLayer, ZIndexKey,
                ChangeValueFormatter.Format(oldRoot[ZIndexKey], typeof(int)),
                ChangeValueFormatter.Format(newRoot[ZIndexKey], typeof(int)),
                newRange.Start);
        }
    }

    // Compares one owner member to the persisted value at an explicitly paired key.
    // A type's metadata reaches its own properties directly, its post processors and
    // globals through inheritance; the node graph's node setters reach no property
    // table, so their value type is read from the declaration instead.
    private void CompareMember(Frame frame, string name,
        JsonObject oldObject, string? oldKey,
        JsonObject newObject, string? newKey,
        ProjectChangeKind valueKind)
    {
        var oldNode = PersistedJson.Get(oldObject, oldKey);
        var newNode = PersistedJson.Get(newObject, newKey);

        // Animation and expression tables get their own routines only when each side is an object
        // or absent; any other shape falls through to ordinary value comparison below.
        if (name is AnimationsKey or ExpressionsKey
            && oldNode is null or JsonObject
            && newNode is null or JsonObject)
        {
            if (name == AnimationsKey)
                CompareAnimations(frame, oldNode as JsonObject, newNode as JsonObject);
            else
                CompareExpressions(frame, oldNode as JsonObject, newNode as JsonObject);
        }
        else if (oldKey != null && newKey != null)
        {
            // Both versions store the member, so their values are compared directly; a member
            // stored only in the older version produces no change at all.
            CompareValues(frame, name, oldNode, newNode, valueKind);
        }
        else if (newKey != null)
        {
            // Stored only in the newer version: compared against the owner type's declared default
            // rather than reported as an addition.
            CompareAddedMember(frame, name, newNode!, valueKind);
        }
    }

    // A member setting added since the older version reads as a change from its
    // declared default, whether or not its owner had the member, the graph way.
    private void CompareAddedMember(Frame frame, string name, JsonNode newNode,
        ProjectChangeKind valueKind)
    {
        var type = frame.OwnerType;
        // Nothing is reported when the owner type is unknown, has no defaults table, or lacks a
        // default for this member; both equality checks must fail, so a value that is equal either
        // as JSON or after typed reading counts as unchanged.
        if (type != null && PersistedMembers.GetDefaults(type) is { } defaults
            && defaults.TryGetPropertyValue(name, out var oldNode)
            && !PersistedJson.Equal(oldNode, newNode, true)
            && !PersistedValues.Match(oldNode, newNode, GetValueType(frame, name)))
        {
            AddValueChange(frame, name, oldNode, newNode, valueKind);
        }
    }

    private void CompareValues(Frame frame, string name,
        JsonNode? oldNode, JsonNode? newNode, ProjectChangeKind valueKind)
    {
        // Persisted objects, meaning those with an Id or a $type, go to slot comparison, so nested
        // edits are reported inside the object instead of as one opaque value.
        if (oldNode is JsonObject oldObject && newNode is JsonObject { } newObject
            && IsObject(oldObject) && IsObject(newObject))
        {
            // Handled entirely by CompareSlot, which either descends, reports a replacement, or
            // reports a whole-value change.
            CompareSlot(frame, name, oldObject, newObject, valueKind);
            return;
        }

        // Object lists are compared child by child; only a malformed list falls back
        // to comparing the serialized arrays whole.
        if (oldNode is JsonArray oldArray && newNode is JsonArray newArray
            && IsIdentityArray(oldArray, newArray))
        {
            // Each child is matched by id, so insertions elsewhere in the list don't turn into
            // value changes of the items that shifted.
            CompareChildren(frame, name, oldArray, newArray);
            return;
        }

        // Everything else, including two empty arrays and plain scalars, is compared as a typed
        // value; the member's declared type, when known, decides what counts as equal and how both
        // sides are formatted.
        if (!PersistedValues.Match(oldNode, newNode, GetValueType(frame, name)))
            AddValueChange(frame, name, oldNode, newNode, valueKind);
    }

    private void CompareSlot(Frame frame, string name,
        JsonObject oldObject, JsonObject newObject, ProjectChangeKind valueKind)
    {
        // The declared property type is the fallback PersistedType.Of uses when an object carries
        // no $type of its own.
        var propertyType = PersistedMembers.ValueType(frame.OwnerType, name);
        var oldType = PersistedType.Of(oldObject, propertyType);
        var newType = PersistedType.Of(newObject, propertyType);
        var label = PersistedMembers.DisplayName(frame.OwnerType, name);

        // A changed concrete type replaces the object: it is reported once, with both type names,
        // and nothing inside it is compared.
        if (!oldType.IsSameAs(newType))
        {
            var (oldValue, newValue) = DescribeTypes(oldType, newType);
            Add(ProjectChangeKind.ObjectReplaced, Format(Strings.VersionChange_ReplacedFormat, label),
                frame, label, name, oldValue, newValue);
        }
        else if (PersistedJson.TryGetId(newObject, out var newId)
            && PersistedJson.TryGetId(oldObject, out _))
        {
            // Descends only when both sides carry an id; the new frame adds the newer object's id
            // to the object path and the member label to the crumbs.
            CompareObject(frame.Enter(newId, label, newType.Type), oldObject, newObject);
        }
        // Without identity there is nothing to match pairs by, only such a difference.
        else if (!PersistedJson.Equal(oldObject, newObject, false))
        {
            AddValueChange(frame, name, oldObject, newObject, valueKind);
        }
    }

    // Compares one live object against its counterpart.
    private void CompareObject(Frame frame, JsonObject oldObject, JsonObject newObject)
    {
        // A graph needs identity matching of nodes and port-labelled connections, so graph owners
        // never reach the generic member loop below.
        if (IsGraph(frame.OwnerType))
        {
            CompareGraph(frame, oldObject, newObject);
            return;
        }

        // A time anchor is the one object whose members share its owner's clock.
        bool anchor = IsTimeAnchor(oldObject) || IsTimeAnchor(newObject);
        // The anchors change only at an anchor object with a readable Start; every other object
        // passes its owner's anchors down unchanged.
        frame = frame with
        {
            OldAnchorStart = GetAnchorStart(oldObject, frame.OldAnchorStart),
            NewAnchorStart = GetAnchorStart(newObject, frame.NewAnchorStart),
        };
        foreach (var (name, oldKey, newKey) in PersistedMembers.PairMembers(oldObject, newObject,
            frame.OwnerType))
        {
            // Identity and type tags are never reported as member changes; a type change is caught
            // earlier, by the callers that compare PersistedType values.
            if (name is "Id" or "$type")
                continue;
            // A node member's Connection and Connections members are skipped here; the graph's
            // connection list is where links are reported.
            if (frame.IsNodeMember && IsPortBookkeeping(name))
                continue;
            // An anchor's own Start, Duration and ZIndex are not compared as properties; its Start
            // serves instead as the origin that nested key frame times resolve against.
            if (anchor && name is StartKey or DurationKey or ZIndexKey)
                continue;

            CompareMember(frame, name, oldObject, oldKey, newObject, newKey,
                ProjectChangeKind.PropertyChanged);
        }
    }

    // Children matched by identity: additions, removals, reorderings and edits.
    private void CompareChildren(Frame frame, string name, JsonArray oldArray, JsonArray newArray)
    {
        // IdentityItems.Of yields the items in stored order plus a map from id to index; this
        // method is reached only after HasUniqueIds succeeded on both arrays, so each id maps to
        // exactly one item.
        var (oldItems, oldPositions) = IdentityItems.Of(oldArray);
        var (newItems, newPositions) = IdentityItems.Of(newArray);
        // The declared item type is the fallback for items stored without a $type.
        var itemType = PersistedMembers.ItemType(frame.OwnerType, name);

        // Removals are listed first and additions second; reorders and edits of surviving items
        // follow, walked in their new order.
        foreach (var (id, item) in oldItems)
        {
            if (!newPositions.ContainsKey(id))
                AddChild(ProjectChangeKind.ObjectRemoved, Strings.VersionChange_RemovedFormat, frame, name, item, itemType);
        }

        // Additions are titled with the item's Name, its type's display name, or its port name for
        // node members.
        foreach (var (id, item) in newItems)
        {
            if (!oldPositions.ContainsKey(id))
                AddChild(ProjectChangeKind.ObjectAdded, Strings.VersionChange_AddedFormat, frame, name, item, itemType);
        }

        // Only items outside the longest run already in new relative order count as reordered, so
        // moving one item to the front reports that item, not every item it displaced.
        var moved = FindMoved(oldItems, newPositions);
        foreach (var (id, item) in newItems)
        {
            // New items were already reported as additions and have no older counterpart to
            // compare.
            if (!oldPositions.TryGetValue(id, out int oldIndex))
                continue;
            if (moved.Contains(id))
            {
                // Positions are shown 1-based, taken from the item's old index and its new one.
                AddChild(ProjectChangeKind.ObjectReordered, Strings.VersionChange_ReorderedFormat, frame, name, item, itemType,
                    oldValue: GetPosition(oldIndex), newValue: GetPosition(newPositions[id]));
            }

            // Every surviving item is compared whether or not it moved, so an item that is both
            // moved and edited yields both kinds of change.
            CompareChild(frame, name, oldItems[oldIndex].Object, item, id, itemType);
        }
    }

    // A persisted object is live at the owner's declared type, while an object list
    // item and a graph node are stored with their concrete type, which may have
    // changed under the same identity.
    private void CompareChild(Frame frame, string name,
        JsonObject oldItem, JsonObject newItem, Guid id, Type? itemType)
    {
        // Each side falls back to the declared item type when it carries no $type.
        var oldType = PersistedType.Of(oldItem, itemType);
        var newType = PersistedType.Of(newItem, itemType);
        if (oldType.IsSameAs(newType))
        {
            CompareObject(frame.Enter(id, GetChildName(frame.OwnerType, newItem, newType),
                newType.Type), oldItem, newItem);
            return;
        }

        var (oldValue, newValue) = DescribeTypes(oldType, newType);
        // A type change under the same id is a single replacement, labelled with the older item's
        // name and carrying both type names; its members are not compared.
        Add(ProjectChangeKind.ObjectReplaced, Format(Strings.VersionChange_ReplacedFormat,
            GetChildName(frame.OwnerType, oldItem, oldType)), frame, null, name, oldValue, newValue);
    }

    // Animations are keyed by the property they animate; the leading section is the
    // property table itself and stays implicit.
    private void CompareAnimations(Frame frame, JsonObject? oldAnimations, JsonObject? newAnimations)
    {
        // Either table may be null when that side has no animations; pairing is resolved against
        // the owner type, so each key is the animated property's name.
        foreach (var (key, oldKey, newKey) in PersistedMembers.PairMembers(oldAnimations, newAnimations, frame.OwnerType))
        {
            var oldAnimation = PersistedJson.Get(oldAnimations, oldKey) as JsonObject;
            var newAnimation = PersistedJson.Get(newAnimations, newKey) as JsonObject;
            string label = PersistedMembers.DisplayName(frame.OwnerType, key);

            // Only animations present and of the same type on both sides are compared in place; a
            // changed animation type, or an animation on one side only, is reported as a removal,
            // an addition, or both.
            if (oldAnimation is { } itemOld && newAnimation is { } itemNew
                && PersistedType.Of(itemOld).IsSameAs(PersistedType.Of(itemNew)))
            {
                CompareAnimation(frame, key, label, itemOld, itemNew);
                continue;
            }

            if (oldAnimation != null)
            {
                // Timed at the earliest key frame on the older side's origin, or left untimed when
                // no key frame has a readable time.
                Add(ProjectChangeKind.AnimationRemoved, Format(Strings.VersionChange_AnimationRemovedFormat, label),
                    frame, label, key, time: GetFirstKeyFrameTime(oldAnimation, frame.OldAnchorStart));
            }

            if (newAnimation != null)
            {
                Add(ProjectChangeKind.AnimationAdded, Format(Strings.VersionChange_AnimationAddedFormat, label),
                    frame, label, key, time: GetFirstKeyFrameTime(newAnimation, frame.NewAnchorStart));
            }
        }
    }

    private void CompareAnimation(Frame frame, string key, string display,
        JsonObject oldAnimation, JsonObject newAnimation)
    {
        // An animation without an id adds a crumb but no object id, so its changes keep the
        // owner's object path.
        Guid? id = PersistedJson.TryGetId(newAnimation, out var newId) ? newId : null;
        var inner = frame.Enter(id, display, PersistedType.Of(newAnimation).Type);
        foreach (var (name, oldKey, newKey) in PersistedMembers.PairMembers(oldAnimation, newAnimation,
            inner.OwnerType))
        {
            if (name is "Id" or "$type")
                continue;
            // Key frames get identity matching only when both sides store arrays; any other shape
            // takes the ordinary CompareMember route.
            if (name == KeyFramesKey
                && PersistedJson.Get(oldAnimation, oldKey) is JsonArray oldKeyFrames
                && PersistedJson.Get(newAnimation, newKey) is JsonArray newKeyFrames)
            {
                // The outer frame is passed rather than inner, so key frame changes carry the
                // animated property's label as their path member and look up its value type on the
                // property's owner.
                CompareKeyFrames(frame, key, display, oldKeyFrames, newKeyFrames,
                    GetTimeOrigin(oldAnimation, frame.OldAnchorStart),
                    GetTimeOrigin(newAnimation, frame.NewAnchorStart));
                continue;
            }

            CompareMember(inner, name, oldAnimation, oldKey, newAnimation, newKey,
                ProjectChangeKind.PropertyChanged);
        }
    }

    // Key frames matched by identity, with times resolved against the owning
    // animation's origin rather than compared as persisted.
    private void CompareKeyFrames(Frame frame, string key, string display,
        JsonArray oldKeyFrames, JsonArray newKeyFrames, MediaTime oldOrigin, MediaTime newOrigin)
    {
        // The animated property's declared type, used for any key frame that carries no value
        // metadata of its own.
        var propertyType = PersistedMembers.ValueType(frame.OwnerType, key);
        var (oldItems, oldPositions) = IdentityItems.Of(oldKeyFrames);
        var (newItems, newPositions) = IdentityItems.Of(newKeyFrames);

        foreach (var (id, keyFrame) in oldItems)
        {
            if (!newPositions.ContainsKey(id))
            {
                // A removed key frame carries only an old value and is timed on the older side's
                // origin plus its own KeyTime.
                Add(ProjectChangeKind.KeyFrameRemoved, Strings.VersionChange_KeyFrameRemoved,
                    frame, display, key,
                    ChangeValueFormatter.Format(keyFrame[ValueKey], GetKeyFrameValueType(keyFrame, propertyType)),
                    time: oldOrigin + GetKeyTime(keyFrame), keyFrameId: id);
            }
        }

        foreach (var (id, keyFrame) in newItems)
        {
            // Every change to a surviving or added key frame is timed at its new position on the
            // newer side's origin.
            var time = newOrigin + GetKeyTime(keyFrame);
            var valueType = GetKeyFrameValueType(keyFrame, propertyType);
            // A key frame id absent from the older list is a new key frame, with only a new value.
            if (!oldPositions.TryGetValue(id, out int oldIndex))
            {
                Add(ProjectChangeKind.KeyFrameAdded, Strings.VersionChange_KeyFrameAdded, frame, display, key,
                    newValue: ChangeValueFormatter.Format(keyFrame[ValueKey], valueType),
                    time: time, keyFrameId: id);
                continue;
            }

            // The index from the old position map locates the counterpart, since both lists are in
            // stored order.
            var oldKeyFrame = oldItems[oldIndex].Object;
            // A move is decided on the persisted KeyTime alone, so an element or anchor shift that
            // changes only the origin yields no key frame move. Example: KeyTime 2s at element
            // start 10s, changed to KeyTime 3s with the element at 20s, shows 12s to 23s.
            if (!PersistedValues.TimesMatch(oldKeyFrame[KeyTimeKey], keyFrame[KeyTimeKey]))
            {
                Add(ProjectChangeKind.KeyFrameMoved, Strings.VersionChange_KeyFrameMoved, frame, display, key,
                    ChangeValueFormatter.Time(oldOrigin + GetKeyTime(oldKeyFrame)),
                    ChangeValueFormatter.Time(time),
                    time: time, keyFrameId: id);
            }

            // Time, value and easing are checked independently, so one key frame can produce up to
            // three changes, all sharing its id and new time.
            if (!PersistedValues.Match(oldKeyFrame[ValueKey], keyFrame[ValueKey], valueType))
            {
                var (oldValue, newValue) = ChangeValueFormatter.FormatChange(
                    oldKeyFrame[ValueKey], keyFrame[ValueKey], valueType);
                Add(ProjectChangeKind.KeyFrameValueChanged, Strings.VersionChange_KeyFrameValueChanged, frame, display,
                    key,
                    oldValue, newValue, time, id);
            }

            // Easings are compared by the type names TypeNamesEqual reads from both sides, and
            // formatted as a pair by the easing-specific formatter.
            if (!PersistedJson.TypeNamesEqual(oldKeyFrame[EasingKey], keyFrame[EasingKey]))
            {
                var (oldValue, newValue) = ChangeValueFormatter.FormatEasingChange(
                    oldKeyFrame[EasingKey], keyFrame[EasingKey]);
                Add(ProjectChangeKind.KeyFrameEasingChanged, Strings.VersionChange_EasingChanged, frame, display,
                    key,
                    oldValue, newValue, time, id);
            }
        }
    }

    // Expressions are keyed by the property they drive and added whole; the port
    // expression path these coincide with is reported as the node's input instead.
    private void CompareExpressions(Frame frame, JsonObject? oldExpressions, JsonObject? newExpressions)
    {
        foreach (var (key, oldKey, newKey) in PersistedMembers.PairMembers(oldExpressions, newExpressions,
            frame.OwnerType))
        {
            // Port-bound expressions count as absent on both sides, so they are never set, removed
            // or changed here.
            var oldExpression = WithoutPortExpression(PersistedJson.Get(oldExpressions, oldKey));
            var newExpression = WithoutPortExpression(PersistedJson.Get(newExpressions, newKey));
            string label = PersistedMembers.DisplayName(frame.OwnerType, key);
            // The three branches are exclusive; an expression missing on both sides after
            // filtering produces nothing.
            if (oldExpression == null && newExpression != null)
            {
                Add(ProjectChangeKind.ExpressionSet, Strings.VersionChange_ExpressionSet, frame, label, key,
                    newValue: GetExpressionText(newExpression));
            }
            else if (oldExpression != null && newExpression == null)
            {
                Add(ProjectChangeKind.ExpressionRemoved, Strings.VersionChange_ExpressionRemoved, frame, label, key,
                    oldValue: GetExpressionText(oldExpression));
            }
            else if (oldExpression != null && newExpression != null
                && !PersistedJson.Equal(oldExpression, newExpression, false))
            {
                // Present on both sides, the expression objects are compared whole and shown as
                // text rather than descended into.
                Add(ProjectChangeKind.ExpressionChanged, Strings.VersionChange_ExpressionChanged, frame, label, key,
                    GetExpressionText(oldExpression), GetExpressionText(newExpression));
            }
        }
    }

    private void AddTiming(ProjectChangeKind kind, string title, string propertyName,
        ProjectChangeValue? oldValue, ProjectChangeValue? newValue, MediaTime time)
    {
        // Timing changes have no path and an empty object path; they belong to the element itself.
        _items.Add(new ProjectChange(kind, title, null, oldValue, newValue, time, [], propertyName));
    }

    private void AddValueChange(Frame frame, string name,
        JsonNode? oldNode, JsonNode? newNode, ProjectChangeKind kind)
    {
        // Both values are formatted with the member's resolved value type, or untyped when none is
        // known.
        var (oldValue, newValue) = ChangeValueFormatter.FormatChange(oldNode, newNode,
            GetValueType(frame, name));

        // Inside a node member the title uses the last crumb, which is the port's name, and the
        // path carries no member label, since the member key isn't a name a user would recognize.
        if (frame.IsNodeMember && frame.Crumbs.Count > 0)
        {
            var setting = frame.Crumbs[^1];
            Add(kind, Format(Strings.VersionChange_ChangedFormat, setting),
                frame, null, name, oldValue, newValue);
            return;
        }

        // Otherwise the member's display label is both the title argument and the last step of the
        // path.
        var label = PersistedMembers.DisplayName(frame.OwnerType, name);
        Add(kind, Format(Strings.VersionChange_ChangedFormat, label),
            frame, label, name, oldValue, newValue);
    }

    private void AddChild(ProjectChangeKind kind, string format, Frame frame, string name,
        JsonObject item, Type? itemType, ProjectChangeValue? oldValue = null, ProjectChangeValue? newValue = null)
    {
        // An item is named by its Name or its type's display name, or through the owner's port
        // table when it is a node member.
        var title = Format(format, GetChildName(frame.OwnerType, item, PersistedType.Of(item, itemType)));
        Add(kind, title, frame, null, name, oldValue, newValue);
    }

    private void Add(ProjectChangeKind kind, string title, Frame frame, string? member, string propertyName,
        ProjectChangeValue? oldValue = null, ProjectChangeValue? newValue = null,
        MediaTime? time = null, Guid? keyFrameId = null)
    {
        // The path joins the frame's crumbs with the member label when one is given; ObjectPath
        // lists the ids of the objects entered.
        _items.Add(new ProjectChange(kind, title, frame.GetPath(member),
            oldValue, newValue, time, frame.ObjectPath, propertyName, keyFrameId));
    }

    /// <summary>
    /// User-facing titles are formatted with the current culture.
    /// </summary>
    internal static string Format(string format, string argument)
        => string.Format(CultureInfo.CurrentCulture, format, argument);

    internal static string Format(string format, string first, string second)
        => string.Format(CultureInfo.CurrentCulture, format, first, second);

    /// <summary>
    /// Metadata on the owner type takes precedence; only a node member's Setter falls back to its
    /// declared generic argument, and any other unknown member yields null, leaving the comparison
    /// untyped.
    /// </summary>
    private static Type? GetValueType(Frame frame, string name)
    {
        if (PersistedMembers.ValueType(frame.OwnerType, name) is { } type)
            return type;

        // A node's setters key no metadata, declared way only.
        return frame.IsNodeMember && name == SetterKey ? GetNodeMemberValueType(frame.OwnerType) : null;
    }

    private static (ProjectChangeValue OldValue, ProjectChangeValue NewValue) DescribeTypes(
        PersistedType oldType, PersistedType newType)
    {
        // When both display names are the same, each side's Name is used where present. Example:
        // two types shown with the same display name still appear as two different values.
        string oldName = oldType.DisplayName, newName = newType.DisplayName;
        if (oldName == newName)
        {
            oldName = oldType.Name ?? oldName;
            newName = newType.Name ?? newName;
        }

        return ChangeValueFormatter.TextPair(oldName, newName);
    }

    /// <summary>
    /// An object with an Id or a $type is treated as a persisted object rather than a plain value.
    /// </summary>
    private static bool IsObject(JsonObject obj) => obj.ContainsKey("Id") || obj.ContainsKey("$type");

    // An object list must use unique identities on both sides. Duplicate identities
    // would require serialized bytes to decide whether element order changed.
    private static bool IsIdentityArray(JsonArray oldArray, JsonArray newArray)
    {
        // Two empty arrays don't qualify, so they go to plain value comparison instead of
        // producing an empty child diff.
        return oldArray.Count + newArray.Count > 0 && HasUniqueIds(oldArray) && HasUniqueIds(newArray);
    }

    private static bool HasUniqueIds(JsonArray array)
    {
        var ids = new HashSet<Guid>();
        foreach (var node in array)
        {
            // A non-object entry, a missing id or a repeated id each disqualify the whole array.
            if (node is not JsonObject obj || !PersistedJson.TryGetId(obj, out var id) || !ids.Add(id))
                return false;
        }

        return true;
    }

    // The smallest set of items whose removal leaves the survivors in their new
    // relative order — the longest increasing subsequence, O(n log n).
    private static HashSet<Guid> FindMoved(
        List<(Guid Id, JsonObject Object)> oldItems, Dictionary<Guid, int> newPositions)
    {
        // Only items present in both versions take part; removed items are neither kept nor moved.
        var ids = oldItems.Select(item => item.Id).Where(newPositions.ContainsKey).ToList();
        var positions = ids.Select(id => newPositions[id]).ToArray();
        // tails[k] holds the index of the item ending an increasing run of length k+1 with the
        // smallest final new position; links records each item's predecessor within its run.
        var tails = new List<int>();
        var links = new int[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            // Binary search for the first run whose tail's new position is not below this item's;
            // a strict comparison suffices because new positions are distinct.
            int low = 0, high = tails.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (positions[tails[middle]] < positions[i])
                    low = middle + 1;
                else
                    high = middle;
            }

            // The item extends the run one shorter than the slot it lands in, so its predecessor
            // is that run's tail, or none when it starts a run.
            links[i] = low > 0 ? tails[low - 1] : -1;
            if (low == tails.Count)
                tails.Add(i);
            else
                tails[low] = i;
        }

        var kept = new HashSet<Guid>();
        // Walk back from the tail of the longest run to collect the kept items. Example: old order
        // A B C D at new positions 1 2 3 0 keeps A, B and C, and returns D alone as moved.
        for (int i = tails.Count > 0 ? tails[^1] : -1; i >= 0; i = links[i])
            kept.Add(ids[i]);
        return ids.Where(id => !kept.Contains(id)).ToHashSet();
    }

    /// <summary>
    /// Example: index 0 is shown as 1.
    /// </summary>
    private static ProjectChangeValue GetPosition(int index)
        => ChangeValueFormatter.Text((index + 1).ToString(CultureInfo.CurrentCulture));

    // The user-facing label: the name the object carries, or its type's when it
    // carries none.
    private static string GetObjectName(JsonObject obj, PersistedType type)
    {
        // An empty Name counts as no name, so the type's display name is used.
        var name = PersistedJson.GetString(obj, NameKey);
        return name is { Length: > 0 } ? name : type.DisplayName;
    }

    // A node's name is its port's, which the persisted node carries only by
    // reference; its display name is in its owner's port table.
    private static string GetChildName(Type? ownerType, JsonObject item, PersistedType type)
        => IsNodeMember(type.Type) ? GetPortName(item, ownerType) : GetObjectName(item, type);

    // An object owning its own timing shares that timing with its owning element.
    private static bool IsTimeAnchor(JsonObject obj)
    {
        // All three keys must be present; an object with only some of them is not an anchor.
        return obj.ContainsKey(StartKey) && obj.ContainsKey(DurationKey) && obj.ContainsKey(ZIndexKey);
    }

    // Members of an object without its own timing are timed by their owner's, which
    // is what turns a retimed key frame into a move rather than a value change.
    private static MediaTime GetAnchorStart(JsonObject obj, MediaTime inherited)
    {
        // An anchor whose Start can't be read keeps the inherited anchor.
        return IsTimeAnchor(obj) && PersistedJson.ReadTime(obj[StartKey]) is { } start
            ? start : inherited;
    }

    /// <summary>
    /// Example: without UseGlobalClock, an element starting at 10s puts a KeyTime of 2s at 12s;
    /// with UseGlobalClock set, the same key frame stays at 2s.
    /// </summary>
    private static MediaTime GetTimeOrigin(JsonObject animation, MediaTime anchorStart)
        => PersistedJson.GetBoolean(animation, UseGlobalClockKey) ? MediaTime.Zero : anchorStart;

    /// <summary>
    /// A key frame without a readable KeyTime sits at the origin.
    /// </summary>
    private static MediaTime GetKeyTime(JsonObject keyFrame)
        => PersistedJson.ReadTime(keyFrame[KeyTimeKey]) ?? MediaTime.Zero;

    private static MediaTime? GetFirstKeyFrameTime(JsonObject animation, MediaTime anchorStart)
    {
        // Example: key frames at 3s and 1s give 1s plus the origin; a list with no readable times
        // gives null, which leaves the change untimed.
        MediaTime? first = null;
        if (animation[KeyFramesKey] is JsonArray keyFrames)
        {
            foreach (var node in keyFrames)
            {
                if (node is JsonObject keyFrame && PersistedJson.ReadTime(keyFrame[KeyTimeKey]) is { } time
                    && (first is not { } min || time < min))
                {
                    first = time;
                }
            }
        }

        return first is { } inner ? GetTimeOrigin(animation, anchorStart) + inner : null;
    }

    private static Type? GetKeyFrameValueType(JsonObject keyFrame, Type? propertyType)
        // The keyframe's bindings cover value types not derived when the animation was made.
        => PersistedMembers.ValueType(PersistedType.Of(keyFrame).Type, ValueKey) ?? propertyType;

    private static ProjectChangeValue GetExpressionText(JsonNode expression)
        => ChangeValueFormatter.Text(PersistedJson.ToText(expression));

    private static bool IsGraph(Type? type) => type != null && typeof(GraphModel).IsAssignableFrom(type);

    private static bool IsNodeMember(Type? type) => type != null && typeof(NodeMember).IsAssignableFrom(type);

    // A connection is how a port and its connection reference each other, and an
    // output's connections list are two spellings of the one relationship.
    private static bool IsPortBookkeeping(string name) => name is PortConnectionKey or PortConnectionsKey;

    // Nodes are matched by identity, and compared member by member: their positions,
    // sizes and expansion are editor layout, reported together as one rearrangement.
    private void CompareGraph(Frame frame, JsonObject oldGraph, JsonObject newGraph)
    {
        foreach (var (name, oldKey, newKey) in PersistedMembers.PairMembers(oldGraph, newGraph, frame.OwnerType))
        {
            if (name is "Id" or "$type")
                continue;

            var oldValue = PersistedJson.Get(oldGraph, oldKey);
            var newValue = PersistedJson.Get(newGraph, newKey);
            // Node and connection lists get identity matching only when both sides have unique
            // ids; otherwise they fall back to ordinary member comparison.
            if (name == NodesKey && oldValue is JsonArray oldArray && newValue is JsonArray newArray
                && IsIdentityArray(oldArray, newArray))
            {
                CompareNodes(frame, oldArray, newArray);
            }
            else if (name == ConnectionsKey && oldValue is JsonArray oldConnections && newValue is JsonArray newConnections
                && IsIdentityArray(oldConnections, newConnections))
            {
                // Each side's connections are labelled with that side's own ports, so a connection
                // to a port removed in the newer version still shows the port's old name.
                CompareConnections(frame, oldConnections, newConnections,
                    GetPortLabels(oldGraph[NodesKey] as JsonArray), GetPortLabels(newGraph[NodesKey] as JsonArray));
            }
            else
            {
                CompareMember(frame, name, oldGraph, oldKey, newGraph, newKey, ProjectChangeKind.PropertyChanged);
            }
        }
    }

    private void CompareNodes(Frame frame, JsonArray oldArray, JsonArray newArray)
    {
        var (oldItems, oldPositions) = IdentityItems.Of(oldArray);
        var (newItems, newPositions) = IdentityItems.Of(newArray);

        foreach (var (id, node) in oldItems)
        {
            if (!newPositions.ContainsKey(id))
                AddNode(Strings.VersionChange_RemovedFormat, frame, node);
        }

        foreach (var (id, node) in newItems)
        {
            if (!oldPositions.ContainsKey(id))
                AddNode(Strings.VersionChange_AddedFormat, frame, node);
        }

        // Counts the nodes whose Position, EditorSize or IsExpanded changed; together they become
        // a single change carrying the count, not one change per node.
        int rearranged = 0;
        foreach (var (id, node) in newItems)
        {
            if (!oldPositions.TryGetValue(id, out int index))
                continue;

            var oldNode = oldItems[index].Object;
            // Layout members are compared as raw JSON and are skipped again in CompareNode, so a
            // moved node adds only to this count.
            if (!PersistedJson.Equal(oldNode[PositionKey], node[PositionKey], false)
                || !PersistedJson.Equal(oldNode[EditorSizeKey], node[EditorSizeKey], false)
                || !PersistedJson.Equal(oldNode[IsExpandedKey], node[IsExpandedKey], false))
            {
                rearranged++;
            }

            var oldType = PersistedType.Of(oldNode);
            var newType = PersistedType.Of(node);
            // Same-typed nodes are entered under their object name; a node whose type changed
            // under the same id is shown as removed and then added.
            if (oldType.IsSameAs(newType))
                CompareNode(frame.Enter(id, GetObjectName(node, newType), newType.Type), oldNode, node);
            else
            {
                AddNode(Strings.VersionChange_RemovedFormat, frame, oldNode);
                AddNode(Strings.VersionChange_AddedFormat, frame, node);
            }
        }

        // The aggregate change has no values and no time, uses Nodes as its property name, and
        // carries the number of rearranged nodes.
        if (rearranged > 0)
            _items.Add(new ProjectChange(ProjectChangeKind.NodeGraphChanged,
                Strings.VersionChange_NodesRearranged, frame.GetPath(null), null, null, null,
                frame.ObjectPath, NodesKey, null, null, rearranged));
    }

    // Compares one node's own settings, skipping the layout members the editor
    // produces without any edit being made.
    private void CompareNode(Frame frame, JsonObject oldNode, JsonObject newNode)
    {
        foreach (var (name, oldKey, newKey) in PersistedMembers.PairMembers(oldNode, newNode, frame.OwnerType))
        {
            if (name is "Id" or "$type"
                or PositionKey or EditorSizeKey or IsExpandedKey)
            {
                continue;
            }

            CompareMember(frame, name, oldNode, oldKey, newNode, newKey, ProjectChangeKind.PropertyChanged);
        }
    }

    private void CompareConnections(Frame frame, JsonArray oldArray, JsonArray newArray,
        Dictionary<Guid, string> oldPorts, Dictionary<Guid, string> newPorts)
    {
        var (oldItems, oldPositions) = IdentityItems.Of(oldArray);
        var (newItems, newPositions) = IdentityItems.Of(newArray);

        foreach (var (id, connection) in oldItems)
        {
            if (!newPositions.ContainsKey(id))
                AddConnection(Strings.VersionChange_DisconnectedFormat, frame, connection, oldPorts);
        }

        foreach (var (id, connection) in newItems)
        {
            // A connection id missing from the older list is a new link, labelled with the newer
            // side's ports.
            if (!oldPositions.TryGetValue(id, out int index))
            {
                AddConnection(Strings.VersionChange_ConnectedFormat, frame, connection, newPorts);
                continue;
            }

            // A connection kept under its id but with a changed input or output end reads as a
            // disconnect of the old pair followed by a connect of the new one.
            var oldConnection = oldItems[index].Object;
            if (!PersistedJson.Equal(oldConnection[InputKey], connection[InputKey], false)
                || !PersistedJson.Equal(oldConnection[OutputKey], connection[OutputKey], false))
            {
                AddConnection(Strings.VersionChange_DisconnectedFormat, frame, oldConnection, oldPorts);
                AddConnection(Strings.VersionChange_ConnectedFormat, frame, connection, newPorts);
            }
        }
    }

    /// <summary>
    /// Node titles use the node's Name or its type's display name, and every node change is filed
    /// under the Nodes property.
    /// </summary>
    private void AddNode(string format, Frame frame, JsonObject node)
        => Add(ProjectChangeKind.NodeGraphChanged, Format(format, GetObjectName(node, PersistedType.Of(node))),
            frame, null, NodesKey);

    // Connections carry port references, so their labels are resolved through both
    // sides' node ports rather than read off the stored reference.
    private void AddConnection(string format, Frame frame, JsonObject connection, Dictionary<Guid, string> ports)
        => Add(ProjectChangeKind.NodeGraphChanged,
            Format(format, GetPortLabel(connection[OutputKey], ports), GetPortLabel(connection[InputKey], ports)),
            frame, null, ConnectionsKey);

    // Every port a side's nodes carry, qualified by its node, with reference values
    // resolved to the port they stand for; input ports live in their top-level
    // group's list, beside which a group shows its own.
    private static Dictionary<Guid, string> GetPortLabels(JsonArray? nodes)
    {
        // Labels take the form of node name, separator, port name; TryAdd keeps the first label
        // seen for an id, Items before NestedInputPorts within a node.
        var labels = new Dictionary<Guid, string>();
        foreach (var node in nodes ?? [])
        {
            if (node is not JsonObject nodeObject)
                continue;

            var type = PersistedType.Of(nodeObject);
            string nodeName = GetObjectName(nodeObject, type);
            foreach (string key in new[] { ItemsKey, NestedInputPortsKey })
            {
                foreach (var item in nodeObject[key] as JsonArray ?? [])
                {
                    // Ports without an id can't be referenced by a connection and are left out.
                    if (item is JsonObject port && PersistedJson.TryGetId(port, out var id))
                        labels.TryAdd(id, nodeName + PathSeparator + GetPortName(port, type.Type));
                }
            }
        }

        return labels;
    }

    private static string GetPortLabel(JsonNode? reference, Dictionary<Guid, string> ports)
    {
        // A null reference yields an empty label; a reference that isn't a Guid, or names no known
        // port, is shown as its raw text.
        var text = reference is null ? string.Empty : PersistedJson.ToText(reference);
        return Guid.TryParse(text, out var id) && ports.TryGetValue(id, out var label) ? label : text;
    }

    // A port names itself by a metadata key of its node's type; a port without a
    // name shows its type's.
    private static string GetPortName(JsonObject port, Type? nodeType)
    {
        // A given name is resolved as a member label of the node's type; an empty or missing one
        // falls back to the port's own type display name.
        var name = PersistedJson.GetString(port, NameKey);
        return name is { Length: > 0 }
            ? PersistedMembers.DisplayName(nodeType, name)
            : PersistedType.Of(port).DisplayName;
    }

    // The value a persisted node setter carries, by its declared generic argument.
    private static Type? GetNodeMemberValueType(Type? type)
    {
        // Walks the base type chain, so a subclass of a closed NodeMember<T> still yields T; a
        // type outside that hierarchy yields null.
        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.IsGenericType
                && current.GetGenericTypeDefinition() == typeof(NodeMember<>))
            {
                return current.GetGenericArguments()[0];
            }
        }

        return null;
    }

    // Node ports persist their bound expressions in this very table, under the
    // port's qualified key and the node settings they are already shown through.
    private static JsonNode? WithoutPortExpression(JsonNode? expression)
    {
        // Only an object whose persisted type implements INodePortExpression is dropped; any other
        // expression, or a null, passes through unchanged.
        return expression is JsonObject obj
            && PersistedType.Of(obj).Type is { } type
            && typeof(INodePortExpression).IsAssignableFrom(type)
                ? null
                : expression;
    }

    // Markers are matched by identity, compared member by member except the pair
    // that describes what the marker points at, which is reported once as one
    // relocation: a marker only ever follows its object.
    private void CompareMarkers(JsonObject oldRoot, JsonObject newRoot, JsonArray oldArray, JsonArray newArray,
        MediaTime oldStart, MediaTime newStart)
    {
        // Each side's marker times are shown against that side's element start.
        var (oldItems, oldPositions) = IdentityItems.Of(oldArray);
        var (newItems, newPositions) = IdentityItems.Of(newArray);

        foreach (var (id, marker) in oldItems)
        {
            if (!newPositions.ContainsKey(id))
                AddMarker(ProjectChangeKind.MarkerRemoved, Strings.VersionChange_MarkerRemoved, oldRoot, id, marker,
                    oldStart, MarkersKey);
        }

        foreach (var (id, marker) in newItems)
        {
            if (!oldPositions.TryGetValue(id, out int oldIndex))
            {
                AddMarker(ProjectChangeKind.MarkerAdded, Strings.VersionChange_MarkerAdded, newRoot, id, marker,
                    newStart, MarkersKey);
                continue;
            }

            var oldMarker = oldItems[oldIndex].Object;
            // As with key frames, a move is judged on the persisted Time alone, leaving an element
            // start shift to CompareTiming. Example: Time 1s at element start 5s, changed to Time
            // 2s, shows 6s to 7s.
            if (!PersistedValues.TimesMatch(oldMarker[MarkerTimeKey], marker[MarkerTimeKey]))
            {
                // The moved marker is reported with the newer side's root, so its path names the
                // target as it now stands.
                AddMarker(ProjectChangeKind.MarkerChanged, Strings.VersionChange_MarkerMoved, newRoot, id, marker,
                    newStart, MarkerTimeKey,
                    ChangeValueFormatter.Time(oldStart + GetMarkerTime(oldMarker)),
                    ChangeValueFormatter.Time(newStart + GetMarkerTime(marker)));
            }

            // A change to either the target object id or the target property name is reported
            // once, as the old and new readable names of the whole target.
            if (!PersistedValues.Match(oldMarker[MarkerObjectIdKey], marker[MarkerObjectIdKey], typeof(Guid?))
                || !PersistedValues.Match(oldMarker[MarkerPropertyNameKey], marker[MarkerPropertyNameKey], typeof(string)))
            {
                var (oldValue, newValue) = ChangeValueFormatter.TextPair(
                    GetMarkerTargetName(oldRoot, oldMarker), GetMarkerTargetName(newRoot, marker));
                AddMarker(ProjectChangeKind.MarkerChanged, Strings.VersionChange_MarkerTargetChanged, newRoot, id,
                    marker, newStart, MarkerObjectIdKey, oldValue, newValue);
            }

            // The remaining members go to SceneChangeClassifier.CompareEntry, which is told to
            // skip the time and target fields handled above; each difference it passes to the
            // callback becomes a marker change titled with the member's name.
            var markerType = PersistedType.Of(marker, typeof(ElementMarker)).Type ?? typeof(ElementMarker);
            SceneChangeClassifier.CompareEntry(oldMarker, marker, markerType,
                [MarkerTimeKey, MarkerObjectIdKey, MarkerPropertyNameKey],
                (name, oldValue, newValue) => AddMarker(ProjectChangeKind.MarkerChanged,
                    Format(Strings.VersionChange_MarkerChangedFormat,
                        SceneChangeClassifier.GetMemberName(markerType, name)),
                    newRoot, id, marker, newStart, name, oldValue, newValue));
        }
    }

    // Marker times persist on the element's own clock: this marker's and its
    // target's both resolve against the element start, whose shift is reported as a
    // change in its own right, never as a marker moving on its own.
    private void AddMarker(ProjectChangeKind kind, string title, JsonObject root, Guid id, JsonObject marker,
        MediaTime elementStart, string propertyName, ProjectChangeValue? oldValue = null,
        ProjectChangeValue? newValue = null)
    {
        // The path is the target's crumbs followed by the marker's own Name when that is
        // non-empty; with neither, the path is null. Markers carry an empty object path and pass
        // their id as the final argument.
        var names = GetMarkerTargetCrumbs(root, marker) ?? new List<string>();
        var label = PersistedJson.GetString(marker, NameKey);
        if (label is { Length: > 0 })
            names.Add(label);

        _items.Add(new ProjectChange(kind, title, names.Count == 0 ? null : string.Join(PathSeparator, names),
            oldValue, newValue, elementStart + GetMarkerTime(marker), [],
            propertyName, null, id));
    }

    private static MediaTime GetMarkerTime(JsonObject marker)
        => PersistedJson.ReadTime(marker[MarkerTimeKey]) ?? MediaTime.Zero;

    // The name an object carries under its owner's declared type, resolved off the
    // persisted object references: the element itself, an object property by its
    // property's name, a nested object below that, an indexed child by its role.
    private static string GetMarkerTargetName(JsonObject root, JsonObject marker)
    {
        // Falls back to the generic element label when the marker has no usable target.
        return GetMarkerTargetCrumbs(root, marker) is { } crumbs
            ? string.Join(PathSeparator, crumbs) : Strings.VersionChange_Element;
    }

    // The crumbs to the marker's target and its name on that target, or null when
    // there is none or it no longer exists. Every crumb is a member's label
    // resolved against the object that owns it, as the diff paths are built.
    private static List<string>? GetMarkerTargetCrumbs(JsonObject root, JsonObject marker)
    {
        // The target id must be a string value that parses as a Guid, and the property name must
        // be non-empty; otherwise there is no target.
        if (marker[MarkerObjectIdKey] is not JsonValue { } id
            || !id.TryGetValue<string>(out var text) || !Guid.TryParse(text, out var targetId)
            || PersistedJson.GetString(marker, MarkerPropertyNameKey) is not { Length: > 0 } name)
        {
            return null;
        }

        var crumbs = new List<string>();
        var seed = PersistedType.Of(root, typeof(Element)).Type ?? typeof(Element);
        // A target id not found anywhere below the root leaves only the raw property name; the
        // root's own id is never compared, so a marker pointing at the element itself ends up here
        // too.
        if (!FindObject(root, seed, targetId, crumbs, out var found))
            return [name];

        // The property name is labelled against the type of the object actually found.
        crumbs.Add(PersistedMembers.DisplayName(found, name));
        return crumbs;
    }

    private static bool FindObject(
        JsonObject obj, Type? type, Guid id, List<string> crumbs, out Type? found)
    {
        // A depth-first search in persisted key order; markers, animations and expressions are
        // skipped, so no object inside them is ever found as a target.
        foreach (var (key, node) in obj)
        {
            if (key is MarkersKey or AnimationsKey or ExpressionsKey)
                continue;

            if (node is JsonObject child && IsObject(child))
            {
                var childType = PersistedType.Of(child, PersistedMembers.ValueType(type, key)).Type;
                // Crumbs are pushed before descending and popped on failure, so on success they
                // hold exactly the labels from the root down to the target.
                crumbs.Add(PersistedMembers.DisplayName(type, key));
                // A match on the child itself reports the child's type; a deeper match reports,
                // through the out argument, the type found below.
                if (PersistedJson.TryGetId(child, out var childId) && childId == id
                    || FindObject(child, childType, id, crumbs, out childType))
                {
                    found = childType;
                    return true;
                }

                crumbs.RemoveAt(crumbs.Count - 1);
            }
            else if (node is JsonArray array)
            {
                // Array items are typed by the declared item type when they carry no $type, and
                // labelled by name or port; entries without an id are skipped and never searched.
                var itemType = PersistedMembers.ItemType(type, key);
                foreach (var item in array)
                {
                    if (item is not JsonObject itemObject || !PersistedJson.TryGetId(itemObject, out var itemId))
                        continue;

                    var itemTypeValue = PersistedType.Of(itemObject, itemType);
                    // The item's crumb comes from its owner's table when the item is a node
                    // member, so port labels match those in the diff paths.
                    crumbs.Add(GetChildName(type, itemObject, itemTypeValue));
                    var itemRuntimeType = itemTypeValue.Type;
                    if (itemId == id || FindObject(itemObject, itemTypeValue.Type, id, crumbs, out itemRuntimeType))
                    {
                        found = itemRuntimeType;
                        return true;
                    }

                    crumbs.RemoveAt(crumbs.Count - 1);
                }
            }
        }

        found = null;
        return false;
    }

    /// <summary>
    /// An immutable context passed down the recursion; entering an object creates a new frame, so
    /// siblings never see each other's path or anchors.
    /// </summary>
    private sealed record Frame(
        IReadOnlyList<Guid> ObjectPath, IReadOnlyList<string> Crumbs,
        Type? OwnerType, MediaTime OldAnchorStart, MediaTime NewAnchorStart)
    {
        // A node's members hold port settings, named by their port rather than by a
        // metadata key, and their paths carry a step past the graph.
        public bool IsNodeMember => ElementChangeClassifier.IsNodeMember(OwnerType);

        /// <summary>
        /// The crumb is always appended, the id only when one is given.
        /// </summary>
        public Frame Enter(Guid? id, string crumb, Type? ownerType) => this with
        {
            ObjectPath = id is { } inner ? [.. ObjectPath, inner] : ObjectPath,
            Crumbs = [.. Crumbs, crumb],
            OwnerType = ownerType,
        };

        public string GetPath(string? member)
        {
            // With no crumbs and no member, the joined text is empty and the path is returned as
            // null.
            var parts = member != null ? Crumbs.Append(member) : Crumbs;
            return string.Join(PathSeparator, parts) is { Length: > 0 } path ? path : null!;
        }
    }
}
