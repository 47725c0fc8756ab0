/*
 * Compares an old and a new saved scene JSON and returns readable change entries. Classify builds
 * a fresh instance per call and runs five comparisons in a fixed order: settings, markers, layers,
 * groups, then excluded element files. Each comparison appends to the shared `_items` list. The
 * list is then folded and sorted. Markers are matched by id. Layers are matched by id first and
 * then by depth. Groups are compared as sets of ids. Exclude patterns are resolved against the
 * scene's folder into literal `.belm` paths and checked with the element file lookup.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using Beutl.Language;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor.VersionControl.Changes;

// シーン (.scene) の各値・順序・包含関係を比較して意味単位の差分へ変換する。
// Marker と Layer は既存の要素識別を持つ安定配列として照合し、Scene 自身の
// 値と層設定はそれぞれ設定値へ分離する。
internal sealed class SceneChangeClassifier
{
    private const string StartKey = nameof(Scene.Start);
    private const string DurationKey = nameof(Scene.Duration);
    private const string FrameSizeKey = nameof(Scene.FrameSize);
    private const string WidthKey = "Width";
    private const string HeightKey = "Height";
    private const string NameKey = "Name";
    private const string LayersKey = "Layers";
    private const string MarkersKey = "Markers";
    private const string GroupsKey = "Groups";
    private const string ElementsKey = "Elements";
    private const string ExcludeKey = "Exclude";
    private const string ZIndexKey = "ZIndex";
    private const string ColorKey = "Color";
    private const string TimeKey = "Time";
    private const string NoteKey = "Note";

    /// <summary>
    /// Folder part of the scene path, used as the base when resolving relative exclude patterns.
    /// </summary>
    private readonly string _folder;
    private readonly ElementFileLookup _files;
    /// <summary>
    /// Unsorted entries collected by every Compare method; Classify folds and orders them only
    /// after all comparisons have run.
    /// </summary>
    private readonly List<ProjectChange> _items = [];

    private SceneChangeClassifier(string scenePath, ElementFileLookup files)
    {
        // Only '/' is treated as a separator. For example, "scenes/main.scene" gives "scenes", and
        // a path with no slash gives an empty folder, so patterns resolve from the root.
        int slash = scenePath.LastIndexOf('/');
        _folder = slash < 0 ? string.Empty : scenePath[..slash];
        _files = files;
    }

    public static IReadOnlyList<ProjectChange> Classify(
        JsonObject oldScene, JsonObject newScene, string scenePath, ElementFileLookup files)
    {
        // A new instance per call keeps `_items` and `_folder` from leaking between scenes.
        var classifier = new SceneChangeClassifier(scenePath, files);
        classifier.CompareSettings(oldScene, newScene);
        classifier.CompareMarkers(oldScene[MarkersKey] as JsonArray, newScene[MarkersKey] as JsonArray);
        classifier.CompareLayers(oldScene[LayersKey] as JsonArray, newScene[LayersKey] as JsonArray);
        classifier.CompareGroups(oldScene[GroupsKey] as JsonArray, newScene[GroupsKey] as JsonArray);
        classifier.CompareInclusion(oldScene[ElementsKey] as JsonObject, newScene[ElementsKey] as JsonObject);

        // 編集時刻が無い差分は末尾にまとめる
        var result = new List<ProjectChange>();
        // Folding happens before sorting. `!HasValue` is false for timed entries, so they come
        // first in time order. Entries with equal time, and all untimed ones, are then ordered by
        // Kind.
        result.AddRange(ProjectChangeFolding.Fold(classifier._items)
            .OrderBy(item => !item.Time.HasValue)
            .ThenBy(item => item.Time)
            .ThenBy(item => item.Kind));
        return result;
    }

    // 起動・終了・解像度
    private void CompareSettings(JsonObject oldScene, JsonObject newScene)
    {
        // The type recorded in the new scene, falling back to Scene, drives member display names,
        // value types and defaults below.
        Type? sceneType = PersistedType.Of(newScene, typeof(Scene)).Type ?? typeof(Scene);

        // Start and Duration are read as one range, and an entry is added only for the part that
        // differs.
        var oldRange = PersistedValues.ReadRange(oldScene, StartKey, DurationKey);
        var newRange = PersistedValues.ReadRange(newScene, StartKey, DurationKey);
        RangeChange rangeChange = PersistedValues.Compare(oldRange, newRange);
        if (rangeChange.Start)
        {
            AddSetting(sceneType, StartKey,
                ChangeValueFormatter.Time(oldRange.Start), ChangeValueFormatter.Time(newRange.Start));
        }

        if (rangeChange.Length)
        {
            AddSetting(sceneType, DurationKey,
                ChangeValueFormatter.Time(oldRange.Length), ChangeValueFormatter.Time(newRange.Length));
        }

        // True only when both scenes store FrameSize and the stored values differ. In that case
        // Width and Height are skipped and FrameSize is reported once. Otherwise FrameSize is
        // skipped and Width and Height may be reported separately.
        bool frameSizeChanged = oldScene.ContainsKey(FrameSizeKey)
                                && newScene.ContainsKey(FrameSizeKey)
                                && !PersistedValues.Match(
                                    oldScene[FrameSizeKey], newScene[FrameSizeKey],
                                    PersistedMembers.ValueType(sceneType, FrameSizeKey));

        // Loaded lazily, only when some member exists in the new scene but not in the old one.
        JsonObject? defaults = null;
        foreach ((string? name, string? oldName, string? newName) in PersistedMembers.PairMembers(oldScene, newScene, sceneType))
        {
            switch (name)
            {
                case nameof(Element.Id) or "$type" or "minAppVersion" or "appVersion" or "MediaFingerprintFile":
                    continue;
                // These keys are covered by the range comparison or by the dedicated Compare
                // methods, so they would be double counted here.
                case StartKey or DurationKey or LayersKey or GroupsKey or ElementsKey or MarkersKey:
                    continue;
                case WidthKey or HeightKey when frameSizeChanged:
                    continue;
                case FrameSizeKey when !frameSizeChanged:
                    continue;
            }

            JsonNode? oldValue = PersistedJson.Get(oldScene, oldName);
            JsonNode? newValue = PersistedJson.Get(newScene, newName);
            // Only members still present in the new scene with scalar or missing values are
            // compared; nested objects and arrays are left out.
            if (newName != null
                && (oldValue == null || oldValue is JsonValue)
                && (newValue == null || newValue is JsonValue))
            {
                // A member absent from the old scene is compared against the type default; if no
                // default is known, nothing is reported.
                if (oldName == null)
                {
                    defaults ??= PersistedMembers.GetDefaults(sceneType);
                    if (defaults is null || !defaults.TryGetPropertyValue(name, out oldValue))
                        continue;
                }

                var valueType = PersistedMembers.ValueType(sceneType, name);
                // FrameSize skips Match because reaching here with it means
                // frameSizeChanged already found a difference.
                if (name == FrameSizeKey || !PersistedValues.Match(oldValue, newValue, valueType))
                {
                    (ProjectChangeValue old, ProjectChangeValue next) = ChangeValueFormatter.FormatChange(oldValue, newValue, valueType);
                    AddSetting(sceneType, name, old, next);
                }
            }
        }
    }

    // マーカー
    private void CompareMarkers(JsonArray? oldArray, JsonArray? newArray)
    {
        (List<(Guid Id, JsonObject Element)> oldItems, Dictionary<Guid, int> oldById) = IdentityItems.Of(oldArray);
        (List<(Guid Id, JsonObject Element)> newItems, Dictionary<Guid, int> newById) = IdentityItems.Of(newArray);

        // Removals are added before additions and edits, although the final sort reorders by time.
        foreach ((Guid id, JsonObject marker) in oldItems)
        {
            if (!newById.ContainsKey(id))
            {
                AddMarker(ProjectChangeKind.MarkerRemoved, Strings.VersionChange_MarkerRemoved,
                    id, marker, MarkersKey);
            }
        }

        foreach ((Guid id, JsonObject marker) in newItems)
        {
            // oldById maps an id to its index in oldItems; a missing id means the marker is new.
            if (!oldById.TryGetValue(id, out int oldIndex))
            {
                AddMarker(ProjectChangeKind.MarkerAdded, Strings.VersionChange_MarkerAdded,
                    id, marker, MarkersKey);
                continue;
            }

            JsonObject oldMarker = oldItems[oldIndex].Element;
            Type markerType = PersistedType.Of(marker, typeof(SceneMarker)).Type ?? typeof(SceneMarker);
            // A time change is reported as a move, with a missing time shown as zero. Time is then
            // passed as skipped to CompareEntry so it is not reported twice.
            if (!PersistedValues.TimesMatch(oldMarker[TimeKey], marker[TimeKey]))
            {
                AddMarker(ProjectChangeKind.MarkerMoved, Strings.VersionChange_MarkerMoved,
                    id, marker, TimeKey,
                    ChangeValueFormatter.Time(PersistedJson.ReadTime(oldMarker[TimeKey]) ?? MediaTime.Zero),
                    ChangeValueFormatter.Time(PersistedJson.ReadTime(marker[TimeKey]) ?? MediaTime.Zero));
            }

            CompareEntry(oldMarker, marker, markerType, [TimeKey], (name, oldValue, newValue) =>
                AddMarker(ProjectChangeKind.MarkerChanged,
                    ElementChangeClassifier.Format(Strings.VersionChange_MarkerChangedFormat,
                        GetMemberName(markerType, name)), id, marker, name, oldValue, newValue));
        }
    }

    // 層: 追加と削除は入れ替わらないよう配置へ結び付ける。
    private void CompareLayers(JsonArray? oldArray, JsonArray? newArray)
    {
        (List<(Guid Id, JsonObject Element)> oldItems, _) = IdentityItems.Of(oldArray);
        (List<(Guid Id, JsonObject Element)> newItems, _) = IdentityItems.Of(newArray);

        // 識別子が同じ層を対応付け、残りは同じ深さの層と順に対応付ける
        var matches = new JsonObject?[newItems.Count];
        // Working copy: matched old layers are removed from it, so whatever is left at the end
        // counts as removed.
        var remaining = oldItems.ToList();
        // First pass pairs layers that keep the same id, wherever they sit.
        for (int i = 0; i < newItems.Count; i++)
        {
            Guid id = newItems[i].Id;
            int found = remaining.FindIndex(old => old.Id == id);
            if (found >= 0)
            {
                matches[i] = remaining[found].Element;
                remaining.RemoveAt(found);
            }
        }

        // Second pass pairs each still unmatched new layer with the first remaining old layer of
        // equal ZIndex. For example, old id 1 at depth 0 and new id 2 at depth 0 become a pair, so
        // replacing a layer shows as setting changes rather than a removal plus an addition.
        for (int i = 0; i < newItems.Count; i++)
        {
            JsonNode? zIndex = newItems[i].Element[ZIndexKey];
            int found = matches[i] is not null
                ? -1 : remaining.FindIndex(old => PersistedJson.Equal(old.Element[ZIndexKey], zIndex));
            if (found >= 0)
            {
                matches[i] = remaining[found].Element;
                remaining.RemoveAt(found);
            }
        }

        var pairs = new List<(JsonObject? Old, JsonObject? New)>();
        // New layers left unmatched are paired with null, meaning added.
        pairs.AddRange(newItems.Select((layer, i) => (matches[i], (JsonObject?)layer.Element)));
        // Old layers still unmatched are paired with null on the new side, meaning removed.
        pairs.AddRange(remaining.Select(layer => ((JsonObject?)layer.Element, (JsonObject?)null)));

        foreach ((JsonObject? oldElement, JsonObject? newElement) in pairs)
        {
            JsonObject entry = newElement ?? oldElement!;
            Type layerType = PersistedType.Of(entry, typeof(TimelineLayer)).Type ?? typeof(TimelineLayer);
            JsonObject? defaults = PersistedMembers.GetDefaults(layerType);

            // A missing side is replaced by the type defaults, so an added or removed layer shows
            // as settings differing from defaults. Without defaults the pair is skipped.
            JsonObject? oldLayer = oldElement ?? defaults;
            JsonObject? newLayer = newElement ?? defaults;
            if (oldLayer is null || newLayer is null)
                continue;

            // The id and the depth number used in the title come from the new layer when there is
            // one.
            Guid? id = PersistedJson.TryGetId(entry, out Guid value) ? value : default(Guid?);
            string? number = ChangeValueFormatter.Format(entry[ZIndexKey], typeof(int)).Text;
            // ZIndex is skipped because it is the matching key and already appears as the layer
            // number in the title.
            CompareEntry(
                NormalizeLayerName(oldLayer),
                NormalizeLayerName(newLayer),
                layerType, [ZIndexKey],
                (name, oldValue, newValue) =>
                {
                    _items.Add(new ProjectChange(
                        ProjectChangeKind.LayerSettingChanged,
                        ElementChangeClassifier.Format(Strings.VersionChange_LayerSettingChangedFormat,
                            number, GetMemberName(layerType, name)),
                        null, oldValue, newValue,
                        ObjectPath: id is null ? [] : [id.Value],
                        PropertyName: name));
                });
        }
    }

    // グループ: 一致しないグループは、重なりが最も大きいものと対応付けて変更として見せる
    private void CompareGroups(JsonArray? oldArray, JsonArray? newArray)
    {
        // newGroups is consumed as groups are matched; whatever remains at the end counts as
        // added.
        List<HashSet<Guid>> newGroups = ReadGroups(newArray);
        var remainingOld = new List<HashSet<Guid>>();
        foreach (HashSet<Guid> group in ReadGroups(oldArray))
        {
            // Groups with exactly the same members cancel out and produce no entry.
            int found = newGroups.FindIndex(other => other.SetEquals(group));
            if (found >= 0)
                newGroups.RemoveAt(found);
            else
                remainingOld.Add(group);
        }

        // Each leftover old group is paired with the new group sharing the most ids. Ties keep the
        // earliest because the comparison is strict. For example, old {a,b,c} against new {a,b}
        // and {d,e} pairs with {a,b} (overlap 2) as changed 3→2, and {d,e} is reported as added.
        foreach (HashSet<Guid> group in remainingOld)
        {
            int best = -1;
            int bestOverlap = 0;
            for (int i = 0; i < newGroups.Count; i++)
            {
                int overlap = newGroups[i].Count(group.Contains);
                if (overlap > bestOverlap)
                {
                    best = i;
                    bestOverlap = overlap;
                }
            }

            // Zero overlap with every remaining new group means the old group was removed.
            if (best < 0)
            {
                AddGroup(Strings.VersionChange_GroupRemoved, group, null);
                continue;
            }

            AddGroup(Strings.VersionChange_GroupChanged, group, newGroups[best]);
            // Removing the paired group stops one new group from matching two old ones.
            newGroups.RemoveAt(best);
        }

        foreach (HashSet<Guid> group in newGroups)
            AddGroup(Strings.VersionChange_GroupAdded, null, group);
    }

    // 包含: 単一ファイルの変化と区別し、値へ本文を含めない
    private void CompareInclusion(JsonObject? oldElements, JsonObject? newElements)
    {
        // A missing Elements object or Exclude value yields an empty list, since a null node never
        // passes the string check.
        List<string> oldExcluded = ReadExcludedFiles(oldElements?[ExcludeKey]);
        List<string> newExcluded = ReadExcludedFiles(newElements?[ExcludeKey]);

        // 削除または移動で現れる要素を、包含解除と誤認しない
        foreach (string path in newExcluded.Except(oldExcluded, StringComparer.Ordinal))
        {
            // A path newly in the exclude list is reported only if its file was not deleted.
            if (!_files.IsDeleted(path))
                AddInclusion(Strings.VersionChange_ElementExcludedFormat, path);
        }

        foreach (string path in oldExcluded.Except(newExcluded, StringComparer.Ordinal))
        {
            // A path dropped from the exclude list is reported only if the file exists.
            if (_files.Exists(path))
                AddInclusion(Strings.VersionChange_ElementIncludedFormat, path);
        }
    }
    // マーカーと層の設定値 (skipped に挙げた値は除く)
    internal static void CompareEntry(
        JsonObject oldEntry, JsonObject newEntry, Type type, string[] skipped,
        Action<string, ProjectChangeValue, ProjectChangeValue> add)
    {
        JsonObject? defaults = null;
        foreach ((string? name, string? oldName, string? newName) in PersistedMembers.PairMembers(oldEntry, newEntry, type))
        {
            // Members missing from the new entry, identity keys and caller-listed keys are never
            // reported.
            if (name is "Id" or "$type" || skipped.Contains(name) || newName is null)
                continue;

            JsonNode? oldValue = PersistedJson.Get(oldEntry, oldName);
            JsonNode? newValue = PersistedJson.Get(newEntry, newName);
            // A member new to this entry is compared against the type default and skipped when no
            // default exists.
            if (oldName == null)
            {
                defaults ??= PersistedMembers.GetDefaults(type);
                if (defaults is null || !defaults.TryGetPropertyValue(name, out oldValue))
                    continue;
            }

            Type valueType = PersistedMembers.ValueType(type, name);
            // Nested objects or arrays on either side are skipped; only scalar values are
            // formatted.
            if (oldValue is not null and not JsonValue || newValue is not null and not JsonValue)
                continue;

            if (PersistedValues.Match(oldValue, newValue, valueType))
                continue;

            (ProjectChangeValue old, ProjectChangeValue next) = ChangeValueFormatter.FormatChange(oldValue, newValue, valueType);
            // The callback decides the entry kind and title, so markers and layers can share this
            // comparison.
            add(name, old, next);
        }
    }

    private void AddSetting(Type? sceneType, string name, ProjectChangeValue? oldValue, ProjectChangeValue? newValue)
    {
        // The same localized name is used in the title and as the entry's subject.
        string displayName = GetMemberName(sceneType, name);
        _items.Add(new ProjectChange(
            ProjectChangeKind.SceneSettingChanged,
            ElementChangeClassifier.Format(Strings.VersionChange_ChangedFormat, displayName),
            displayName, oldValue, newValue,
            PropertyName: name));
    }

    private void AddMarker(
        ProjectChangeKind kind, string title, Guid id, JsonObject marker,
        string propertyName, ProjectChangeValue? oldValue = null, ProjectChangeValue? newValue = null)
    {
        // A blank marker name becomes null. The entry time is the given marker's own Time: the old
        // marker's for removals and the new marker's otherwise.
        _items.Add(new ProjectChange(
            kind, title, PersistedJson.GetString(marker, NameKey) is { Length: > 0 } name ? name : null,
            oldValue, newValue, PersistedJson.ReadTime(marker[TimeKey]),
            [],
            propertyName,
            null, id));
    }

    private void AddGroup(string title, HashSet<Guid>? oldGroup, HashSet<Guid>? newGroup)
    {
        // Old and new values show member counts, not the ids themselves.
        _items.Add(new ProjectChange(
            ProjectChangeKind.GroupChanged, title, null,
            oldGroup is null ? null : CountOf(oldGroup),
            newGroup is null ? null : CountOf(newGroup),
            PropertyName: GroupsKey));
    }

    private void AddInclusion(string format, string path)
    {
        // When the file can be found, its element summary supplies the name, layer and start time.
        // Otherwise the title falls back to the file name after the last '/'.
        ElementFile? file = _files.Find(path);
        ElementSummary? summary = file is null ? null : ElementSummary.Read(file.Root);
        _items.Add(new ProjectChange(
            ProjectChangeKind.ElementInclusionChanged,
            ElementChangeClassifier.Format(format, summary?.Name ?? path[(path.LastIndexOf('/') + 1)..]),
            summary is null ? null : ElementChangeClassifier.Format(Strings.VersionChange_LayerFormat, summary.Layer.ToString(CultureInfo.CurrentCulture)),
            null, null, summary?.Start,
            ObjectPath: file is null ? [] : [file.Id],
            PropertyName: ElementsKey));
    }

    // 包含パターンはリテラルのファイルパスだけ解決し、ワイルドカードは無視する
    private List<string> ReadExcludedFiles(JsonNode? patterns)
    {
        var result = new List<string>();
        IEnumerable<JsonNode?>? items = patterns as JsonArray;
        // Exclude may be a single value or an array; a single value is wrapped as a one-item
        // sequence.
        foreach (JsonNode? pattern in items ?? [patterns])
        {
            // Backslashes are normalized to '/', non-string items are ignored, and duplicate
            // resolved paths keep their first position.
            if (pattern is JsonValue jsonValue && jsonValue.TryGetValue(out string? text)
                && ResolveLiteral(text.Replace('\\', '/')) is { } path && !result.Contains(path))
            {
                result.Add(path);
            }
        }

        return result;
    }

    private string? ResolveLiteral(string pattern)
    {
        string file = pattern[(pattern.LastIndexOf('/') + 1)..];
        // Only literal `.belm` file paths are accepted. Wildcards, empty names and "." or ".." as
        // the final segment return null.
        if (pattern.Contains('*') || file == "" || file is "." or ".." || !file.EndsWith(".belm", StringComparison.OrdinalIgnoreCase))
            return null;

        // Resolution starts from the scene folder, and a leading '/' is trimmed, so every pattern
        // is treated as relative to that folder.
        var segments = new List<string>(_folder.Length == 0 ? [] : _folder.Split('/'));
        foreach (string segment in pattern.TrimStart('/').Split('/'))
        {
            if (segment == "" || segment == ".")
                continue;
            // A ".." pops one segment. For example, folder "scenes" with "../elems/a.belm" gives
            // "elems/a.belm", while going above the root returns null.
            if (segment == "..")
            {
                if (segments.Count == 0)
                    return null;
                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(segment);
        }

        return string.Join('/', segments);
    }

    // 既定名だけの層では、深さから求めた名前の変更を自動リネームとして表示しない。
    private static JsonObject NormalizeLayerName(JsonObject layer)
    {
        string? name = PersistedJson.GetString(layer, NameKey);
        // The name counts as a default when it equals the ZIndex written as an invariant integer.
        // For example, a layer at depth 3 named "3" is treated as unnamed.
        if (name is { Length: > 0 } && PersistedJson.TryReadValue(layer[ZIndexKey], typeof(int), out object? depth)
            && depth is int number && name == number.ToString(CultureInfo.InvariantCulture))
        {
            // The name is cleared on a deep copy so the scene JSON passed in is left unchanged.
            // Both sides are normalized, so moving layer "3" to depth 4 as "4" shows no rename.
            var copy = (JsonObject)layer.DeepClone();
            copy[NameKey] = string.Empty;
            return copy;
        }

        return layer;
    }

    private static List<HashSet<Guid>> ReadGroups(JsonArray? groups)
    {
        var result = new List<HashSet<Guid>>();
        foreach (JsonNode? node in groups ?? [])
        {
            if (node is JsonValue jsonValue && jsonValue.TryGetValue(out string? text))
            {
                // A group is stored as colon-separated GUID text. Parts that do not parse are
                // dropped, and the HashSet removes repeated ids.
                HashSet<Guid> group = text.Split(':')
                    .Select(part => Guid.TryParse(part, out Guid id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty).ToHashSet();
                // Sets with fewer than two distinct ids are ignored.
                if (group.Count >= 2)
                    result.Add(group);
            }
        }

        return result;
    }

    internal static string GetMemberName(Type? type, string name)
    {
        // Common layer, marker and scene members get fixed localized labels; any other name falls
        // back to PersistedMembers.DisplayName for the given type.
        return name switch
        {
            NameKey => Strings.Name,
            ColorKey => Strings.Color,
            NoteKey => Strings.Note,
            FrameSizeKey => Strings.FrameSize,
            WidthKey => Strings.Width,
            HeightKey => Strings.Height,
            nameof(TimelineLayer.IsLocked) => Strings.Lock,
            nameof(TimelineLayer.IsSolo) => Strings.Solo,
            nameof(TimelineLayer.IsVideoMuted) => Strings.VersionChange_VideoMute,
            nameof(TimelineLayer.IsAudioMuted) => Strings.VersionChange_AudioMute,
            _ => PersistedMembers.DisplayName(type, name)
        };
    }

    /// <summary>
    /// Formats the member count with the current culture, for display only.
    /// </summary>
    private static ProjectChangeValue CountOf(HashSet<Guid> group)
        => ChangeValueFormatter.Text(group.Count.ToString(CultureInfo.CurrentCulture));
}
