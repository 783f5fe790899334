/*
 * Designer part of the main window: creates the controls that MainForm's fields name, laid out at
 * 96 DPI for a 7x15 font (AutoScaleMode.Font rescales them to the current font), and wires their
 * events. The shared controls (file label, record, capture mode, play, repeat count, undo/redo,
 * settings, the options panel topPanel) start in the Console containers; ApplyLayout then moves
 * them into the Console header, the Atelier box or the Epuree boxes over the canvas.
 * Form children, docked in SortChildControls' order: the menu and the status strip, the Console
 * header (extraToggle), the activity bar (loopToggle), the mode panels (startToggle: details,
 * options, VPN), the Console insert column (itemToggle), the node list (snapToggle) with its
 * splitter, and the canvas (PlaybackGuard) holding the five floating step boxes.
 */
using System.ComponentModel;
using App;
using App.Theming.Controls;
using Localization;

namespace RawInputMacro.UI;

public partial class MainForm
{
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseResources();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        ToolTips = new ToolTip(components);
        PlaybackTimer = new System.Windows.Forms.Timer(components) { Interval = 200 };
        ResultTimer = new System.Windows.Forms.Timer(components) { Interval = 500 };
        hotkeyTimer = new System.Windows.Forms.Timer(components);
        SuspendLayout();

        MainMenu = new MenuStrip { Dock = DockStyle.Top };
        statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        statusStrip = new StatusStrip();
        statusStrip.Items.Add(statusLabel);

        // Console header: file label on the left, record/play in the middle, undo/redo/settings on the right.
        extraToggle = new ThemedPanel { Dock = DockStyle.Top, Height = 56 };
        mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(8, 4, 8, 4) };
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        toolbarFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        sidebarFlow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.None };
        footerFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        mainLayout.Controls.Add(toolbarFlow, 0, 0);
        mainLayout.Controls.Add(sidebarFlow, 1, 0);
        mainLayout.Controls.Add(footerFlow, 2, 0);
        extraToggle.Controls.Add(mainLayout);

        headerColorSwatch = Add(new ActionButton { AutoSize = true }, toolbarFlow);
        RecordButton = Add(new ActionButton { Size = new Size(150, 34) }, sidebarFlow);
        PlaybackControl = Add(new SelectorControl { DropDownStyle = ComboBoxStyle.DropDownList }, sidebarFlow);
        PlayButton = Add(new ActionButton { Size = new Size(130, 34) }, sidebarFlow);
        primaryActionButton = Add(new InfoLabel { AutoSize = true }, sidebarFlow);
        DelayNumeric = Add(new ThemedNumericUpDown { Width = 70, Maximum = 100000, Value = 1 }, sidebarFlow);
        hoverColorSwatch = Add(new ActionButton { AutoSize = true, Text = UiStrings.SettingsItem() }, footerFlow);
        RedoButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.RedoWord() }, footerFlow);
        UndoButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.UndoWord() }, footerFlow);

        // Activity bar: the three mode panels, the side panel, file buttons and, in Atelier, fit to view.
        loopToggle = new ThemedPanel { Dock = DockStyle.Left, Width = 104 };
        rightFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4) };
        loopToggle.Controls.Add(rightFlow);
        focusSwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.DetailsMode() }, rightFlow);
        selectionSwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.OptionsMode() }, rightFlow);
        gridLineSwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.VpnMode() }, rightFlow);
        disabledSwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.SidePanelItem() }, rightFlow);
        scaleSlider = Add(new ScaleField { Size = new Size(92, 1) }, rightFlow);
        emptySwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.OpenMacro() }, rightFlow);
        accentSecondarySwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.ControlsItem() }, rightFlow);
        panelSwatch = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.FitToViewItem() }, rightFlow);

        // Options panel: repeat delay, scan codes, recovery macro and its attempts (LayoutFooterControls places the last row).
        topPanel = new Panel { Size = new Size(300, 196) };
        saveActionButton = At(new InfoLabel { AutoSize = true, Text = UiStrings.RepeatDelayLabel() }, topPanel, 0, 12);
        RepeatIntervalNumeric = At(new ThemedNumericUpDown { Width = 100, Maximum = 3600000, Increment = 100 }, topPanel, 182, 10);
        PlaybackOptionCheckBox = At(new CheckInput { AutoSize = true, Text = UiStrings.ScanCodesOption() }, topPanel, 0, 42);
        playActionButton = At(new InfoLabel { AutoSize = true, Text = UiStrings.RecoveryMacroLabel() }, topPanel, 0, 72);
        RecoveryMacroCombo = At(new SelectorControl { Width = 174, DropDownStyle = ComboBoxStyle.DropDownList }, topPanel, 0, 92);
        MacroFolderButton = At(new ActionButton { Size = new Size(100, 26), Text = UiStrings.Browse() }, topPanel, 182, 91);
        deleteActionButton = At(new InfoLabel { AutoSize = true, Text = UiStrings.AttemptsLabel() }, topPanel, 0, 124);
        RepeatCountNumeric = At(new ThemedNumericUpDown { Width = 60, Minimum = 1, Maximum = 99 }, topPanel, 110, 122);
        unlimitedRecoveryCheckBox = At(new CheckInput { AutoSize = true, Text = UiStrings.UnlimitedOption() }, topPanel, 176, 124);
        RecoveryStatusLabel = At(new InfoLabel { AutoSize = true }, topPanel, 0, 156);

        // Mode panels: details of the selected node, the options panel (Atelier) and the VPN panel.
        startToggle = new ThemedPanel { Dock = DockStyle.Left, Width = 340 };
        bottomPanel = new Panel { Dock = DockStyle.Fill };
        splitPanel = new Panel { Dock = DockStyle.Fill };
        gridControl = new VpnPanel { Dock = DockStyle.Fill };
        startToggle.Controls.AddRange(new Control[] { bottomPanel, splitPanel, gridControl });
        bottomAnchorButton = At(new InfoLabel { AutoSize = true, Text = UiStrings.SelectedStepTitle() }, bottomPanel, 14, 14);
        topAnchor = At(new ThemedTextBox { Multiline = true, ReadOnly = true, Size = new Size(310, 240), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }, bottomPanel, 14, 62);
        undoActionButton = At(new InfoLabel { AutoSize = true, Text = UiStrings.PlaybackOptionsTitle() }, splitPanel, 14, 14);

        // Console column: insert buttons tinted with their node colours, delete, then the options panel.
        itemToggle = new ThemedPanel { Dock = DockStyle.Left, Width = 328 };
        statusFlow = At(new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Size = new Size(300, 300) }, itemToggle, 14, 14);
        recordActionButton = Add(new InfoLabel { AutoSize = true, Text = UiStrings.InsertTitle() }, statusFlow);
        CutButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.Recording) }, statusFlow);
        CopyButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.ImageCheck) }, statusFlow);
        DeleteButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.AdvancedImageCheck) }, statusFlow);
        PasteButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.IpCheck) }, statusFlow);
        ClearTargetButton = Add(new ActionButton { Size = new Size(220, 34), Text = UiStrings.DeleteItem() }, statusFlow);
        itemToggle.Controls.Add(topPanel);

        // Side panel: the node list, resized by the splitter.
        snapToggle = new ThemedPanel { Dock = DockStyle.Left, Width = 300 };
        EventList = new ThemedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        EventList.Columns.Add(UiStrings.ColumnNumber(), 36);
        EventList.Columns.Add(UiStrings.ColumnDelay(), 70);
        EventList.Columns.Add(UiStrings.ColumnKind(), 90);
        EventList.Columns.Add(UiStrings.ColumnStep(), 200);
        redoActionButton = new InfoLabel { Dock = DockStyle.Top, Text = UiStrings.StepsTitle() };
        snapToggle.Controls.Add(EventList);
        snapToggle.Controls.Add(redoActionButton);
        mainSplitter = new Splitter { Dock = DockStyle.Left, Width = 4 };

        // Canvas with its floating boxes: Atelier actions (top right), Epuree file label (top left),
        // Epuree actions (top centre), compact options (bottom left) and status (bottom centre).
        PlaybackGuard = new GraphCanvas { Dock = DockStyle.Fill };
        firstStepBox = Box(FlowDirection.LeftToRight);
        thirdStepBox = Box(FlowDirection.LeftToRight);
        secondStepBox = Box(FlowDirection.LeftToRight);
        fourthStepBox = Box(FlowDirection.TopDown);
        fifthStepBox = Box(FlowDirection.LeftToRight);
        thirdScaleField = Add(new ScaleField { Size = new Size(1, 28) }, firstStepBox);
        firstScaleField = Add(new ScaleField { Size = new Size(1, 28) }, secondStepBox);
        secondScaleField = Add(new ScaleField { Size = new Size(1, 28) }, secondStepBox);
        shadowColorSwatch = Add(new ActionButton { AutoSize = true, Text = UiStrings.SidePanelItem() }, secondStepBox);
        statusSwatch = Add(new ActionButton { AutoSize = true, Text = UiStrings.VpnMode() }, secondStepBox);
        mutedBorderSwatch = Add(new ActionButton { Size = new Size(32, 28) }, fourthStepBox);
        displayControl = Add(new InfoLabel { AutoEllipsis = true }, fifthStepBox);

        // Controls no layout shows.
        copyActionButton = new(); pasteActionButton = new(); renameActionButton = new(); moveActionButton = new();
        exportActionButton = new(); importActionButton = new(); zoomInActionButton = new(); zoomOutActionButton = new();
        resetActionButton = new(); spareActionButton = new(); loadActionButton = new(); saveButton = new();
        retryDelayNumberField = new(); minimizedToggle = new();

        base.Controls.AddRange(new Control[] { PlaybackGuard, mainSplitter, snapToggle, itemToggle, startToggle, loopToggle, extraToggle, MainMenu, statusStrip });
        MainMenuStrip = MainMenu;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Size = FontSettings.DefaultWindowSize;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        Text = UiStrings.AppTitle();
        ResumeLayout(false);
        PerformLayout();

        static T Add<T>(T control, Control parent) where T : Control
        {
            parent.Controls.Add(control);
            return control;
        }

        static T At<T>(T control, Control parent, int x, int y) where T : Control
        {
            control.Location = new Point(x, y);
            return Add(control, parent);
        }

        ThemedFlowPanel Box(FlowDirection direction)
        {
            var box = new ThemedFlowPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = direction, Padding = new Padding(6) };
            PlaybackGuard.Controls.Add(box);
            return box;
        }
    }

    /// <summary>Connects the buttons, list, combos and timers to their handlers in the other MainForm files.</summary>
    private void WireToolbarEvents()
    {
        RecordButton.Click += OnCancelClicked;
        PlayButton.Click += OnPlayClicked;
        UndoButton.Click += OnUndoClick;
        RedoButton.Click += OnRedoClick;
        CutButton.Click += OnInsertMenuClick;
        CopyButton.Click += OnInsertImageCheckClick;
        DeleteButton.Click += OnInsertAdvancedImageCheckClick;
        PasteButton.Click += OnInsertIpCheckClick;
        ClearTargetButton.Click += OnDeleteClick;
        headerColorSwatch.Click += OnFileLabelClick;
        hoverColorSwatch.Click += OnSettingsMenuClick;
        emptySwatch.Click += OpenMacroFile;
        accentSecondarySwatch.Click += SaveMacroFile;
        panelSwatch.Click += (_, _) => PlaybackGuard.FitToView();
        focusSwatch.Click += OnModeOneClick;
        selectionSwatch.Click += OnModeTwoClick;
        gridLineSwatch.Click += OnModeThreeClick;
        statusSwatch.Click += OnModeThreeClick;
        disabledSwatch.Click += OnSidePanelToggle;
        shadowColorSwatch.Click += OnSidePanelToggle;
        mutedBorderSwatch.Click += OnCompactToggle;
        EventList.SelectedIndexChanged += OnSelectionChanged;
        EventList.ItemActivate += OnEditSelectedClick;
        RecoveryMacroCombo.SelectedIndexChanged += OnRecoveryMacroSelected;
        MacroFolderButton.Click += OnBrowseRecoveryClicked;
        unlimitedRecoveryCheckBox.CheckedChanged += OnRecoveryToggled;
        PlaybackTimer.Tick += UpdateStatusText;
    }
}
