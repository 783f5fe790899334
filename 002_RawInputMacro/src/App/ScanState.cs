/*
 * Immutable scan snapshot record with a shared starting instance, whose emptiness depends only on
 * its names and failed item.
 */
using System;
using System.Collections.Generic;

namespace App;

internal sealed record ScanState(
    string Current,
    string Failed,
    IReadOnlySet<string> Names,
    IReadOnlyList<F> Items,
    bool IsLocked,
    int Depth)
{
    /// <summary>
    /// Current, Items, the lock flag and Depth are ignored here.
    /// </summary>
    public bool IsEmpty => Names.Count == 0 && Failed == null;

    public static readonly ScanState Empty = new(
        Current: null,
        Failed: null,
        Names: new HashSet<string>(),
        Items: Array.Empty<F>(),
        IsLocked: false,
        Depth: 0);
}
