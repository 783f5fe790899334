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
    ISet<string> Names,
    IReadOnlyList<PortLink> Items,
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
        Items: Array.Empty<PortLink>(),
        IsLocked: false,
        Depth: 0);
}

/// <summary>One output taken during playback: the node, its port and the node it led to.</summary>
internal sealed record PortLink(string NodeId, string Port, string NextNodeId);
