/*
 * Where an insert goes: before or after an anchor node (no anchor appends at the end of the main
 * path), and, for an insert chosen on the canvas, the graph point the new node is drawn at.
 */
using RawInputMacro.Core;

namespace RawInputMacro.UI;

public sealed record EditContext(bool Before, string? AnchorId, NodePosition? Position);
