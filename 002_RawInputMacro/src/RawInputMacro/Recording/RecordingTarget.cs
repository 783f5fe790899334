/*
 * Where a new recording goes in the graph: before or after a node (after nothing means the end of
 * the main path), or in place of a recording node.
 */
namespace RawInputMacro.Recording;

public enum RecordingPlacement
{
    Before,
    After,
    Replace,
}

public sealed record RecordingTarget(RecordingPlacement Placement, string? NodeId)
{
    public static RecordingTarget Before(string nodeId) => new(RecordingPlacement.Before, nodeId);

    public static RecordingTarget After(string? nodeId) => new(RecordingPlacement.After, nodeId);

    public static RecordingTarget Replace(string nodeId) => new(RecordingPlacement.Replace, nodeId);
}
