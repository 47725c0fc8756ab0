/*
 * Bundles an element with the time ranges to split it at.
 */
using System.Collections.Generic;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>
/// Equality compares Ranges with the list object's own Equals, not item by item.
/// </summary>
internal readonly record struct SilenceSplitRequest(
    Element Element,
    IReadOnlyList<TimeRange> Ranges);
