/*
 * Immutable snapshot of a playback trace, with a shared starting instance, whose emptiness depends
 * only on its visited nodes and failed node.
 */
using System;
using System.Collections.Generic;

namespace App;

internal sealed record ScanState(
    string CurrentNode,
    string FailedNode,
    ISet<string> VisitedNodes,
    IReadOnlyList<PortLink> Links,
    bool IsRecording,
    int Version)
{
    /// <summary>
    /// CurrentNode, Links, the recording flag and Version are ignored here.
    /// </summary>
    public bool IsEmpty => VisitedNodes.Count == 0 && FailedNode == null;

    public static readonly ScanState Empty = new(
        CurrentNode: null,
        FailedNode: null,
        VisitedNodes: new HashSet<string>(),
        Links: Array.Empty<PortLink>(),
        IsRecording: false,
        Version: 0);
}

/// <summary>One output taken during playback: the node, its port and the node it led to.</summary>
internal sealed record PortLink(string NodeId, string Port, string NextNodeId);
