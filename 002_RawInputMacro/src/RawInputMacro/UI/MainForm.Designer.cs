/*
 * Designer part of the main window: creates the controls that MainForm's fields name, laid out at
 * 96 DPI for a 7x15 font (AutoScaleMode.Font rescales them to the current font), and wires their
 * events. The shared controls (file label, record, capture mode, play, repeat count, undo/redo,
 * settings, optionsPanel) start in the Console containers; ApplyLayout then moves
 * them into the Console header, the Atelier box or the Epuree boxes over the canvas.
 * Form children, docked in SortChildControls' order: the menu and the status strip, the Console
 * header (headerPanel), the activity bar (activityBar), the mode panels (modePanel: details,
 * options, VPN), the Console insert column (insertColumn), the node list (sidePanel) with its
 * splitter, and the canvas (Canvas) holding the five floating step boxes.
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
        StatusTimer = new System.Windows.Forms.Timer(components) { Interval = 200 };
        ResultTimer = new System.Windows.Forms.Timer(components) { Interval = 500 };
        hotkeyTimer = new System.Windows.Forms.Timer(components);
        SuspendLayout();

        MainMenu = new MenuStrip { Dock = DockStyle.Top };
        statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        statusStrip = new StatusStrip();
        statusStrip.Items.Add(statusLabel);

        // Console header: file label on the left, record/play in the middle, undo/redo/settings on the right.
        headerPanel = new ThemedPanel { Dock = DockStyle.Top, Height = 56 };
        headerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(8, 4, 8, 4) };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        headerLeftFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        headerCentreFlow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.None };
        headerRightFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        headerLayout.Controls.Add(headerLeftFlow, 0, 0);
        headerLayout.Controls.Add(headerCentreFlow, 1, 0);
        headerLayout.Controls.Add(headerRightFlow, 2, 0);
        headerPanel.Controls.Add(headerLayout);

        fileLabelButton = Add(new ActionButton { AutoSize = true }, headerLeftFlow);
        RecordButton = Add(new ActionButton { Size = new Size(150, 34) }, headerCentreFlow);
        CaptureModeCombo = Add(new SelectorControl { DropDownStyle = ComboBoxStyle.DropDownList }, headerCentreFlow);
        PlayButton = Add(new ActionButton { Size = new Size(130, 34) }, headerCentreFlow);
        repeatLabel = Add(new InfoLabel { AutoSize = true }, headerCentreFlow);
        RepeatNumeric = Add(new ThemedNumericUpDown { Width = 70, Maximum = 100000, Value = 1 }, headerCentreFlow);
        settingsButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.SettingsItem() }, headerRightFlow);
        RedoButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.RedoWord() }, headerRightFlow);
        UndoButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.UndoWord() }, headerRightFlow);

        // Activity bar: the three mode panels, the side panel, file buttons and, in Atelier, fit to view.
        activityBar = new ThemedPanel { Dock = DockStyle.Left, Width = 104 };
        activityFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(4) };
        activityBar.Controls.Add(activityFlow);
        detailsModeButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.DetailsMode() }, activityFlow);
        optionsModeButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.OptionsMode() }, activityFlow);
        vpnModeButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.VpnMode() }, activityFlow);
        sidePanelButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.SidePanelItem() }, activityFlow);
        scaleSlider = Add(new ScaleField { Size = new Size(92, 1) }, activityFlow);
        openFileButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.OpenMacro() }, activityFlow);
        saveFileButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.ControlsItem() }, activityFlow);
        fitToViewButton = Add(new ActionButton { Size = new Size(92, 32), Text = UiStrings.FitToViewItem() }, activityFlow);

        // Options panel: repeat delay, scan codes, recovery macro and its attempts (LayoutOptionsPanel
        // places the last row).
        optionsPanel = new Panel { Size = new Size(300, 196) };
        repeatDelayLabel = At(new InfoLabel { AutoSize = true, Text = UiStrings.RepeatDelayLabel() }, optionsPanel, 0, 12);
        RepeatIntervalNumeric = At(new ThemedNumericUpDown { Width = 100, Maximum = 3600000, Increment = 100 }, optionsPanel, 182, 10);
        PlaybackOptionCheckBox = At(new CheckInput { AutoSize = true, Text = UiStrings.ScanCodesOption() }, optionsPanel, 0, 42);
        recoveryMacroLabel = At(new InfoLabel { AutoSize = true, Text = UiStrings.RecoveryMacroLabel() }, optionsPanel, 0, 72);
        RecoveryMacroCombo = At(new SelectorControl { Width = 174, DropDownStyle = ComboBoxStyle.DropDownList }, optionsPanel, 0, 92);
        BrowseRecoveryButton = At(new ActionButton { Size = new Size(100, 26), Text = UiStrings.Browse() }, optionsPanel, 182, 91);
        attemptsLabel = At(new InfoLabel { AutoSize = true, Text = UiStrings.AttemptsLabel() }, optionsPanel, 0, 124);
        RecoveryAttemptsNumeric = At(new ThemedNumericUpDown { Width = 60, Minimum = 1, Maximum = 99 }, optionsPanel, 110, 122);
        unlimitedRecoveryCheckBox = At(new CheckInput { AutoSize = true, Text = UiStrings.UnlimitedOption() }, optionsPanel, 176, 124);
        RecoveryStatusLabel = At(new InfoLabel { AutoSize = true }, optionsPanel, 0, 156);

        // Mode panels: details of the selected node, the options panel (Atelier) and the VPN panel.
        modePanel = new ThemedPanel { Dock = DockStyle.Left, Width = 340 };
        detailsPanel = new Panel { Dock = DockStyle.Fill };
        optionsModePanel = new Panel { Dock = DockStyle.Fill };
        vpnPanel = new VpnPanel { Dock = DockStyle.Fill };
        modePanel.Controls.AddRange(new Control[] { detailsPanel, optionsModePanel, vpnPanel });
        selectedStepTitle = At(new InfoLabel { AutoSize = true, Text = UiStrings.SelectedStepTitle() }, detailsPanel, 14, 14);
        selectedStepDetails = At(new ThemedTextBox { Multiline = true, ReadOnly = true, Size = new Size(310, 240), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }, detailsPanel, 14, 62);
        playbackOptionsTitle = At(new InfoLabel { AutoSize = true, Text = UiStrings.PlaybackOptionsTitle() }, optionsModePanel, 14, 14);

        // Console column: insert buttons tinted with their node colours, delete, then the options panel.
        insertColumn = new ThemedPanel { Dock = DockStyle.Left, Width = 328 };
        insertFlow = At(new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Size = new Size(300, 300) }, insertColumn, 14, 14);
        insertTitle = Add(new InfoLabel { AutoSize = true, Text = UiStrings.InsertTitle() }, insertFlow);
        InsertRecordingButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.Recording) }, insertFlow);
        InsertImageCheckButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.ImageCheck) }, insertFlow);
        InsertAdvancedImageCheckButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.AdvancedImageCheck) }, insertFlow);
        InsertIpCheckButton = Add(new ActionButton { Size = new Size(220, 34), Text = ItemFormatter.GetSubtitle(ItemRef.IpCheck) }, insertFlow);
        DeleteButton = Add(new ActionButton { Size = new Size(220, 34), Text = UiStrings.DeleteItem() }, insertFlow);
        insertColumn.Controls.Add(optionsPanel);

        // Side panel: the node list, resized by the splitter.
        sidePanel = new ThemedPanel { Dock = DockStyle.Left, Width = 300 };
        EventList = new ThemedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        EventList.Columns.Add(UiStrings.ColumnNumber(), 36);
        EventList.Columns.Add(UiStrings.ColumnDelay(), 70);
        EventList.Columns.Add(UiStrings.ColumnKind(), 90);
        EventList.Columns.Add(UiStrings.ColumnStep(), 200);
        stepsTitle = new InfoLabel { Dock = DockStyle.Top, Text = UiStrings.StepsTitle() };
        sidePanel.Controls.Add(EventList);
        sidePanel.Controls.Add(stepsTitle);
        mainSplitter = new Splitter { Dock = DockStyle.Left, Width = 4 };

        // Canvas with its floating boxes: Atelier actions (top right), Epuree file label (top left),
        // Epuree actions (top centre), compact options (bottom left) and status (bottom centre).
        Canvas = new GraphCanvas { Dock = DockStyle.Fill };
        atelierActionsBox = Box(FlowDirection.LeftToRight);
        epureeFileBox = Box(FlowDirection.LeftToRight);
        epureeActionsBox = Box(FlowDirection.LeftToRight);
        epureeOptionsBox = Box(FlowDirection.TopDown);
        epureeStatusBox = Box(FlowDirection.LeftToRight);
        thirdScaleField = Add(new ScaleField { Size = new Size(1, 28) }, atelierActionsBox);
        firstScaleField = Add(new ScaleField { Size = new Size(1, 28) }, epureeActionsBox);
        secondScaleField = Add(new ScaleField { Size = new Size(1, 28) }, epureeActionsBox);
        epureeSidePanelButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.SidePanelItem() }, epureeActionsBox);
        epureeVpnButton = Add(new ActionButton { AutoSize = true, Text = UiStrings.VpnMode() }, epureeActionsBox);
        actionPanelButton = Add(new ActionButton { Size = new Size(32, 28) }, epureeOptionsBox);
        epureeStatusLabel = Add(new InfoLabel { AutoEllipsis = true }, epureeStatusBox);

        // Controls no layout shows.
        copyActionButton = new(); pasteActionButton = new(); renameActionButton = new(); moveActionButton = new();
        exportActionButton = new(); importActionButton = new(); zoomInActionButton = new(); zoomOutActionButton = new();
        resetActionButton = new(); spareActionButton = new(); loadActionButton = new(); saveButton = new();
        retryDelayNumberField = new(); minimizedToggle = new();

        base.Controls.AddRange(new Control[] { Canvas, mainSplitter, sidePanel, insertColumn, modePanel, activityBar, headerPanel, MainMenu, statusStrip });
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
            Canvas.Controls.Add(box);
            return box;
        }
    }

    /// <summary>Connects the buttons, list, combos and timers to their handlers in the other MainForm files.</summary>
    private void WireToolbarEvents()
    {
        RecordButton.Click += OnRecordClicked;
        PlayButton.Click += OnPlayClicked;
        UndoButton.Click += OnUndoClick;
        RedoButton.Click += OnRedoClick;
        InsertRecordingButton.Click += OnInsertMenuClick;
        InsertImageCheckButton.Click += OnInsertImageCheckClick;
        InsertAdvancedImageCheckButton.Click += OnInsertAdvancedImageCheckClick;
        InsertIpCheckButton.Click += OnInsertIpCheckClick;
        DeleteButton.Click += OnDeleteClick;
        fileLabelButton.Click += OnFileLabelClick;
        settingsButton.Click += OnSettingsMenuClick;
        openFileButton.Click += OpenMacroFile;
        saveFileButton.Click += SaveMacroFile;
        fitToViewButton.Click += (_, _) => Canvas.FitToView();
        detailsModeButton.Click += OnDetailsModeClick;
        optionsModeButton.Click += OnOptionsModeClick;
        vpnModeButton.Click += OnVpnModeClick;
        epureeVpnButton.Click += OnVpnModeClick;
        sidePanelButton.Click += OnSidePanelToggle;
        epureeSidePanelButton.Click += OnSidePanelToggle;
        actionPanelButton.Click += OnCompactToggle;
        EventList.SelectedIndexChanged += OnSelectionChanged;
        EventList.ItemActivate += OnEditSelectedClick;
        RecoveryMacroCombo.SelectedIndexChanged += OnRecoveryMacroSelected;
        BrowseRecoveryButton.Click += OnBrowseRecoveryClicked;
        unlimitedRecoveryCheckBox.CheckedChanged += OnRecoveryToggled;
        StatusTimer.Tick += UpdateStatusText;
    }
}
