/*
 * Answers whether a timeline element may be edited or repaired after crash recovery, both as
 * one-off checks and as live boolean streams. Per-element streams are cached in a weak table and
 * rebuilt when a different scene is passed. Per-scene layer streams are cached the same way.
 * ShareLatest makes each stream reference-counted: the first subscriber connects the source, later
 * ones get the latest value replayed, and the last to leave disconnects it. The change streams
 * carry only a signal, so each signal recomputes IsEditable or CanRepair, and repeated results are
 * dropped.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Beutl.Collections;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

internal static class ElementEditability
{
    /// <summary>
    /// Cached streams for one element; Gate serializes their rebuild.
    /// </summary>
    private sealed class ElementEntry
    {
        public readonly object Gate = new();
        /// <summary>
        /// Scene the cached streams were built against; passing another scene forces a rebuild.
        /// </summary>
        public Scene? Scene;
        public IObservable<Unit>? Changes;
        public IObservable<bool>? IsEditable;
    }

    private static readonly ConditionalWeakTable<Scene, IObservable<Unit>> s_layerChanges = [];
    private static readonly ConditionalWeakTable<Element, ElementEntry> s_elementEntries = [];

    /// <summary>
    /// A null element counts as editable. With a scene, the scene's lock rule decides; without one,
    /// a locked or recovery-protected element is not editable.
    /// </summary>
    public static bool IsEditable(Element? element, Scene? scene = null)
    {
        if (element == null)
        {
            return true;
        }

        scene ??= element.FindHierarchicalParent<Scene>();
        return !(scene?.IsElementLocked(element) ?? element.IsLocked.Value || element.IsRecoveryProtected);
    }

    /// <summary>
    /// Editable elements are always repairable. Otherwise the element must be recovery-protected
    /// and not locked by the user, and either the content holds a recovery blocker or the element
    /// has none left unresolved.
    /// </summary>
    public static bool CanRepair(Element? element, object? content, Scene? scene = null)
    {
        if (IsEditable(element, scene))
        {
            return true;
        }

        // The element is non-null here because IsEditable returns true for null.
        scene ??= element!.FindHierarchicalParent<Scene>();
        return element!.IsRecoveryProtected
            && !(scene?.IsElementLockedByUser(element) ?? element.IsLocked.Value)
            && (SceneRecovery.HoldsRecoveryBlocker(content)
                || !SceneRecovery.HasUnresolvedRecoveryBlocker(element));
    }

    /// <summary>
    /// Protected values are otherwise read-only, but a user may explicitly
    /// re-apply the exact value that was dropped by crash recovery.
    /// </summary>
    public static bool CanRepairDroppedValue(Element? element, IProperty property, Scene? scene = null)
    {
        // A null or unprotected element, or a property without a held dropped value, yields false.
        if (element?.IsRecoveryProtected != true || !SceneRecovery.HeldDroppedValue(property))
        {
            return false;
        }

        scene ??= element.FindHierarchicalParent<Scene>();
        return !(scene?.IsElementLockedByUser(element) ?? element.IsLocked.Value);
    }

    public static IObservable<bool> Observe(Element? element, Scene? scene = null)
    {
        if (element == null)
        {
            // A null element gets a constant true that completes at once.
            return Observable.Return(true);
        }

        scene ??= element.FindHierarchicalParent<Scene>();
        return GetElementEntry(element, scene!).IsEditable!;
    }

    public static IObservable<bool> ObserveRepair(Element? element, object? content, Scene? scene = null)
    {
        if (element == null)
        {
            return Observable.Return(true);
        }

        // Not cached: each call builds its own projection over the shared change stream, capturing
        // this content.
        var owner = scene ?? element.FindHierarchicalParent<Scene>();
        return GetElementEntry(element, owner!).Changes!
            .Select(_ => CanRepair(element, content, owner))
            .DistinctUntilChanged();
    }

    private static ElementEntry GetElementEntry(Element element, Scene scene)
    {
        var entry = s_elementEntries.GetOrCreateValue(element);
        lock (entry.Gate)
        {
            // Existing subscribers keep the old streams after a rebuild, because they still hold
            // references to them.
            if (entry.Changes == null || entry.Scene != scene)
            {
                var changes = ShareLatest(CreateElementChanges(element, scene));
                entry.Scene = scene;
                entry.Changes = changes;
                entry.IsEditable = ShareLatest(changes.Select(_ => IsEditable(element, scene)).DistinctUntilChanged());
            }

            return entry;
        }
    }

    /// <summary>
    /// Each collection change (plus one at start) rebuilds a combination of every layer's lock and
    /// z-index streams, and Switch drops the previous one. With no layers a single value is
    /// emitted, so CombineLatest downstream is not left waiting.
    /// </summary>
    private static IObservable<Unit> ObserveLayerChanges(Scene scene)
        => s_layerChanges.GetValue(scene, static owner => ShareLatest(
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => owner.Layers.CollectionChanged += h,
                    h => owner.Layers.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default)
                .Select(_ => owner.Layers.Count == 0
                    ? Observable.Return(Unit.Default)
                    : owner.Layers
                        .Select(layer => layer.IsLocked.GetObservable()
                            .CombineLatest(
                                layer.ZIndex.GetObservable(),
                                static (_, _) => Unit.Default))
                        .CombineLatest(static _ => Unit.Default))
                .Switch()));

    /// <summary>
    /// One ReplaySubject of size 1 exists per active subscription period; refCount counts live
    /// subscribers under gate.
    /// </summary>
    private static IObservable<T> ShareLatest<T>(IObservable<T> source)
    {
        var gate = new object();
        ReplaySubject<T>? subject = null;
        IDisposable? connection = null;
        var refCount = 0;

        return Observable.Create<T>(observer =>
        {
            ReplaySubject<T> active;
            bool connect;
            lock (gate)
            {
                refCount++;
                if (refCount == 1)
                {
                    subject = new ReplaySubject<T>(1);
                    connect = true;
                }
                else
                {
                    connect = false;
                }

                active = subject!;
            }

            // The observer subscribes before the source connects so that values emitted during
            // connection still reach it.
            var subscription = active.Subscribe(observer);
            if (connect)
            {
                var sourceConnection = source.Subscribe(active);
                var disposeSourceConnection = false;
                lock (gate)
                {
                    // If every subscriber left while the source was connecting, the subject was
                    // cleared or replaced, so this connection is disposed instead of kept.
                    if (ReferenceEquals(subject, active))
                    {
                        connection = sourceConnection;
                    }
                    else
                    {
                        disposeSourceConnection = true;
                    }
                }

                if (disposeSourceConnection)
                {
                    sourceConnection.Dispose();
                }
            }

            return Disposable.Create(() =>
            {
                subscription.Dispose();

                IDisposable? sourceConnection = null;
                ReplaySubject<T>? disposedSubject = null;
                lock (gate)
                {
                    // Only the last subscriber of the current subject tears down the connection
                    // and subject.
                    if (--refCount == 0 && ReferenceEquals(subject, active))
                    {
                        sourceConnection = connection;
                        connection = null;
                        disposedSubject = subject;
                        subject = null;
                    }
                }

                sourceConnection?.Dispose();
                disposedSubject?.Dispose();
            });
        });
    }

    /// <summary>
    /// Merges the element's lock and recovery-protection signals. With a scene, it adds z-index and
    /// combines with the scene's layer signal, emitting only after both sides have emitted.
    /// </summary>
    private static IObservable<Unit> CreateElementChanges(Element element, Scene? scene)
    {
        var ownChanges = Observable.Merge(
            element.IsLocked.GetObservable().Select(static _ => Unit.Default),
            Observable.FromEventPattern(
                    h => element.RecoveryProtectionChanged += h,
                    h => element.RecoveryProtectionChanged -= h)
                .Select(static _ => Unit.Default));

        if (scene == null)
        {
            // Without a scene, layer state is not watched.
            return ownChanges;
        }

        return Observable.Merge(
                ownChanges,
                element.ZIndex.GetObservable().Select(static _ => Unit.Default))
            .CombineLatest(
                ObserveLayerChanges(scene),
                static (_, _) => Unit.Default);
    }
}
