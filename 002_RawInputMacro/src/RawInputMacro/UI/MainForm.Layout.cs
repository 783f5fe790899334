/*
 * Lays out the main window for the three interface layouts (Console, Atelier, Epuree) and keeps it
 * consistent as the user toggles drag modes, the side panel and the compact action panel.
 * ApplyLayout sets the layout state and calls ArrangePanels, which reparents the shared controls,
 * sets visibility and ends with ArrangeCanvasBoxes, which positions the floating step boxes over
 * the canvas. The fields isSidePanelOpen, isActionPanelExpanded and activeMode are shared by all
 * of these paths and hold the side panel, action panel and drag mode state. It also builds the
 * context menu and main menu, whose drop-downs are rebuilt each time they open, wires the canvas
 * node events, and checks VPN profile folders before macros with IP checks run.
 */
using App;
using App.Theming.Controls;
using Localization;
using RawInputMacro.Core;
using RawInputMacro.Vpn;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RawInputMacro.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns null when there is no problem, otherwise one message naming every IP check
        /// config folder that loads zero profiles; a platform problem is returned first and skips
        /// the folder scan.
        /// </summary>
        private string GetVpnConfigProblem(IEnumerable<MacroGraph> macros)
        {
            string platformProblem = VpnPlatform().PlatformProblem();
            if (platformProblem != null) return platformProblem;
            // checkedFolders compares case-insensitively, so "C:\Vpn" and "c:\vpn" are loaded and
            // reported only once even when many nodes point at them.
            List<string> emptyFolders = new(); HashSet<string> checkedFolders = new(StringComparer.OrdinalIgnoreCase);
            foreach (IpCheckNode node in macros.SelectMany(graph => graph.Nodes).OfType<IpCheckNode>())
            { string folder = VpnFolders.Resolve(VpnConfigRoot(), node.Check.ConfigFolder);
              // Add returns false for a folder already seen, so the && short-circuits and
              // VpnCatalog.Load is not called again for it.
              if (checkedFolders.Add(folder) && VpnCatalog.Load(folder).Item1.Count == 0) emptyFolders.Add(VpnFolders.Label(node.Check.ConfigFolder)); }
            return emptyFolders.Count == 0 ? null : UiStrings.VpnProfilesMissing() + string.Join(UiStrings.ListSeparator(), emptyFolders) + UiStrings.VpnProfilesFolderHint() + VpnConfigRoot();
        }

        private bool CanExitSafely()
        {
            // Short-circuit order: no engine or no elevation returns true without calling
            // Shutdown; only an elevated process with an engine lets Shutdown's result decide
            // whether exiting may go ahead.
            return vpnEngine == null || !ProcessElevation.IsElevated() || vpnEngine.Shutdown(Settings.VpnDisconnectOnExit);
        }

        private void BindVpnState()
        {
            // isVpnStatusBound acts as a once-only guard here: the Changed handler is attached at
            // most once, marshals to the UI thread through InvokeOnUi, and the current status is
            // shown right away rather than waiting for the first change.
            if (vpnEngine == null || isVpnStatusBound) return; isVpnStatusBound = true; vpnEngine.Changed += (sender, e) => InvokeOnUi((MethodInvoker)delegate { ShowVpnStatus(vpnEngine); }); ShowVpnStatus(vpnEngine);
        }

        private static void TryDeleteFile(string path)
        {
            // Only IO and access errors are swallowed; any other exception still propagates, and a
            // null path returns before File.Delete is reached.
            if (path == null) return; try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The side panel's open state is kept in isSidePanelOpen, which ToggleSidePanel flips
        /// and UpdateSidePanel reads.
        /// </summary>
        internal bool IsSidePanelOpen => isSidePanelOpen;

        internal void ApplyLayout(InterfaceLayout layout)
        {
            // Atelier starts in Vertical mode and the other layouts in Default; clearing
            // isActionPanelExpanded collapses the action panel, which in Epuree hides optionsPanel
            // until it is expanded again.
            currentLayout = layout; activeMode = layout == InterfaceLayout.Atelier ? DragMode.Vertical : DragMode.Default; isActionPanelExpanded = false; ArrangePanels(); UpdateControlStates();
        }

        private void ArrangePanels()
        {
            // isArrangingPanels stays true for the whole rearrangement and is reset in the finally
            // block even if a step throws; form and canvas layout are suspended so the many reparent and
            // visibility changes cause one layout pass.
            isArrangingPanels = true; SuspendLayout(); Canvas.SuspendLayout();
            try
            {
                bool isConsole = currentLayout == InterfaceLayout.Console;
                bool isAtelier = currentLayout == InterfaceLayout.Atelier;
                bool isEpuree = currentLayout == InterfaceLayout.Epuree;
                if (isConsole)
                {
                    MoveControlsInto(headerLeftFlow, fileLabelButton);
                    MoveControlsInto(headerCentreFlow, RecordButton, CaptureModeCombo, PlayButton, repeatLabel, RepeatNumeric);
                    MoveControlsInto(headerRightFlow, settingsButton, RedoButton, UndoButton);
                    repeatLabel.Text = UiStrings.ConsolePrimaryAction();
                    // insertColumn becomes optionsPanel's parent and optionsPanel is positioned at
                    // DPI-scaled (14, 330) inside it, then the next line assigns the location
                    // again through ScalePoint.
                    PlaceInContainer(optionsPanel, insertColumn, new Point(14, 330));
                    optionsPanel.Location = ScalePoint(14, 330);
                }
                else if (isAtelier)
                {
                    // Argument order becomes child order, because MoveControlsInto sets each
                    // control's index to its position in the list.
                    MoveControlsInto(atelierActionsBox, RecordButton, CaptureModeCombo, PlayButton, thirdScaleField, repeatLabel, RepeatNumeric, UndoButton, RedoButton);
                    repeatLabel.Text = UiStrings.PrimaryAction();
                    PlaceInContainer(optionsPanel, optionsModePanel, new Point(14, 44));
                }
                else
                {
                    MoveControlsInto(epureeFileBox, fileLabelButton);
                    MoveControlsInto(epureeActionsBox, RecordButton, CaptureModeCombo, PlayButton, repeatLabel, RepeatNumeric, firstScaleField, UndoButton, RedoButton, secondScaleField, epureeSidePanelButton, epureeVpnButton, settingsButton);
                    repeatLabel.Text = UiStrings.PrimaryAction();
                    MoveControlsInto(epureeOptionsBox, actionPanelButton, optionsPanel);
                }
                // Shortcut hints appear only in Epuree; assigning null clears a hint left over
                // from an earlier Epuree layout.
                RecordButton.ShortcutHint = isEpuree ? UiStrings.RecordShortcut() : null;
                PlayButton.ShortcutHint = isEpuree ? UiStrings.PlayShortcut() : null;
                settingsButton.Compact = isEpuree;
                // 170 and 210 are logical widths; ScaleToDpi converts them for the form's current
                // DPI.
                CaptureModeCombo.Width = DpiExtensions.ScaleToDpi(this, isEpuree ? 170 : 210);
                headerPanel.Visible = isConsole; MainMenu.Visible = isAtelier; activityBar.Visible = !isEpuree; optionsModeButton.Visible = isAtelier;
                // The VPN mode buttons follow IsVpnModeAvailable rather than the layout, so they
                // can appear in any layout.
                vpnModeButton.Visible = IsVpnModeAvailable(); epureeVpnButton.Visible = IsVpnModeAvailable(); fitToViewButton.Visible = isAtelier; insertColumn.Visible = isConsole; atelierActionsBox.Visible = isAtelier; epureeFileBox.Visible = isEpuree;
                epureeActionsBox.Visible = isEpuree; epureeOptionsBox.Visible = isEpuree; epureeStatusBox.Visible = isEpuree; statusStrip.Visible = !isEpuree;
                Canvas.ShowsSidebar = !isConsole; Canvas.ShowsStatus = !isEpuree;
                // Mode visibility, side panel and action buttons are refreshed after the layout
                // flags are set because each reads currentLayout and the visibility set above.
                UpdateModeVisibility(); UpdateSidePanel(); UpdateActionButtons();
                // Runs only in Console and only after the flows are filled, since FitMinimumSize
                // reads their PreferredSize.
                if (isConsole) FitMinimumSize();
                SortChildControls();
            }
            finally { Canvas.ResumeLayout(true); ResumeLayout(true); isArrangingPanels = false; }
            // ArrangeCanvasBoxes runs after ResumeLayout because it reads the canvas client size and
            // the step box sizes, which are only final once layout has been performed.
            ArrangeCanvasBoxes(); Canvas.Invalidate();
        }

        /// <summary>
        /// Moves each control into container in argument order, reparenting only when the parent
        /// differs, so calling it again with the same list just re-asserts order and spacing.
        /// </summary>
        private void MoveControlsInto(Control container, params Control[] controls)
        {
            for (int index = 0; index < controls.Length; index++)
            {
                Control control = controls[index];
                if (!ReferenceEquals(control.Parent, container)) { control.Parent?.Controls.Remove(control); container.Controls.Add(control); }
                container.Controls.SetChildIndex(control, index);
                // In a top-down flow controls anchor Left so they hug the left edge; in a
                // horizontal flow Anchor None centers them vertically. ScaleField gets a fixed
                // 2-pixel side margin, every other control an even DPI-scaled 3-pixel margin.
                if (container is FlowLayoutPanel flow) { control.Anchor = flow.FlowDirection == FlowDirection.TopDown ? AnchorStyles.Left : AnchorStyles.None; control.Margin = control is ScaleField ? new Padding(2, 0, 2, 0) : new Padding(DpiExtensions.ScaleToDpi(this, 3)); }
            }
        }

        /// <summary>
        /// Unlike MoveControlsInto, this uses absolute placement: anchor top-left, no margin, and a
        /// location scaled by the container's DPI rather than the form's.
        /// </summary>
        private static void PlaceInContainer(Control control, Control container, Point location)
        {
            if (!ReferenceEquals(control.Parent, container)) { control.Parent?.Controls.Remove(control); container.Controls.Add(control); }
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left; control.Margin = Padding.Empty; control.Location = new Point(DpiExtensions.ScaleToDpi(container, location.X), DpiExtensions.ScaleToDpi(container, location.Y));
        }

        private void UpdateModeVisibility()
        {
            // No mode is shown in Default; in Epuree only Both counts, so Horizontal or Vertical
            // there hides modePanel and the mode button highlights while still setting the panel
            // visibility below.
            bool showsMode = activeMode != DragMode.Default && (currentLayout != InterfaceLayout.Epuree || activeMode == DragMode.Both);
            modePanel.Visible = showsMode; detailsPanel.Visible = activeMode == DragMode.Horizontal; optionsModePanel.Visible = activeMode == DragMode.Vertical; vpnPanel.Visible = activeMode == DragMode.Both;
            detailsModeButton.Active = showsMode && activeMode == DragMode.Horizontal; optionsModeButton.Active = showsMode && activeMode == DragMode.Vertical; vpnModeButton.Active = showsMode && activeMode == DragMode.Both; epureeVpnButton.Active = showsMode && activeMode == DragMode.Both;
            // The grid is refreshed only when it is actually visible.
            if (showsMode && activeMode == DragMode.Both) RepaintVpnPanel();
        }

        private void UpdateSidePanel()
        {
            // The width is fitted before the panel becomes visible so it does not first appear at
            // a stale size.
            if (isSidePanelOpen) FitSidePanelWidth();
            sidePanel.Visible = isSidePanelOpen; mainSplitter.Visible = isSidePanelOpen; sidePanelButton.Active = isSidePanelOpen; epureeSidePanelButton.Active = isSidePanelOpen; SortChildControls();
            // Items are refreshed only while the panel is open, which keeps a closed panel from
            // doing list work.
            if (isSidePanelOpen) EventList.RefreshItems();
        }

        /// <summary>
        /// Computes the side panel width from the space left after the visible toggles and splitter
        /// plus a DPI-scaled 380 reserved for the canvas, clamped between a scaled 300 and that
        /// space. With scaled constants of 300 and 380, a client width 1200 and used width 400 give
        /// available 420: a current width 500 shrinks to 420 and 350 stays. If available drops to
        /// 200, the upper bound becomes 300 and the panel is held at 300. Math.Max keeps the upper
        /// bound at least the lower one, so Clamp never gets min greater than max.
        /// </summary>
        private void FitSidePanelWidth()
        {
            int usedWidth = (activityBar.Visible ? activityBar.Width : 0) + (modePanel.Visible ? modePanel.Width : 0) + (insertColumn.Visible ? insertColumn.Width : 0) + mainSplitter.Width;
            int available = base.ClientSize.Width - usedWidth - DpiExtensions.ScaleToDpi(this, 380);
            int width = Math.Clamp(sidePanel.Width, DpiExtensions.ScaleToDpi(this, 300), Math.Max(DpiExtensions.ScaleToDpi(this, 300), available));
            if (width != sidePanel.Width) sidePanel.Width = width;
        }

        private void SortChildControls()
        {
            // Index 0 is the front of the z-order, and WinForms docks children from the highest
            // index down, so this array fixes both which control overlaps which and the order in
            // which docked edges are taken.
            Control[] order = new Control[] { Canvas, mainSplitter, sidePanel, insertColumn, modePanel, activityBar, headerPanel, MainMenu, statusStrip };
            for (int index = 0; index < order.Length; index++)
            {
                // The index is changed only when it differs, so repeated calls do not trigger
                // extra layout.
                if (base.Controls.GetChildIndex(order[index]) != index) base.Controls.SetChildIndex(order[index], index);
            }
        }

        /// <summary>
        /// Skipped while minimized because the client area is then tiny and the clamp would force
        /// the panel back to its minimum, losing the user's width.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (isSidePanelOpen && WindowState != FormWindowState.Minimized) FitSidePanelWidth(); }

        private void UpdateActionButtons()
        {
            // Outside Epuree optionsPanel is always visible; in Epuree it shows only when the action
            // panel is expanded (isActionPanelExpanded true).
            optionsPanel.Visible = currentLayout != InterfaceLayout.Epuree || isActionPanelExpanded;
            actionPanelButton.Kind = isActionPanelExpanded ? ButtonKind.Collapse : ButtonKind.Expand;
            actionPanelButton.Active = isActionPanelExpanded;
        }

        /// <summary>
        /// Grows MinimumSize so the Console columns fit: the sidebar plus twice the wider of the
        /// toolbar and footer flows, so both outer columns get equal room, plus padding, a scaled
        /// 24, and the window frame taken as Width minus ClientSize.Width. For example, flows of
        /// 300, 120 and 150 give 300 + 150 × 2 = 600 before padding and frame.
        /// </summary>
        private void FitMinimumSize()
        {
            int sideWidth = Math.Max(headerLeftFlow.PreferredSize.Width, headerRightFlow.PreferredSize.Width);
            int width = headerCentreFlow.PreferredSize.Width + sideWidth * 2 + headerLayout.Padding.Horizontal + DpiExtensions.ScaleToDpi(this, 24) + (base.Width - base.ClientSize.Width);
            int height = headerPanel.Height + optionsPanel.Bottom + DpiExtensions.ScaleToDpi(this, 12) + statusStrip.Height + (base.Height - base.ClientSize.Height);
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // Each dimension never falls below the current MinimumSize and never exceeds the
            // screen's working area, so the minimum only grows but can never make the window
            // larger than the screen.
            Size minimum = new(Math.Min(Math.Max(MinimumSize.Width, width), workingArea.Width), Math.Min(Math.Max(MinimumSize.Height, height), workingArea.Height));
            if (minimum != MinimumSize) MinimumSize = minimum;
        }

        /// <summary>
        /// Positions the repeat count, recovery toggle and status label on DPI-scaled rows, keeping
        /// each control to the right of its neighbour with a scaled 6-pixel gap.
        /// </summary>
        private void LayoutOptionsPanel()
        {
            float rowScale = ScaleFactor.Height;
            float widthScale = ScaleFactor.Width;
            int gap = DpiExtensions.ScaleToDpi(this, 6);

            int repeatTop = ScaleRow(122, rowScale);
            // The repeat numeric sits at 110 scaled by the width factor, but is pushed right if
            // attemptsLabel would overlap it.
            RecoveryAttemptsNumeric.Location = new Point(Math.Max((int)Math.Round(110f * widthScale), attemptsLabel.Right + gap), repeatTop);

            int statusTop = ScaleRow(156, rowScale);
            RecoveryStatusLabel.Top = statusTop;

            int panelHeight = ScaleRow(196, rowScale);
            optionsPanel.Height = panelHeight;

            // At a width factor of 1.5 the preferred toggle left is 264, unless the numeric plus
            // gap ends further right.
            int toggleLeft = Math.Max((int)Math.Round(176f * widthScale), RecoveryAttemptsNumeric.Right + gap);
            // The toggle stays on the numeric's row only if it fits fully inside optionsPanel's client
            // width; otherwise it wraps below.
            if (toggleLeft + unlimitedRecoveryCheckBox.Width <= optionsPanel.ClientSize.Width)
            {
                int toggleTop = ScaleRow(124, rowScale);
                unlimitedRecoveryCheckBox.Location = new Point(toggleLeft, toggleTop);
                return;
            }

            // When wrapped, the toggle starts under the numeric; if it then reaches within a
            // scaled 4 pixels of the status label, the label and panel are both pushed down by
            // that overlap so nothing is hidden.
            unlimitedRecoveryCheckBox.Location = new Point(RecoveryAttemptsNumeric.Left, RecoveryAttemptsNumeric.Bottom + DpiExtensions.ScaleToDpi(this, 4));
            int overlap = unlimitedRecoveryCheckBox.Bottom - RecoveryStatusLabel.Top + DpiExtensions.ScaleToDpi(this, 4);
            if (overlap > 0)
            {
                RecoveryStatusLabel.Top += overlap;
                optionsPanel.Height = optionsPanel.Height + overlap;
            }
        }

        private static int ScaleRow(int row, float scale) => (int)Math.Round(row * scale);

        private Point ScalePoint(int x, int y) => new((int)Math.Round(x * ScaleFactor.Width), (int)Math.Round(y * ScaleFactor.Height));

        /// <summary>The Console header takes the height its three flows need.</summary>
        private void FitHeaderHeight() => headerPanel.Height = headerCentreFlow.PreferredSize.Height + headerCentreFlow.Margin.Vertical + headerLayout.Padding.Vertical;

        private void ArrangeSidebar() { if (isSidePanelOpen) FitSidePanelWidth(); }

        // The step boxes are placed once ArrangePanels has finished (isArrangingPanels is set while
        // it runs).
        private void OnCanvasResize(object sender, EventArgs e) { if (!isArrangingPanels) ArrangeCanvasBoxes(); }

        private void OnCanvasBoxSizeChanged(object sender, EventArgs e) => OnCanvasResize(sender, e);

        private void ToggleMode(DragMode mode)
        {
            // Clicking the active mode returns to Default, clicking another switches to it: with
            // Vertical active, Vertical gives Default and Both gives Both. ArrangeCanvasBoxes runs
            // after layout resumes because the canvas size may change.
            activeMode = activeMode == mode ? DragMode.Default : mode; SuspendLayout(); UpdateModeVisibility(); ResumeLayout(true); ArrangeCanvasBoxes();
        }

        internal void ToggleSidePanel()
        {
            // HighlightSelectedItem runs only when the panel has just opened, after layout has
            // sized its list.
            isSidePanelOpen = !isSidePanelOpen; SuspendLayout(); UpdateSidePanel(); ResumeLayout(true); ArrangeCanvasBoxes(); if (isSidePanelOpen) HighlightSelectedItem();
        }

        private void OnDetailsModeClick(object sender, EventArgs e)
        {
            ToggleMode(DragMode.Horizontal);
        }

        private void OnOptionsModeClick(object sender, EventArgs e)
        {
            ToggleMode(DragMode.Vertical);
        }

        private void OnVpnModeClick(object sender, EventArgs e)
        {
            ToggleMode(DragMode.Both);
        }

        private void OnSidePanelToggle(object sender, EventArgs e)
        {
            ToggleSidePanel();
        }

        private void OnCompactToggle(object sender, EventArgs e)
        {
            // Flips between expanded and collapsed actions; only the canvas layout is suspended,
            // then the footer boxes are repositioned for the new sizes.
            isActionPanelExpanded = !isActionPanelExpanded; Canvas.SuspendLayout(); UpdateActionButtons(); Canvas.ResumeLayout(true); ArrangeCanvasBoxes();
        }

        private void SubscribeResizeHandlers()
        {
            Canvas.Resize += OnCanvasResize;
            // Each step box raises SizeChanged whenever its content changes size, so the handler
            // runs after the flows re-measure rather than only on window resize.
            foreach (ThemedFlowPanel panel in new ThemedFlowPanel[5] { atelierActionsBox, epureeActionsBox, epureeFileBox, epureeOptionsBox, epureeStatusBox })
                panel.SizeChanged += OnCanvasBoxSizeChanged;
        }

        /// <summary>
        /// Places the floating step boxes inside the canvas with a DPI-scaled 12-pixel margin. The
        /// maximum width is the canvas width minus both margins, but never below a scaled 120, and
        /// a maximum height of 0 leaves height unlimited.
        /// </summary>
        private void ArrangeCanvasBoxes()
        {
            int margin = DpiExtensions.ScaleToDpi(this, 12);
            int width = Canvas.ClientSize.Width;
            int height = Canvas.ClientSize.Height;
            Size maximum = new(Math.Max(DpiExtensions.ScaleToDpi(this, 120), width - margin * 2), 0);
            if (atelierActionsBox.Visible)
            {
                SetMaximumSize(atelierActionsBox, maximum);
                // atelierActionsBox sits at the top-right, but Math.Max keeps it from moving left of
                // the margin on a narrow canvas.
                atelierActionsBox.Location = new Point(Math.Max(margin, width - atelierActionsBox.Width - margin), margin);
            }
            // The remaining boxes exist only in the Epuree layout.
            if (currentLayout != InterfaceLayout.Epuree) return;
            epureeFileBox.Location = new Point(margin, margin);
            SetMaximumSize(epureeActionsBox, maximum);
            // epureeActionsBox is centered but kept right of epureeFileBox. With width 1000, margin
            // 12, epureeFileBox.Right 200 and box width 700: centered left 150 loses to 212, and
            // 212 + 700 = 912 still fits within 988.
            int left = Math.Max((width - epureeActionsBox.Width) / 2, epureeFileBox.Right + margin);
            int top = margin;
            // If the box would cross the right margin, it wraps to the left edge below
            // epureeFileBox with a scaled 8-pixel gap.
            if (left + epureeActionsBox.Width > width - margin) { left = margin; top = epureeFileBox.Bottom + DpiExtensions.ScaleToDpi(this, 8); }
            epureeActionsBox.Location = new Point(left, top);
            // epureeOptionsBox is anchored to the bottom-left, but never moves above
            // epureeActionsBox's bottom plus the margin.
            epureeOptionsBox.Location = new Point(margin, Math.Max(epureeActionsBox.Bottom + margin, height - epureeOptionsBox.Height - margin));
            int footerLeft = epureeOptionsBox.Right + margin;
            // The footer area stops short of the right edge by a scaled 170 or 150, depending on
            // whether the canvas shows its sidebar, plus 24.
            int footerRight = width - DpiExtensions.ScaleToDpi(this, (Canvas.ShowsSidebar ? 170 : 150) + 24);
            int footerWidth = Math.Max(DpiExtensions.ScaleToDpi(this, 120), footerRight - footerLeft);
            Size textSize = TextRenderer.MeasureText(epureeStatusLabel.Text, epureeStatusLabel.Font);
            // The display label is sized to its measured text plus 2 pixels, but capped to the
            // footer width minus the box padding so long text cannot widen the box past its area.
            Size displaySize = new(Math.Min(textSize.Width + 2, footerWidth - epureeStatusBox.Padding.Horizontal), textSize.Height);
            if (epureeStatusLabel.Size != displaySize) epureeStatusLabel.Size = displaySize;
            // epureeStatusBox is centered in the footer area and pinned to the bottom margin; when
            // the box is wider than the area, the offset is 0 and it starts at footerLeft.
            epureeStatusBox.Location = new Point(footerLeft + Math.Max(0, (footerWidth - epureeStatusBox.Width) / 2), height - epureeStatusBox.Height - margin);
        }

        private static void SetMaximumSize(Control control, Size size)
        {
            if (control.MaximumSize != size) control.MaximumSize = size;
        }

        internal ContextMenuStrip CommandMenu => EditorContextMenu;

        /// <summary>
        /// The same menu is used as the right-click menu, as the drop-down of the header file
        /// label, and as the File menu in BuildMainMenu, so these items and their enabled state are
        /// shared.
        /// </summary>
        private void BuildFileMenu()
        {
            newMenuItem = new ToolStripMenuItem(UiStrings.NewMacro(), null, OnNewMacroClicked);
            openMenuItem = new ToolStripMenuItem(UiStrings.OpenMacro(), null, OpenMacroFile) { ShortcutKeyDisplayString = UiStrings.OpenShortcut() };
            saveMenuItem = new ToolStripMenuItem(UiStrings.ControlsItem(), null, SaveMacroFile) { ShortcutKeyDisplayString = UiStrings.ControlsShortcut() };
            playMenuItem = new ToolStripMenuItem(UiStrings.StartMacro(), null, OnPlayClicked);
            EditorContextMenu.Items.Add(newMenuItem);
            EditorContextMenu.Items.Add(openMenuItem);
            EditorContextMenu.Items.Add(saveMenuItem);
            EditorContextMenu.Items.Add(new ToolStripSeparator());
            EditorContextMenu.Items.Add(playMenuItem);
            EditorContextMenu.Items.Add(new ToolStripSeparator());
            EditorContextMenu.Items.Add(new ToolStripMenuItem(UiStrings.SettingsItem(), null, OnSettingsMenuClick));
            EditorContextMenu.Opening += OnContextMenuOpening;
            BuildMainMenu();
        }

        private void UpdateMenuState()
        {
            // Opening a macro needs only canStart; new, save and start also need the current
            // macro to have nodes.
            bool canStart = CanStartOperation(); bool hasNodes = !this.CurrentMacro().IsEmpty;
            newMenuItem.Enabled = canStart && hasNodes;
            openMenuItem.Enabled = canStart;
            saveMenuItem.Enabled = canStart && hasNodes;
            playMenuItem.Enabled = canStart && hasNodes;
        }

        private void OnFileLabelClick(object sender, EventArgs e)
        {
            // Opens the shared menu just below the file label, offset by a scaled 2 pixels.
            EditorContextMenu.Show(fileLabelButton, new Point(0, fileLabelButton.Height + DpiExtensions.ScaleToDpi(this, 2)));
        }

        private void BuildMainMenu()
        {
            ToolStripMenuItem fileMenu = new(UiStrings.FileMenu()) { DropDown = EditorContextMenu };
            ToolStripMenuItem editMenu = new(UiStrings.EditMenu());
            // A placeholder item gives each menu a drop-down so DropDownOpening fires; the
            // handlers then replace it with items built from current state on every open.
            editMenu.DropDownItems.Add(new ToolStripMenuItem(UiStrings.LoadingItem()));
            editMenu.DropDownOpening += (sender, e) => PopulateEditMenu(editMenu);
            ToolStripMenuItem templatesMenu = new(UiStrings.TemplatesMenu());
            templatesMenu.DropDownItems.Add(new ToolStripMenuItem(UiStrings.LoadingItem()));
            templatesMenu.DropDownOpening += (sender, e) => PopulateTemplateMenu(templatesMenu);
            ToolStripMenuItem viewMenu = new(UiStrings.ViewMenu());
            viewMenu.DropDownItems.Add(new ToolStripMenuItem(UiStrings.LoadingItem()));
            viewMenu.DropDownOpening += (sender, e) => PopulateLayoutMenu(viewMenu);
            menuFileLabel = new ToolStripLabel(UiStrings.NoFile()) { Alignment = ToolStripItemAlignment.Right };
            MainMenu.Items.Add(fileMenu);
            MainMenu.Items.Add(editMenu);
            MainMenu.Items.Add(templatesMenu);
            MainMenu.Items.Add(viewMenu);
            MainMenu.Items.Add(menuFileLabel);
        }

        private void PopulateEditMenu(ToolStripMenuItem menu)
        {
            menu.DropDownItems.Clear();
            bool canStart = CanStartOperation();
            string undoLabel = Editor.UndoLabel;
            string redoLabel = Editor.RedoLabel;

            // A null label means there is no entry; the item then shows the nothing-to-undo text
            // and is disabled.
            ToolStripMenuItem undoItem = CreateActionMenuItem(undoLabel == null ? UiStrings.NothingToUndo() : UiStrings.UndoPrefix() + undoLabel, () => UndoOrRedo(true), UiStrings.UndoShortcut(), false);
            undoItem.Enabled = canStart && undoLabel != null;
            ToolStripMenuItem redoItem = CreateActionMenuItem(redoLabel == null ? UiStrings.NothingToRedo() : UiStrings.RedoPrefix() + redoLabel, () => UndoOrRedo(false), UiStrings.RedoShortcut(), false);
            redoItem.Enabled = canStart && redoLabel != null;
            menu.DropDownItems.Add(undoItem);
            menu.DropDownItems.Add(redoItem);
            menu.DropDownItems.Add(new ToolStripSeparator());

            // nodeId is captured when the menu opens, so the actions target the node selected at
            // that moment even if the selection later changes.
            MacroNode selected = GetSelectedNode(); string nodeId = selected?.Id;
            // Recordings get a rename action, every other node an edit action; the pattern in the
            // next line enables it only for the four node types it handles.
            ToolStripMenuItem editItem = selected is RecordingNode ? CreateActionMenuItem(UiStrings.RenameRecording(), () => RenameRecordingNode(nodeId), UiStrings.RenameShortcut(), false) : CreateActionMenuItem(UiStrings.EditNode(), () => EditCheckNode(nodeId), UiStrings.EditShortcut(), false);
            editItem.Enabled = canStart && selected is RecordingNode or ImageCheckNode or IpCheckNode or AdvancedImageCheckNode;
            ToolStripMenuItem startItem = CreateActionMenuItem(UiStrings.SetAsStart(), () => OnStartNodeChosen(nodeId), null, false);
            startItem.Enabled = canStart && selected != null;
            ToolStripMenuItem deleteItem = CreateActionMenuItem(UiStrings.DeleteItem(), () => DeleteNode(nodeId), UiStrings.DeleteShortcut(), false);
            deleteItem.Enabled = canStart && selected != null;
            menu.DropDownItems.Add(editItem);
            menu.DropDownItems.Add(startItem);
            menu.DropDownItems.Add(deleteItem);
        }

        private void PopulateTemplateMenu(ToolStripMenuItem menu)
        {
            menu.DropDownItems.Clear();
            bool canStart = CanStartOperation();
            foreach (ItemRef template in GetTemplates())
            { ToolStripMenuItem item = CreateActionMenuItem(ItemFormatter.GetSubtitle(template), () => ApplyTemplate(template), template == default(ItemRef) ? UiStrings.RecordShortcut() : null, false);
              // The default ItemRef entry gets the record shortcut and is followed by a separator,
              // dividing it from the other templates.
              item.Enabled = canStart; menu.DropDownItems.Add(item); if (template == default(ItemRef)) menu.DropDownItems.Add(new ToolStripSeparator()); }
        }

        private void PopulateLayoutMenu(ToolStripMenuItem menu)
        {
            menu.DropDownItems.Clear();
            // One entry per InterfaceLayout value, with the current layout checked, so a new enum
            // value appears here automatically.
            foreach (InterfaceLayout layout in Enum.GetValues<InterfaceLayout>())
            { ToolStripMenuItem item = CreateActionMenuItem(GetLayoutName(layout), () => ChangeInterfaceLayout(layout), null, false); item.Checked = currentLayout == layout; menu.DropDownItems.Add(item); }
            menu.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem sidePanelItem = CreateActionMenuItem(UiStrings.SidePanelItem(), ToggleSidePanel, null, false); sidePanelItem.Checked = isSidePanelOpen; menu.DropDownItems.Add(sidePanelItem);
            menu.DropDownItems.Add(CreateActionMenuItem(UiStrings.FitToViewItem(), Canvas.FitToView, UiStrings.FitToViewShortcut(), false));
            // The VPN check is enabled only when the current macro contains at least one IP check
            // node.
            ToolStripMenuItem vpnItem = CreateActionMenuItem(UiStrings.CheckVpnItem(), CheckVpnProfiles, null, false); vpnItem.Enabled = CanStartOperation() && this.CurrentMacro().Nodes.Any(node => node is IpCheckNode);
            menu.DropDownItems.Add(vpnItem);
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(CreateActionMenuItem(UiStrings.SettingsItem(), ShowSettingsDialog, null, false));
        }

        internal static string GetLayoutName(InterfaceLayout layout)
        {
            // Any value other than Atelier or Epuree, including Console, gets the Console name.
            return layout == InterfaceLayout.Atelier ? UiStrings.AtelierLayout() : layout == InterfaceLayout.Epuree ? UiStrings.EpureeLayout() : UiStrings.ConsoleLayout();
        }

        private void RefreshFileLabel()
        {
            // Labels show only the file name; the full path goes in the tooltip below.
            string fileName = CurrentFilePath == null ? UiStrings.NoFile() : Path.GetFileName(CurrentFilePath);
            fileLabelButton.Text = fileName; menuFileLabel.Text = fileName; ToolTips.SetToolTip(fileLabelButton, CurrentFilePath == null ? UiStrings.NoFileTooltip() : CurrentFilePath + UiStrings.FileTooltipSuffix());
        }

        private void WireCanvasEvents()
        {
            Canvas.ContextMenuStrip = NodeContextMenu;
            Canvas.AttachTraceRecorder(TraceRecorder);
            // SetHandler is overloaded by delegate type, so each call below binds a different
            // canvas callback; the start handler is shared with the Edit menu's set-as-start item.
            Canvas.SetHandler(SelectNode);
            Canvas.SetActivateHandler(OnNodeActivated);
            Canvas.SetHandler(OnCanvasKeyDown);
            Canvas.SetHandler(OnNodesMoved);
            Canvas.SetHandler(OnNodesLinked);
            Canvas.SetHandler(OnNodeUnlinked);
            Canvas.SetStartHandler(OnStartNodeChosen);
            Canvas.SetHandler(OnCanvasContextRequested);
            // Each step the player reaches is forwarded to the trace recorder attached to the canvas
            // above.
            macroPlayer.StepReached += TraceRecorder.Record;
        }

        private void OnNodeActivated(string nodeId)
        {
            // Recordings open rename; any other result of Find, including a node with no match,
            // goes to EditCheckNode.
            if (CurrentMacro().Find(nodeId) is RecordingNode) RenameRecordingNode(nodeId); else EditCheckNode(nodeId);
        }

        private void OnCanvasKeyDown(string nodeId, Keys key)
        {
            // Keys other than these three are ignored; F2 renames only recordings, and Enter
            // behaves exactly like activating the node.
            switch (key)
            {
                case Keys.Delete:
                    DeleteNode(nodeId);
                    break;
                case Keys.F2:
                    if (CurrentMacro().Find(nodeId) is RecordingNode) RenameRecordingNode(nodeId);
                    break;
                case Keys.Enter:
                    OnNodeActivated(nodeId);
                    break;
            }
        }
    }
}
