/*
 * Main window of the macro tool: it shows the macro graph as a list and a canvas, and drives
 * recording, playback, hotkeys, theming and font scaling around it. All graph edits go through
 * Editor; CurrentMacro is the graph it holds, and RefreshNodeList redraws from it. Node and canvas
 * context menus are rebuilt on every open and wrap each choice in a closure over the node id or an
 * EditContext. A menu choice to record only sets recordingTarget; Recorder itself starts later,
 * from ToggleRecording (the F6 hotkey). The settings dialog calls back into ApplySettingsChanges,
 * which reapplies only the font, theme or layout that changed and then saves.
 */
using System.ComponentModel;
using Microsoft.Win32;
using App;
using App.Theming.Controls;
using Localization;
using RawInputMacro.Core;
using RawInputMacro.Hotkeys;
using RawInputMacro.Playback;
using RawInputMacro.Recording;
using RawInputMacro.Vpn;

namespace RawInputMacro.UI;

/// <summary>The visual editor and recorder/player.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Auto-scale dimensions captured by CaptureScaleBase; while this is empty, ScaleFactor falls
    /// back to measuring designer control positions.
    /// </summary>
    private SizeF baseDimensions;
    /// <summary>
    /// Layout scale factor at capture time; ScaleFactor multiplies it by the growth of
    /// CurrentAutoScaleDimensions since then.
    /// </summary>
    private SizeF scaledDimensions;
    /// <summary>
    /// Cached bold fonts, created lazily from the current menu or list font and disposed when the
    /// font changes so the next use rebuilds them.
    /// </summary>
    private Font? boldMenuFont;
    private Font? boldListFont;
    /// <summary>
    /// Canvas point where a new recording should be placed; cleared for Replace targets and on
    /// cancel.
    /// </summary>
    private NodePosition? PendingPosition;
    private bool IsStartingPlayback;
    private bool IsPlaybackPending;
    /// <summary>
    /// Where the next recording will go (before, after or replacing a node); null means no
    /// recording is armed.
    /// </summary>
    private RecordingTarget? recordingTarget;
    private string? selectedNodeId;
    private bool isDirty;
    private string? CurrentFilePath;
    private readonly LaunchOptions launchOptions;
    private RawInputMouseCapture? mouseCapture;
    private List<(int, int)>? mousePath;
    private (int, long, long) lastMouseSample;
    private PlaybackResult? DeferredResult;
    private bool IsResultDeferred;
    private IContainer? components;
    private ActionButton fileLabelButton = null!;
    private ActionButton RecordButton = null!;
    private SelectorControl CaptureModeCombo = null!;
    private ActionButton PlayButton = null!;
    private InfoLabel repeatLabel = null!;
    private ThemedNumericUpDown RepeatNumeric = null!;
    private ActionButton UndoButton = null!;
    private ActionButton RedoButton = null!;
    private ActionButton settingsButton = null!;
    private ActionButton epureeSidePanelButton = null!;
    private Panel optionsPanel = null!;
    private InfoLabel repeatDelayLabel = null!;
    private ThemedNumericUpDown RepeatIntervalNumeric = null!;
    private InfoLabel insertTitle = null!;
    private CheckInput PlaybackOptionCheckBox = null!;
    private InfoLabel recoveryMacroLabel = null!;
    private SelectorControl RecoveryMacroCombo = null!;
    private ActionButton BrowseRecoveryButton = null!;
    private InfoLabel attemptsLabel = null!;
    private ThemedNumericUpDown RecoveryAttemptsNumeric = null!;
    private InfoLabel RecoveryStatusLabel = null!;
    private Panel detailsPanel = null!;
    private InfoLabel playbackOptionsTitle = null!;
    private InfoLabel stepsTitle = null!;
    private ActionButton InsertRecordingButton = null!;
    private InfoLabel copyActionButton = null!;
    private ActionButton InsertImageCheckButton = null!;
    private ActionButton InsertIpCheckButton = null!;
    private ActionButton InsertAdvancedImageCheckButton = null!;
    private InfoLabel pasteActionButton = null!;
    private ThemedPanel insertColumn = null!;
    private InfoLabel renameActionButton = null!;
    private InfoLabel moveActionButton = null!;
    private InfoLabel selectedStepTitle = null!;
    private InfoLabel exportActionButton = null!;
    private ThemedTextBox selectedStepDetails = null!;
    private InfoLabel importActionButton = null!;
    private ThemedNumericUpDown retryDelayNumberField = null!;
    private InfoLabel zoomInActionButton = null!;
    private InfoLabel zoomOutActionButton = null!;
    private InfoLabel resetActionButton = null!;
    private ActionButton saveFileButton = null!;
    private ActionButton DeleteButton = null!;
    private ScaleField scaleSlider = null!;
    private InfoLabel spareActionButton = null!;
    private ThemedPanel headerPanel = null!;
    private TableLayoutPanel headerLayout = null!;
    private FlowLayoutPanel headerLeftFlow = null!;
    private FlowLayoutPanel headerCentreFlow = null!;
    private FlowLayoutPanel headerRightFlow = null!;
    private MenuStrip MainMenu = null!;
    private ThemedPanel activityBar = null!;
    private FlowLayoutPanel insertFlow = null!;
    private FlowLayoutPanel activityFlow = null!;
    private ActionButton detailsModeButton = null!;
    private ActionButton optionsModeButton = null!;
    private ActionButton sidePanelButton = null!;
    private ActionButton vpnModeButton = null!;
    private ActionButton fitToViewButton = null!;
    private ThemedPanel modePanel = null!;
    private Panel optionsModePanel = null!;
    private InfoLabel saveButton = null!;
    private VpnPanel vpnPanel = null!;
    private ActionButton epureeVpnButton = null!;
    private ThemedPanel sidePanel = null!;
    private ThemedPanel minimizedToggle = null!;
    private InfoLabel loadActionButton = null!;
    private ActionButton openFileButton = null!;
    private ThemedListView EventList = null!;
    private Splitter mainSplitter = null!;
    private GraphCanvas Canvas = null!;
    private ThemedFlowPanel atelierActionsBox = null!;
    private ThemedFlowPanel epureeActionsBox = null!;
    private ThemedFlowPanel epureeFileBox = null!;
    private ThemedFlowPanel epureeOptionsBox = null!;
    private ActionButton actionPanelButton = null!;
    private ThemedFlowPanel epureeStatusBox = null!;
    private InfoLabel epureeStatusLabel = null!;
    private ScaleField firstScaleField = null!;
    private ScaleField secondScaleField = null!;
    private ScaleField thirdScaleField = null!;
    private StatusStrip statusStrip = null!;
    private ToolStripStatusLabel statusLabel = null!;
    private ToolTip ToolTips = null!;
    /// <summary>
    /// Started only once Recorder.Start succeeds in StartRecordingSession.
    /// </summary>
    private System.Windows.Forms.Timer StatusTimer = null!;
    private System.Windows.Forms.Timer ResultTimer = null!;
    private System.Windows.Forms.Timer hotkeyTimer = null!;
    private string? pendingServerName;
    private bool isVpnBusy;
    private bool? vpnConnectedState;
    private VpnEngine? vpnEngine;
    private bool isVpnStatusBound;
    private string? vpnSelectedServer;
    private int selectedIndex;
    private InterfaceLayout currentLayout;
    private DragMode activeMode;
    private bool isSidePanelOpen;
    private bool isActionPanelExpanded;
    private bool isArrangingPanels;
    private ToolStripMenuItem newMenuItem = null!;
    private ToolStripMenuItem openMenuItem = null!;
    private ToolStripMenuItem saveMenuItem = null!;
    private ToolStripMenuItem playMenuItem = null!;
    private ToolStripLabel menuFileLabel = null!;
    private CandidatePopup? FloatingPanel;

    // ---------------------------------------------------------------- state

    private readonly Dictionary<Control, (Padding Padding, Padding Margin)> paddingByControl = new();
    private readonly ContextMenuStrip NodeContextMenu = new();
    private readonly MacroRecorder Recorder = new();
    private readonly MacroPlayer macroPlayer = new();
    private readonly GlobalHotkeyManager hotkeyManager = new();
    private readonly UserSettings Settings = UserSettings.Load();
    private readonly MacroEditor Editor = new(null);
    private readonly PlaybackRecorder TraceRecorder = new();
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive, while vpnServerCache below ignores
    /// case.
    /// </summary>
    private readonly Dictionary<string, IpCheckOutcome> IpCheckCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (IReadOnlyList<VpnServer>, long)> vpnServerCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ticks once a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer clockTimer = new() { Interval = 1000 };
    private readonly ContextMenuStrip EditorContextMenu = new();

    /// <summary>
    /// When following the Windows theme, the scheme is picked from ThemeManager.ShouldUseDarkMode;
    /// otherwise the saved palette name is looked up with ColorScheme.Find.
    /// </summary>
    private ColorScheme ResolveTheme() => Settings.FollowWindowsTheme
        ? (ThemeManager.ShouldUseDarkMode() ? ColorScheme.DarkTheme : ColorScheme.LightTheme)
        : ColorScheme.Find(Settings.Palette);

    /// <summary>Wire the OS theme observer and paint from the current theme.</summary>
    private void SubscribeThemeChanges()
    {
        // The tooltip theme is applied once here; later theme changes go through ApplyTheme.
        ThemeManager.ApplyToolTipTheme(ToolTips);
        ApplyThemeColors();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>Paint every static surface from <paramref name="theme"/>.</summary>
    internal void ApplyTheme(ColorScheme theme)
    {
        ThemeManager.Apply(theme);
        ApplyThemeColors();
    }

    /// <summary>
    /// Paints the surfaces that the generic control-tree pass does not cover, such as the four
    /// node-kind buttons tinted with their node colours, then rebuilds the list and repaints the
    /// canvas so item colours follow the new theme.
    /// </summary>
    private void ApplyThemeColors()
    {
        var theme = ThemeManager.GetTheme();
        // Layout is suspended while many controls change colour, and ResumeLayout(true) then does
        // a single layout pass.
        SuspendLayout();
        ThemeManager.ApplyToControlTree(this);
        InsertRecordingButton.AccentColor = ItemFormatter.GetColor(ItemRef.Recording, theme);
        InsertImageCheckButton.AccentColor = ItemFormatter.GetColor(ItemRef.ImageCheck, theme);
        InsertIpCheckButton.AccentColor = ItemFormatter.GetColor(ItemRef.IpCheck, theme);
        InsertAdvancedImageCheckButton.AccentColor = ItemFormatter.GetColor(ItemRef.AdvancedImageCheck, theme);
        mainSplitter.BackColor = theme.Foreground;
        optionsPanel.BackColor = theme.Border;
        detailsPanel.BackColor = theme.Border;
        optionsModePanel.BackColor = theme.Border;
        ResumeLayout(true);
        RefreshNodeList();
        Canvas.Invalidate(true);
    }

    private void OnSettingsMenuClick(object? sender, EventArgs e)
    {
        ShowSettingsDialog();
    }

    /// <summary>
    /// The closing flag is read before the dialog is disposed, and RelaunchElevated runs only after
    /// disposal, so the dialog is gone before the form begins to exit.
    /// </summary>
    private void ShowSettingsDialog()
    {
        bool closing;
        using (var dialog = new SettingsForm(Settings, ApplySettingsChanges, ProcessElevation.IsElevated(), GetRelaunchBlockReason, ScaleLength))
        {
            dialog.ShowDialog(this);
            closing = dialog.IsClosing;
        }
        if (closing) RelaunchElevated();
    }

    /// <summary>
    /// Used as the dialog's apply callback and by ChangeInterfaceLayout. Font, theme and layout are
    /// reapplied only when they differ from what is showing; the VPN panel and status area are
    /// always refreshed and settings always saved.
    /// </summary>
    private void ApplySettingsChanges()
    {
        // ApplyFont's result decides whether fonts and scale are redone; ScaleLength gives it a
        // size limit derived from the screen and DPI.
        if (FontSettings.ApplyFont(Settings.FontFamily, Settings.FontSize, ScaleLength(Settings.FontFamily)))
            ApplyFontAndScale();
        var theme = ResolveTheme();
        if (theme != ThemeManager.GetTheme())
            ApplyTheme(theme);
        if (Settings.Layout != currentLayout)
            ApplyLayout(Settings.Layout);
        RefreshVpnPanel();
        RefreshStatusArea();
        Settings.Save();
    }

    /// <summary>
    /// Before capture: horizontal ratio of BrowseRecoveryButton.Left to 182 and vertical ratio of a
    /// control gap to 48. After capture: e.g. scaledDimensions (1.5, 1.5), base (7, 15), current
    /// (14, 30) gives (3, 3).
    /// </summary>
    private SizeF ScaleFactor
    {
        get
        {
            if (baseDimensions.IsEmpty)
                return new SizeF(BrowseRecoveryButton.Left / 182f, (selectedStepDetails.Top - selectedStepTitle.Top) / 48f);
            var current = CurrentAutoScaleDimensions;
            return new SizeF(scaledDimensions.Width * current.Width / baseDimensions.Width,
                scaledDimensions.Height * current.Height / baseDimensions.Height);
        }
    }

    private void CaptureScaleBase()
    {
        // ScaleFactor is read while baseDimensions is still empty, so it takes the position-based
        // branch; baseDimensions is set after it.
        scaledDimensions = ScaleFactor;
        baseDimensions = CurrentAutoScaleDimensions;
        RecordPadding(this);
    }

    /// <summary>
    /// Each stored padding and margin is rescaled from its original value, not from its current
    /// one, so repeated font changes don't compound rounding. For example, with base width 7 and
    /// current width 10.5, scaleX is 1.5 and a left padding of 4 becomes 6.
    /// </summary>
    private void ScaleControlPadding()
    {
        var current = CurrentAutoScaleDimensions;
        float scaleX = current.Width / baseDimensions.Width;
        float scaleY = current.Height / baseDimensions.Height;
        foreach (var (control, (padding, margin)) in paddingByControl)
        {
            // Stored controls may have been disposed since capture; those are skipped and left in
            // the dictionary.
            if (!control.IsDisposed)
            {
                control.Padding = Scale(padding);
                control.Margin = Scale(margin);
            }
        }

        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
        Padding Scale(Padding value) => new(
            (int)Math.Round(value.Left * scaleX), (int)Math.Round(value.Top * scaleY),
            (int)Math.Round(value.Right * scaleX), (int)Math.Round(value.Bottom * scaleY));
    }

    /// <summary>
    /// Fits the font size to the working area of the screen that holds the form, at the form's
    /// current DPI.
    /// </summary>
    private int ScaleLength(string family) =>
        FontSettings.FitFontSize(family, Screen.FromControl(this).WorkingArea, this.GetDpi());

    internal void ApplyFontAndScale()
    {
        // Returns early when the font did not change, so repeated calls from ApplySettingsChanges
        // do no layout work.
        if (Font.Equals(FontSettings.GetCurrentFont())) return;
        Font = FontSettings.GetCurrentFont();
        // PerformAutoScale rescales controls for the new font; padding and margins are then
        // restored from the stored originals.
        PerformAutoScale();
        ScaleControlPadding();
        SuspendLayout();
        try
        {
            foreach (ToolStrip strip in new ToolStrip[] { MainMenu, statusStrip, NodeContextMenu, EditorContextMenu })
                strip.Font = FontSettings.GetCurrentFont();
            // The cached bold fonts are built from the old font; dropping them here makes
            // BoldListFont and CreateActionMenuItem rebuild them from the new one.
            boldMenuFont?.Dispose();
            boldMenuFont = null;
            boldListFont?.Dispose();
            boldListFont = null;
            ThemeManager.RefreshControlTree(this);
            Canvas.RefreshFont();
            vpnPanel.RefreshStyle();
            var dimensions = CurrentAutoScaleDimensions;
            // The default window size is scaled by the new auto-scale dimensions relative to 7 and
            // 15. For example, dimensions (14, 30) double both sides.
            MinimumSize = new Size(
                (int)Math.Round(FontSettings.DefaultWindowSize.Width * dimensions.Width / 7f),
                (int)Math.Round(FontSettings.DefaultWindowSize.Height * dimensions.Height / 15f));
            var workingArea = Screen.FromControl(this).WorkingArea;
            // The minimum size is then capped to the screen's working area, so a large font can't
            // force the window beyond the screen.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, workingArea.Width), Math.Min(MinimumSize.Height, workingArea.Height));
            ArrangePanels();
            FitHeaderHeight();
            LayoutOptionsPanel();
            ArrangeSidebar();
        }
        finally
        {
            ResumeLayout(true);
        }
        // ArrangeCanvasBoxes and the list refresh run after ResumeLayout, outside the suspended block.
        ArrangeCanvasBoxes();
        RefreshNodeList();
        Canvas.Invalidate();
    }

    /// <summary>
    /// Stores the layout first so ApplySettingsChanges sees it differ from currentLayout and
    /// applies it; this also saves the settings.
    /// </summary>
    private void ChangeInterfaceLayout(InterfaceLayout layout)
    {
        Settings.Layout = layout;
        ApplySettingsChanges();
        SetStatusText(UiStrings.EI() + GetLayoutName(layout) + UiStrings.Ei());
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General preference changes (where the light/dark switch arrives) are handled, and
        // only while the form follows the Windows theme and still has a live handle; otherwise
        // BeginInvoke would fail.
        if (e.Category != UserPreferenceCategory.General || !Settings.FollowWindowsTheme
            || IsDisposed || !IsHandleCreated) return;
        // BeginInvoke queues the theme switch onto the form's UI thread instead of running it
        // inside the system event.
        BeginInvoke(() => ApplyTheme(ResolveTheme()));
    }

    private Font BoldListFont() => boldListFont ??= new Font(EventList.Font, FontStyle.Bold);

    // ----------------------------------------------------------- node menu

    private void WireContextMenuEvents()
    {
        NodeContextMenu.Opening += OnContextMenuOpening;
        EventList.ContextMenuStrip = NodeContextMenu;
        EventList.MouseDown += OnListMouseDown;
        EventList.KeyDown += OnListKeyDown;
    }

    /// <summary>
    /// A right-click on an unselected item makes it the sole selection, so the context menu acts on
    /// the clicked node. A right-click on empty space clears the selection, so the menu shows only
    /// insert options.
    /// </summary>
    private void OnListMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var item = EventList.HitTest(e.Location).Item;
        if (item == null)
        {
            EventList.SelectedItems.Clear();
            return;
        }
        if (!item.Selected)
        {
            EventList.SelectedItems.Clear();
            item.Selected = true;
        }
    }

    /// <summary>
    /// Keys act on the first selected node only. F2 is handled only for recording nodes, so other
    /// node kinds let it pass on.
    /// </summary>
    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        var node = GetSelectedNode();
        if (node == null) return;
        switch (e.KeyCode)
        {
            case Keys.Delete:
                DeleteNode(node.Id);
                e.Handled = true;
                break;
            case Keys.F2:
                if (node is RecordingNode)
                {
                    RenameRecordingNode(node.Id);
                    e.Handled = true;
                }
                break;
            case Keys.Enter:
                OnEditSelectedClick(sender, EventArgs.Empty);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The menu is rebuilt from scratch on each open so its items match the current selection,
    /// recording target and undo state. While recording, playback or a deferred result is active,
    /// the menu is cancelled and a status message shown instead.
    /// </summary>
    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        var items = NodeContextMenu.Items;
        items.Clear();
        if (!CanStartOperation())
        {
            e.Cancel = true;
            SetStatusText(UiStrings.EJ());
            return;
        }

        var selected = GetSelectedNode();
        string? selectedId = selected?.Id;
        // The canvas and the list share this menu; SourceControl tells them apart, and only the
        // canvas supplies a drop position for new nodes.
        bool onCanvas = NodeContextMenu.SourceControl == Canvas;
        NodePosition? position = onCanvas ? Canvas.ContextMenuPosition() : null;

        if (selected != null)
        {
            BuildNodeMenuItems(selected);
            items.Add(new ToolStripSeparator());
            // With a selection, items are inserted before or after the selected node.
            items.Add(CreateInsertMenuItem(UiStrings.Ej(), true, selectedId));
            items.Add(CreateInsertMenuItem(UiStrings.EK(), false, selectedId));
        }
        else if (onCanvas)
        {
            // With nothing selected on the canvas, the insert is anchored at the clicked canvas
            // position.
            items.Add(CreateInsertMenuItem(UiStrings.Ek(), false, null, position));
        }
        else
        {
            // With nothing selected in the list, the insert has no anchor, and its label depends
            // on whether the macro is empty.
            items.Add(CreateInsertMenuItem(CurrentMacro().IsEmpty ? UiStrings.cX() : UiStrings.EL(), false, null));
        }

        var target = recordingTarget;
        // A cancel-recording item is added only when a target is armed and it is not the selected
        // node.
        if (target != null && (selected == null || target.NodeId != selected.Id))
        {
            items.Add(new ToolStripSeparator());
            items.Add(CreateActionMenuItem(UiStrings.El() + DescribeRecordingTarget(target), CancelRecording, UiStrings.EM()));
        }

        if (selected != null)
        {
            items.Add(new ToolStripSeparator());
            items.Add(CreateActionMenuItem(UiStrings.Em(), () => DeleteNode(selected.Id), UiStrings.EN()));
        }

        if (onCanvas)
        {
            items.Add(new ToolStripSeparator());
            // Set-as-start is offered only when the selected node is not already the start node;
            // it runs through ExecuteEdit, so it becomes an undoable step.
            if (selected != null && CurrentMacro().Start != selected.Id)
                items.Add(CreateActionMenuItem(UiStrings.En(), () => ExecuteEdit(UiStrings.En(), graph => graph.SetStart(selected.Id))));
            var arrange = CreateActionMenuItem(UiStrings.EO(), AutoArrangeNodes);
            // Auto-arrange is disabled until at least one node has a canvas position.
            arrange.Enabled = CurrentMacro().Nodes.Any(node => node.Position != null);
            items.Add(arrange);
            items.Add(CreateActionMenuItem(UiStrings.Eo(), Canvas.FitToView, UiStrings.EP()));
        }

        items.Add(new ToolStripSeparator());
        string? undoLabel = Editor.UndoLabel;
        string? redoLabel = Editor.RedoLabel;
        // Undo and redo labels include the name of the step they would reverse and are disabled
        // when there is no such step.
        var undo = CreateActionMenuItem(undoLabel == null ? UiStrings.cx() : UiStrings.Ep() + undoLabel,
            () => OnUndoClick(this, EventArgs.Empty), UiStrings.EQ());
        undo.Enabled = undoLabel != null;
        items.Add(undo);
        var redo = CreateActionMenuItem(redoLabel == null ? UiStrings.ER() : UiStrings.Eq() + redoLabel,
            () => OnRedoClick(this, EventArgs.Empty), UiStrings.Er());
        redo.Enabled = redoLabel != null;
        items.Add(redo);
        items.Add(new ToolStripSeparator());
        items.Add(CreateActionMenuItem(UiStrings.ES(), ShowSettingsDialog));
        e.Cancel = false;
    }

    /// <summary>
    /// The first item of each kind is bold and matches the key handled in OnListKeyDown: F2 renames
    /// recording nodes, and Enter edits the selection. Nodes that are neither recordings nor checks
    /// only get the delay item.
    /// </summary>
    private void BuildNodeMenuItems(MacroNode node)
    {
        string id = node.Id;
        var items = NodeContextMenu.Items;
        if (node is RecordingNode)
        {
            items.Add(CreateActionMenuItem(UiStrings.Es(), () => RenameRecordingNode(id), UiStrings.ET(), true));
            items.Add(CreateActionMenuItem(UiStrings.Et(), () => EditDelay(id)));
            var target = recordingTarget;
            // For a recording node that is already the armed Replace target, the record item
            // becomes a cancel item; otherwise it arms a Replace recording on that node.
            items.Add(target != null && target.Placement == RecordingPlacement.Replace && target.NodeId == id
                ? CreateActionMenuItem(UiStrings.Eu(), CancelRecording, UiStrings.EM())
                : CreateActionMenuItem(UiStrings.EU(), () => StartRecording(RecordingTarget.Replace(id))));
            return;
        }
        if (node is ImageCheckNode or IpCheckNode or AdvancedImageCheckNode)
        {
            items.Add(CreateActionMenuItem(UiStrings.EV(), () => EditCheckNode(id), UiStrings.Ev(), true));
            items.Add(CreateActionMenuItem(UiStrings.Et(), () => EditDelay(id)));
            return;
        }
        items.Add(CreateActionMenuItem(UiStrings.Et(), () => EditDelay(id)));
    }

    /// <summary>
    /// Builds a submenu with one entry per insertable node kind, each closing over the same
    /// EditContext; a separator follows the recording entry to set it apart from the check kinds.
    /// </summary>
    private ToolStripMenuItem CreateInsertMenuItem(string text, bool before, string? anchorId, NodePosition? position = null)
    {
        var menuItem = new ToolStripMenuItem(text);
        var context = new EditContext(before, anchorId, position);
        foreach (var kind in GetInsertableItems())
        {
            menuItem.DropDownItems.Add(CreateActionMenuItem(ItemFormatter.GetSubtitle(kind), () => RunMenuAction(kind, context)));
            if (kind == ItemRef.Recording)
                menuItem.DropDownItems.Add(new ToolStripSeparator());
        }
        return menuItem;
    }

    private void RunMenuAction(ItemRef kind, EditContext context)
    {
        switch (kind)
        {
            case ItemRef.Recording:
                // Before is used only when there is an anchor; otherwise the target is After, and
                // its anchor may be null, which DescribeRecordingTarget reports with its own text.
                StartRecording(context.Before && context.AnchorId != null
                    ? RecordingTarget.Before(context.AnchorId)
                    : RecordingTarget.After(context.AnchorId), context.Position);
                break;
            case ItemRef.ImageCheck:
                InsertImageCheck(context);
                break;
            case ItemRef.IpCheck:
                InsertIpCheck(context);
                break;
            case ItemRef.AdvancedImageCheck:
                InsertAdvancedImageCheck(context);
                break;
        }
    }

    private void OnInsertMenuClick(object? sender, EventArgs e)
    {
        RunMenuAction(ItemRef.Recording, CreateEditContext());
    }

    private ToolStripMenuItem CreateActionMenuItem(string text, Action action, string? shortcut = null, bool bold = false)
    {
        var menuItem = new ToolStripMenuItem(text);
        menuItem.Click += (_, _) => action();
        if (shortcut != null)
            menuItem.ShortcutKeyDisplayString = shortcut;
        if (bold)
            menuItem.Font = boldMenuFont ??= new Font(menuItem.Font, FontStyle.Bold);
        return menuItem;
    }

    /// <summary>
    /// Only arms a target; the recorder is started later through ToggleRecording. ReportBlockedEdit
    /// stops it when an edit is not allowed. A Replace target keeps the existing node's place, so
    /// any drop position is discarded.
    /// </summary>
    private void StartRecording(RecordingTarget target, NodePosition? position = null)
    {
        if (ReportBlockedEdit()) return;
        recordingTarget = target;
        PendingPosition = target.Placement == RecordingPlacement.Replace ? null : position;
        RefreshNodeList();
        SelectNode(target.NodeId);
        UpdateControlStates();
        SetStatusText(DescribeRecordingTarget(target) + UiStrings.EW());
    }

    private void CancelRecording()
    {
        if (recordingTarget == null) return;
        // The selection is read before the refresh and restored after it, so cancelling does not
        // move the selection.
        string? selectedId = GetSelectedNode()?.Id;
        recordingTarget = null;
        PendingPosition = null;
        RefreshNodeList();
        SelectNode(selectedId);
        UpdateControlStates();
        SetStatusText(UiStrings.Ew());
    }

    private string DescribeRecordingTarget(RecordingTarget target)
    {
        // A target node that no longer exists, or a null node id, falls back to a generic title.
        string title = CurrentMacro().Find(target.NodeId)?.Title ?? UiStrings.EX();
        return target.Placement switch
        {
            RecordingPlacement.Before => UiStrings.Ey() + title + UiStrings.EY(),
            RecordingPlacement.Replace => UiStrings.Ex() + title + UiStrings.EY(),
            _ => target.NodeId == null ? UiStrings.EZ() : UiStrings.Ez() + title + UiStrings.EY(),
        };
    }

    private MacroGraph CurrentMacro() => Editor.Macro;

    // ------------------------------------------------------------ lifetime

    public MainForm() : this(LaunchOptions.Empty())
    {
    }

    /// <summary>
    /// The theme and font are set before InitializeComponent, and CaptureScaleBase runs last, once
    /// the designer layout, footer layout and chosen interface layout are in place.
    /// </summary>
    internal MainForm(LaunchOptions options)
    {
        launchOptions = options ?? throw new ArgumentNullException(UiStrings.eA());
        ThemeManager.Apply(ResolveTheme());
        Font = FontSettings.GetCurrentFont();
        InitializeComponent();
        // The icon is set only when the embedded resource is found; a missing stream leaves the
        // default icon.
        using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream(UiStrings.ea()))
        {
            if (stream != null)
                Icon = new Icon(stream);
        }
        foreach (ToolStrip strip in new ToolStrip[] { MainMenu, statusStrip, NodeContextMenu, EditorContextMenu })
            strip.Font = FontSettings.GetCurrentFont();
        LayoutOptionsPanel();
        if (ProcessElevation.IsElevated())
            Text += UiStrings.eB();
        PopulateModes();
        SelectCaptureMode(Settings.MouseMode);
        PlaybackOptionCheckBox.Checked = Settings.UseScanCodes;
        // A stored attempt count of zero or less means unlimited. The counter then shows 3, and
        // any stored value is clamped into the counter's range.
        unlimitedRecoveryCheckBox.Checked = Settings.RecoveryMaxAttempts <= 0;
        RecoveryAttemptsNumeric.Value = Math.Clamp((decimal)(Settings.RecoveryMaxAttempts > 0 ? Settings.RecoveryMaxAttempts : 3),
            RecoveryAttemptsNumeric.Minimum, RecoveryAttemptsNumeric.Maximum);
        RefreshRecoveryList();
        UpdateRecoveryLabel();
        macroPlayer.Finished += InvokePlaybackResult;
        hotkeyManager.HotkeyPressed += OnHotkeyPressed;
        Editor.WhyLocked = GetLockReason;
        Editor.Changed += OnRecordingChanged;
        WireContextMenuEvents();
        WireCanvasEvents();
        BuildFileMenu();
        SubscribeResizeHandlers();
        WireToolbarEvents();
        SubscribeThemeChanges();
        InitializeVpn();
        // F6 and F7 are the global hotkeys registered in OnLoad, so they are left out of
        // recordings.
        Recorder.IgnoredVirtualKeys.Add((ushort)Keys.F6);
        Recorder.IgnoredVirtualKeys.Add((ushort)Keys.F7);
        ApplyLayout(Settings.Layout);
        RefreshVpnPanel();
        RefreshFileLabel();
        CaptureScaleBase();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reading Handle forces the list's native window to be created before hotkeys and
        // monitoring start.
        _ = EventList.Handle;
        // Both hotkeys use no modifier keys, and each registration is tried on its own. The status
        // message names only the hotkeys that failed.
        bool recordRegistered = hotkeyManager.TryRegister(HotkeyAction.ToggleRecording, Keys.F6, 0u);
        bool playRegistered = hotkeyManager.TryRegister(HotkeyAction.TogglePlayback, Keys.F7, 0u);
        if (recordRegistered & playRegistered)
        {
            SetStatusText(UiStrings.eb());
        }
        else
        {
            var failed = new List<string>();
            if (!recordRegistered) failed.Add(UiStrings.eC());
            if (!playRegistered) failed.Add(UiStrings.ec());
            SetStatusText(UiStrings.eD() + string.Join(UiStrings.ed(), failed) + UiStrings.eE());
        }
        StartIpMonitoring();
        ApplyLaunchOptions();
    }

    /// <summary>--fichier opens that macro at start, as OpenMacroFile opens a chosen file.</summary>
    private void ApplyLaunchOptions()
    {
        if (string.IsNullOrWhiteSpace(launchOptions.FilePath)) return;
        try
        {
            var path = Path.GetFullPath(launchOptions.FilePath);
            var graph = MacroGraph.Load(path);
            SetCurrentFile(path);
            LoadMacroGraph(graph);
            ShowUnresolvedMacros();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, UiStrings.OpenFailedTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>The capture-mode selector lists the MouseCaptureMode values in their order.</summary>
    private void PopulateModes() =>
        CaptureModeCombo.Items.AddRange(new object[] { UiStrings.CaptureModeAbsolute(), UiStrings.CaptureModeRawRelative() });

    private void SelectCaptureMode(MouseCaptureMode mode) => CaptureModeCombo.SelectedIndex = (int)mode;

    private MouseCaptureMode SelectedCaptureMode() => (MouseCaptureMode)Math.Max(CaptureModeCombo.SelectedIndex, 0);

    /// <summary>Stores every control's designed padding and margin for ScaleControlPadding.</summary>
    private void RecordPadding(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            paddingByControl[control] = (control.Padding, control.Margin);
            RecordPadding(control);
        }
    }

    /// <summary>Shows the current status text again, so the Epuree footer is measured anew.</summary>
    private void RefreshStatusArea() => SetStatusText(statusLabel.Text ?? string.Empty);

    /// <summary>Open menus would catch the recorded input, so they close before recording starts.</summary>
    private void PrepareRecording() => CloseDropDowns();

    /// <summary>Runs the action on the UI thread; events raised off it (VPN engine) come through here.</summary>
    private void InvokeOnUi(Delegate action)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
    }

    /// <summary>The node kinds the insert menus and templates offer, recording first.</summary>
    private static IEnumerable<ItemRef> GetInsertableItems() =>
        new[] { ItemRef.Recording, ItemRef.ImageCheck, ItemRef.AdvancedImageCheck, ItemRef.IpCheck };

    // ----------------------------------------------------------- persistence

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Recording and playback are stopped before the close is judged, so they stay stopped even
        // when the close is then cancelled.
        if (Recorder.IsRecording)
            Recorder.Stop();
        macroPlayer.Stop();
        // During a Windows shutdown the close is never blocked; otherwise CanExitSafely may cancel
        // it, and nothing is saved then.
        if (e.CloseReason != CloseReason.WindowsShutDown && !CanExitSafely())
        {
            e.Cancel = true;
            SetStatusText(UiStrings.ee());
            BindVpnState();
            return;
        }
        // The mouse mode, scan-code option and recovery attempt count are stored only when the
        // close goes ahead.
        Settings.MouseMode = SelectedCaptureMode();
        Settings.UseScanCodes = PlaybackOptionCheckBox.Checked;
        Settings.RecoveryMaxAttempts = GetRecoveryAttempts();
        Settings.Save();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Unhooks every event this form subscribed to before disposing the owned objects. The handler
    /// on the static SystemEvents.UserPreferenceChanged would otherwise keep a reference to the
    /// form.
    /// </summary>
    private void ReleaseResources()
    {
        macroPlayer.Finished -= InvokePlaybackResult;
        macroPlayer.IpCheckFinished -= OnIpCheckFinished;
        hotkeyManager.HotkeyPressed -= OnHotkeyPressed;
        clockTimer.Dispose();
        if (vpnEngine != null)
            vpnEngine.Changed -= OnVpnChanged;
        Editor.Changed -= OnRecordingChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        macroPlayer.Dispose();
        Recorder.Dispose();
        hotkeyManager.Dispose();
        NodeContextMenu.Dispose();
        EditorContextMenu.Dispose();
        FloatingPanel?.Close();
        boldMenuFont?.Dispose();
        boldListFont?.Dispose();
    }

    // ----------------------------------------------------- runtime dispatch

    private void OnHotkeyPressed(object? sender, HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.ToggleRecording: ToggleRecording(); break;
            case HotkeyAction.TogglePlayback: TogglePlayback(); break;
        }
    }

    /// <summary>
    /// True only when nothing is recording, playing, starting playback or holding a deferred
    /// result; the context menu uses it to decide whether to open.
    /// </summary>
    private bool CanStartOperation() =>
        !Recorder.IsRecording && !macroPlayer.IsPlaying && !IsStartingPlayback && !IsResultDeferred;

    /// <summary>
    /// Reading Handle creates the window handle if it does not exist yet; a disabled window counts
    /// as inactive, as does a hidden one.
    /// </summary>
    private bool IsHandleInactive => !Visible || !NativeMethods.IsWindowEnabled(Handle);

    /// <summary>
    /// Reasons that block starting a new recording; recording or playback already running is
    /// handled by ToggleRecording itself.
    /// </summary>
    private string? GetBlockedReason()
    {
        if (IsStartingPlayback) return UiStrings.eF();
        if (IsResultDeferred) return UiStrings.ef();
        if (IsHandleInactive) return UiStrings.eG();
        return null;
    }

    /// <summary>
    /// Given to Editor as WhyLocked; a deferred result takes priority over playback, and playback
    /// over recording.
    /// </summary>
    private string? GetLockReason()
    {
        if (IsResultDeferred) return UiStrings.ef();
        if (macroPlayer.IsPlaying || IsPlaybackPending) return UiStrings.eg();
        if (Recorder.IsRecording) return UiStrings.eH();
        return null;
    }

    /// <summary>
    /// One hotkey serves both start and stop: while playing it is refused, while recording it
    /// finishes, and otherwise it starts after checking GetBlockedReason.
    /// </summary>
    private void ToggleRecording()
    {
        if (macroPlayer.IsPlaying)
        {
            SetStatusText(UiStrings.eh());
            return;
        }
        if (Recorder.IsRecording)
        {
            FinishRecording();
            return;
        }
        string? reason = GetBlockedReason();
        if (reason != null)
        {
            SetStatusText(UiStrings.eI() + reason + UiStrings.L());
            return;
        }
        PrepareRecording();
        StartRecordingSession();
    }

    private void StartRecordingSession()
    {
        // The capture mode is read from the selector at start time, so changes made between
        // recordings take effect on the next one.
        Recorder.MouseMode = SelectedCaptureMode();
        try
        {
            Recorder.Start();
        }
        catch (Win32Exception ex)
        {
            // If Recorder.Start throws a Win32Exception, the error is shown and the method returns
            // before the timer starts and control states are updated.
            MessageBox.Show(this, UiStrings.ei() + ex.Message, UiStrings.eJ(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        StatusTimer.Start();
        UpdateControlStates();
    }
}
