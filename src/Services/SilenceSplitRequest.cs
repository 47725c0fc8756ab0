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

/// <summary>What happens to the pieces inside silent ranges.</summary>
internal enum SilenceSplitMode
{
    /// <summary>The elements are only cut at the range edges.</summary>
    Split,
    /// <summary>The pieces inside the ranges are removed, leaving gaps.</summary>
    Delete,
    /// <summary>The pieces are removed and later elements move left to close the gaps.</summary>
    RippleDelete
}
