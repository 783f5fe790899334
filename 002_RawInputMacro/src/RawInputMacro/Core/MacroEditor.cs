/*
 * Holds the macro being edited and its undo and redo history. Every edit runs on a copy of the
 * graph, and only a change that finishes replaces the macro, so a refused or failing edit leaves
 * it as it was. Each step keeps the graph before and after it, with the node to select on either
 * side. WhyLocked, when it gives a reason, refuses edits, undo and redo alike.
 */
using Localization;

namespace RawInputMacro.Core;

public sealed class MacroEditor
{
	private readonly Stack<Step> _undo = new();
	private readonly Stack<Step> _redo = new();

	public MacroEditor(MacroGraph? graph)
	{
		Macro = graph ?? new MacroGraph();
	}

	public MacroGraph Macro { get; private set; }

	/// <summary>The reason editing is locked right now, or null when it is allowed.</summary>
	public Func<string?>? WhyLocked { get; set; }

	/// <summary>Raised after each edit, undo, redo and reset.</summary>
	public event EventHandler? Changed;

	public string? UndoLabel => _undo.Count > 0 ? _undo.Peek().Label : null;

	public string? RedoLabel => _redo.Count > 0 ? _redo.Peek().Label : null;

	/// <summary>
	/// Runs <paramref name="change"/> on a copy of the macro; the focus it returns is the node to
	/// select afterwards, and <paramref name="focusBefore"/> the one undo selects again.
	/// </summary>
	public EditOutcome TryExecute(string label, Func<MacroGraph, string?> change, string? focusBefore)
	{
		if (WhyLocked?.Invoke() is { } reason) return EditOutcome.Refuse(reason);
		MacroGraph working = Macro.Clone();
		string? focus;
		try
		{
			focus = change(working);
		}
		catch (InvalidOperationException ex)
		{
			return EditOutcome.Refuse(ex.Message);
		}
		_undo.Push(new Step(label, Macro, working, focusBefore, focus));
		_redo.Clear();
		return Show(working, EditOutcome.Succeed(label, focus!));
	}

	public EditOutcome TryUndo()
	{
		if (WhyLocked?.Invoke() is { } reason) return EditOutcome.Refuse(reason);
		if (_undo.Count == 0) return EditOutcome.Refuse(UiStrings.NothingToUndo());
		Step step = _undo.Pop();
		_redo.Push(step);
		return Show(step.Before, EditOutcome.Succeed(step.Label, step.FocusBefore!));
	}

	public EditOutcome TryRedo()
	{
		if (WhyLocked?.Invoke() is { } reason) return EditOutcome.Refuse(reason);
		if (_redo.Count == 0) return EditOutcome.Refuse(UiStrings.NothingToRedo());
		Step step = _redo.Pop();
		_undo.Push(step);
		return Show(step.After, EditOutcome.Succeed(step.Label, step.FocusAfter!));
	}

	/// <summary>Starts over on another macro, with no history.</summary>
	public void Reset(MacroGraph graph)
	{
		_undo.Clear();
		_redo.Clear();
		Show(graph, null);
	}

	private EditOutcome Show(MacroGraph graph, EditOutcome? outcome)
	{
		Macro = graph;
		Changed?.Invoke(this, EventArgs.Empty);
		return outcome!;
	}

	private sealed record Step(string Label, MacroGraph Before, MacroGraph After, string? FocusBefore, string? FocusAfter);
}
