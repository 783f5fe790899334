/*
 * Builds and runs a modal editor for an image check with two screen zones, each with a similarity
 * threshold, an expected presence, a label and a preview, plus a follow-up macro choice and a wait
 * timing. The constructor clones both zones, and Build then lays out fixed-position controls
 * before Populate copies the event's values into them. The capture, test and macro handlers change
 * only the clones and `_macroPath`, and they refresh the summaries and the OK button after each
 * change. Only OnConfirmClick copies the spinner, combo and text values into the clones and writes
 * everything back to the event.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using App;
using App.Theming.Controls;
using RawInputMacro.Capture;
using RawInputMacro.Core;
using RawInputMacro.Playback;
using UiStrings = Localization.UiStrings;
namespace RawInputMacro.UI;

/// <summary>
/// Dialog for building an advanced (If/Then/Else) image check: two captured
/// zones with match thresholds, what to do when each is reached, and a
/// timeout. Works on copies — the caller's event is only updated when the
/// user confirms with OK, so Cancel leaves it untouched.
/// </summary>
public sealed class AdvancedImageCheckDialog : Form
{
    /// <summary>
    /// The caller's event; only OnConfirmClick writes to it.
    /// </summary>
    private readonly AdvancedImageCheckEvent _check;
    /// <summary>
    /// Working copy of the event's BranchA; captures and spinner syncs change this copy, not the
    /// event's probe.
    /// </summary>
    private readonly ImageZoneProbe _branchA;
    /// <summary>
    /// Working copy of the event's BranchB, handled the same way as `_branchA`.
    /// </summary>
    private readonly ImageZoneProbe _branchB;
    /// <summary>
    /// Null when the setting is blank or whitespace, so the combo populator and the browse dialog
    /// get no folder to start from.
    /// </summary>
    private readonly string? _libraryFolder;      // configured macro library folder
    /// <summary>
    /// Owned by the dialog: UpdateZoneSummary disposes it before it decodes a new one, and Dispose
    /// frees the last one.
    /// </summary>
    private Bitmap? _previewA;                    // displayed thumbnail of _branchA
    private Bitmap? _previewB;                    // displayed thumbnail of _branchB

    // Branch B's three allowed destinations (see BranchBChoice).
    private readonly BranchBChoice _branchChoice;
    /// <summary>
    /// Shown in the linked-workspace label; when it is null, a placeholder string is shown in its
    /// place.
    /// </summary>
    private readonly string? _branchTarget;       // LinkedInWorkspace only

    private readonly GroupBox _groupA = new GroupPanel();   // branch A group
    private readonly Button _captureA = new ActionButton();
    private readonly Label _captureInfoA = new();
    private readonly PictureBox _pictureA = new();
    private readonly Label _confidenceLabelA = new();
    private readonly NumericUpDown _confidenceA = new ThemedNumericUpDown();
    private readonly Label _confidenceUnitA = new();
    private readonly Label _whenLabelA = new();
    private readonly ComboBox _availabilityA = new SelectorControl();
    private readonly Label _labelCaptionA = new();
    private readonly TextBox _labelA = new ThemedTextBox();
    private readonly Button _referenceA = new ActionButton();
    private readonly Label _referenceNoteA = new();
    /// <summary>
    /// Sits in group A at the same height as the macro row in group B, so the two groups line up.
    /// </summary>
    private readonly Label _fallbackNoteA = new();      // branch-A fallback note

    private readonly GroupBox _groupB = new GroupPanel();   // branch B group
    private readonly Button _captureB = new ActionButton();
    private readonly Label _captureInfoB = new();
    private readonly PictureBox _pictureB = new();
    private readonly Label _confidenceLabelB = new();
    private readonly NumericUpDown _confidenceB = new ThemedNumericUpDown();
    private readonly Label _confidenceUnitB = new();
    private readonly Label _whenLabelB = new();
    private readonly ComboBox _availabilityB = new SelectorControl();
    private readonly Label _labelCaptionB = new();
    private readonly TextBox _labelB = new ThemedTextBox();
    private readonly Button _referenceB = new ActionButton();
    private readonly Label _referenceNoteB = new();
    private readonly Label _macroLabel = new();
    /// <summary>
    /// Filled by RefreshMacroRow from the library folder; its selection sets `_macroPath`.
    /// </summary>
    private readonly ComboBox _macroCombo = new SelectorControl();   // Branch B's macro dropdown
    private readonly Button _macroBrowse = new ActionButton();       // Browse for the macro

    private readonly GroupBox _waitGroup = new GroupPanel();   // wait / timeout group
    private readonly Label _timeoutLabel = new();
    private readonly NumericUpDown _timeout = new ThemedNumericUpDown();
    private readonly Label _pollLabel = new();
    private readonly NumericUpDown _poll = new ThemedNumericUpDown();
    private readonly Label _waitSummary = new();
    private readonly Button _ok = new ActionButton { State = App.ButtonState.Primary };  // confirm
    private readonly Button _cancel = new ActionButton();     // cancel

    // Colours for the reference test result.
    private static Color MacroOk() => ThemeManager.GetTheme().Success;
    private static Color MacroWarn() => ThemeManager.GetTheme().Error;
    /// <summary>
    /// Set from the event, from the combo selection or from Browse; UpdateConfirmState uses it to
    /// gate OK when a macro is required.
    /// </summary>
    private string _macroPath = string.Empty;          // chosen branch-B macro path
    public AdvancedImageCheckDialog(
        AdvancedImageCheckEvent check,
        UserSettings settings,
        bool isNew,
        BranchBChoice branchChoice = BranchBChoice.MacroRequired,
        string? branchTarget = null)
    {
        // The font is set before Build so that AutoScaleMode.Font scales the layout from this
        // font.
        Font = FontSettings.GetCurrentFont();

        _check = check ?? throw new ArgumentNullException(nameof(check));
        ArgumentNullException.ThrowIfNull(settings);

        _branchChoice = branchChoice;
        _branchTarget = branchTarget;
        // The dialog edits clones, so a capture or test that is later cancelled leaves the event's
        // probes unchanged.
        _branchA = check.BranchA.Clone();
        _branchB = check.BranchB.Clone();
        _macroPath = check.SecondaryMacroPath;
        _libraryFolder = string.IsNullOrWhiteSpace(settings.MacroLibraryFolder)
            ? null
            : settings.MacroLibraryFolder;

        // Build must run first because Populate writes into the controls it configures.
        Build(isNew);
        Populate(check);
    }

    private void Build(bool isNew)
    {
        // Layout is held off until every control has been added and placed.
        SuspendLayout();

        ((System.ComponentModel.ISupportInitialize)_confidenceA).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_confidenceB).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_timeout).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_poll).BeginInit();

        // Both groups share one layout helper; the tab bases 0 and 10 give branch A indices 0–4
        // and branch B indices 10–14, ahead of the macro row (16, 17), the wait spinners (20, 21)
        // and the buttons (22, 23).
        BuildBranchGroup(_groupA, UiStrings.DlgAdvCheckGroupTrue(), UiStrings.DlgAdvCheckCapture(),
            _captureA, _captureInfoA, _pictureA, _confidenceLabelA, _confidenceA, _confidenceUnitA, _whenLabelA,
            _availabilityA, _labelCaptionA, _labelA, _referenceA, _referenceNoteA, tabIndexBase: 0);
        BuildBranchGroup(_groupB, UiStrings.DlgAdvCheckGroupFalse(), UiStrings.DlgAdvCheckCaptureB(),
            _captureB, _captureInfoB, _pictureB, _confidenceLabelB, _confidenceB, _confidenceUnitB, _whenLabelB,
            _availabilityB, _labelCaptionB, _labelB, _referenceB, _referenceNoteB, tabIndexBase: 10);

        _groupA.Location = new Point(12, 12);
        _groupB.Location = new Point(524, 12);

        _captureA.Click += OnCaptureBranchAClick;
        _captureB.Click += OnCaptureBranchBClick;
        _referenceA.Click += OnTestReferenceAClick;
        _referenceB.Click += OnTestReferenceBClick;

        _fallbackNoteA.Location = new Point(12, 350);
        _fallbackNoteA.Size = new Size(476, 44);
        _fallbackNoteA.ForeColor = ThemeManager.GetTheme().MutedText;
        _fallbackNoteA.Text = UiStrings.DlgAdvCheckNoteFallback();
        _groupA.Controls.Add(_fallbackNoteA);

        _macroLabel.AutoSize = true;
        _macroLabel.Location = new Point(12, 348);
        _macroLabel.Text = UiStrings.DlgAdvCheckMacro();

        _macroCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _macroCombo.Location = new Point(12, 368);
        _macroCombo.Size = new Size(370, 23);
        _macroCombo.TabIndex = 16;
        _macroCombo.SelectedIndexChanged += OnMacroSelectionChanged;

        _macroBrowse.Location = new Point(390, 367);
        _macroBrowse.Size = new Size(98, 25);
        _macroBrowse.TabIndex = 17;
        _macroBrowse.Text = UiStrings.Browse();
        _macroBrowse.Click += OnBrowseMacroClick;

        _groupB.Controls.Add(_macroLabel);
        _groupB.Controls.Add(_macroCombo);
        _groupB.Controls.Add(_macroBrowse);

        // In linked mode the combo and Browse button are hidden, and the label grows to two lines
        // to name the workspace target; OnConfirmClick then stores an empty macro path.
        if (_branchChoice == BranchBChoice.LinkedInWorkspace)
        {
            _macroCombo.Visible = false; _macroBrowse.Visible = false;
            _macroLabel.AutoSize = false; _macroLabel.Size = new Size(476, 44);
            _macroLabel.Text = UiStrings.DlgAdvCheckMacroLinked() + (_branchTarget ?? UiStrings.BranchBWhenNoWorkspaceChosen()) + UiStrings.DlgAdvCheckMacroLinkedEnd();
        }
        else if (_branchChoice == BranchBChoice.MacroOptional)
        {
            // In optional mode the combo also gets a "no macro" entry from RefreshMacroRow, and OK
            // no longer needs a path.
            _macroLabel.Text = UiStrings.DlgAdvCheckMacroOptional();
        }

        _waitGroup.Location = new Point(12, 428);
        _waitGroup.Size = new Size(1012, 96);
        _waitGroup.Text = UiStrings.DlgAdvCheckWaitGroup();

        _timeoutLabel.AutoSize = true;
        _timeoutLabel.Location = new Point(12, 26);
        _timeoutLabel.Text = UiStrings.DlgAdvCheckTimeout();
        _timeout.Location = new Point(240, 22);
        _timeout.Size = new Size(110, 23);
        _timeout.TabIndex = 20;
        // A timeout of 0 is allowed; UpdateWaitSummary then shows the "none set" text rather than
        // a sample count.
        _timeout.Minimum = 0;
        _timeout.Maximum = 600000;
        _timeout.Increment = 500;
        _timeout.ValueChanged += OnWaitValueChanged;

        _pollLabel.AutoSize = true;
        _pollLabel.Location = new Point(380, 26);
        _pollLabel.Text = UiStrings.DlgAdvCheckPollEvery();
        _poll.Location = new Point(560, 22);
        _poll.Size = new Size(110, 23);
        _poll.TabIndex = 21;
        // The minimum of 20 keeps the poll value above zero, which UpdateWaitSummary relies on
        // when it divides the timeout by it.
        _poll.Minimum = 20;
        _poll.Maximum = 60000;
        _poll.Increment = 100;
        _poll.ValueChanged += OnWaitValueChanged;

        _waitSummary.Location = new Point(12, 52);
        _waitSummary.Size = new Size(988, 32);
        _waitSummary.ForeColor = ThemeManager.GetTheme().MutedText;

        _waitGroup.Controls.Add(_timeoutLabel);
        _waitGroup.Controls.Add(_timeout);
        _waitGroup.Controls.Add(_pollLabel);
        _waitGroup.Controls.Add(_poll);
        _waitGroup.Controls.Add(_waitSummary);

        _ok.Location = new Point(800, 534);
        _ok.Size = new Size(110, 30);
        _ok.TabIndex = 22;
        _ok.Text = isNew ? UiStrings.DlgAdvCheckAdd() : UiStrings.Apply();
        _ok.Click += OnConfirmClick;

        _cancel.Location = new Point(914, 534);
        _cancel.Size = new Size(110, 30);
        _cancel.TabIndex = 23;
        _cancel.Text = UiStrings.Cancel();
        // Setting DialogResult on Cancel, and assigning it as CancelButton below, lets the form
        // close without any handler running, so the event stays as it was.
        _cancel.DialogResult = DialogResult.Cancel;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1036, 576);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        CancelButton = _cancel;
        Text = isNew ? UiStrings.DlgAdvCheckTitleNew() : UiStrings.DlgAdvCheckTitleEdit();
        Controls.Add(_groupA);
        Controls.Add(_groupB);
        Controls.Add(_waitGroup);
        Controls.Add(_ok);
        Controls.Add(_cancel);

        ((System.ComponentModel.ISupportInitialize)_confidenceA).EndInit();
        ((System.ComponentModel.ISupportInitialize)_confidenceB).EndInit();
        ((System.ComponentModel.ISupportInitialize)_timeout).EndInit();
        ((System.ComponentModel.ISupportInitialize)_poll).EndInit();
        // Layout is resumed without an immediate pass, and PerformLayout then runs a single pass
        // once all controls and sizes are in place.
        ResumeLayout(performLayout: false);
        PerformLayout();

        // Theming runs last so it reaches every control added above, including the ones nested in
        // the groups.
        ThemeManager.ApplyToControlTree(this);
    }

    /// <summary>
    /// Places one branch's controls at fixed offsets inside a 500×406 group and assigns tab indices
    /// from tabIndexBase to tabIndexBase+4. The availability combo always lists Present at index 0
    /// and Absent at index 1, and SyncBranchState and Populate rely on that order.
    /// </summary>
    private static void BuildBranchGroup(
        GroupBox group, string title, string captureText,
        Button captureButton, Label captureInfo, PictureBox preview, Label confidenceLabel,
        NumericUpDown confidence,
        Label confidenceUnit, Label whenLabel, ComboBox availability, Label labelRowLabel,
        TextBox label, Button reference, Label referenceNote, int tabIndexBase)
    {
        group.Size = new Size(500, 406);
        group.Text = title;

        captureButton.Location = new Point(12, 24);
        captureButton.Size = new Size(190, 30);
        captureButton.TabIndex = tabIndexBase;
        captureButton.Text = captureText;

        captureInfo.AutoSize = true;
        captureInfo.Location = new Point(210, 31);
        captureInfo.Text = string.Empty;

        preview.Location = new Point(12, 62);
        preview.Size = new Size(476, 150);
        preview.BorderStyle = BorderStyle.FixedSingle;
        preview.BackColor = ThemeManager.GetTheme().Surface;
        preview.SizeMode = PictureBoxSizeMode.Zoom;

        confidenceLabel.AutoSize = true;
        confidenceLabel.Location = new Point(12, 224);
        confidenceLabel.Text = UiStrings.ConfidenceMet();

        confidence.Location = new Point(180, 220);
        confidence.Size = new Size(70, 23);
        confidence.TabIndex = tabIndexBase + 1;
        // The threshold is shown as a whole percentage from 50 to 100; SyncBranchState divides it
        // by 100 to store it as a fraction.
        confidence.Minimum = 50;
        confidence.Maximum = 100;
        confidence.Increment = 1;
        confidence.DecimalPlaces = 0;

        confidenceUnit.AutoSize = true;
        confidenceUnit.Location = new Point(256, 224);
        confidenceUnit.Text = UiStrings.DlgAdvCheckConfidenceUnit();

        whenLabel.AutoSize = true;
        whenLabel.Location = new Point(12, 254);
        whenLabel.Text = UiStrings.DlgAdvCheckWhenPrefix();

        availability.DropDownStyle = ComboBoxStyle.DropDownList;
        availability.Location = new Point(180, 250);
        availability.Size = new Size(300, 23);
        availability.TabIndex = tabIndexBase + 2;
        availability.Items.Add(UiStrings.DlgAdvCheckPresent());
        availability.Items.Add(UiStrings.DlgAdvCheckAbsent());

        labelRowLabel.AutoSize = true;
        labelRowLabel.Location = new Point(12, 284);
        labelRowLabel.Text = UiStrings.DlgAdvCheckLabelField();

        label.Location = new Point(180, 280);
        label.Size = new Size(300, 23);
        label.TabIndex = tabIndexBase + 3;
        // Labels are limited to 120 characters here, and SyncBranchState trims them when they are
        // stored.
        label.MaxLength = 120;

        reference.Location = new Point(12, 312);
        reference.Size = new Size(160, 28);
        reference.TabIndex = tabIndexBase + 4;
        reference.Text = UiStrings.DlgAdvCheckUpdateReference();

        referenceNote.Location = new Point(180, 312);
        referenceNote.Size = new Size(308, 30);
        referenceNote.ForeColor = ThemeManager.GetTheme().MutedText;
        referenceNote.Text = UiStrings.DlgAdvCheckReferenceNote();

        group.Controls.Add(captureButton);
        group.Controls.Add(captureInfo);
        group.Controls.Add(preview);
        group.Controls.Add(confidenceLabel);
        group.Controls.Add(confidence);
        group.Controls.Add(confidenceUnit);
        group.Controls.Add(whenLabel);
        group.Controls.Add(availability);
        group.Controls.Add(labelRowLabel);
        group.Controls.Add(label);
        group.Controls.Add(reference);
        group.Controls.Add(referenceNote);
    }

    /// <summary>
    /// Converts the stored fractions and times into the spinners' ranges. For example, a threshold
    /// of 0.874 rounds to 87, while 0.3 becomes 30 and is raised to the minimum of 50. A stored
    /// timeout of 700000 is lowered to 600000.
    /// </summary>
    private void Populate(AdvancedImageCheckEvent check)
    {
        _confidenceA.Value = ClampNumeric(Math.Round(_branchA.Threshold * 100.0), _confidenceA);
        _confidenceB.Value = ClampNumeric(Math.Round(_branchB.Threshold * 100.0), _confidenceB);
        _availabilityA.SelectedIndex = _branchA.ExpectPresent ? 0 : 1;
        _availabilityB.SelectedIndex = _branchB.ExpectPresent ? 0 : 1;
        _labelA.Text = _branchA.Label;
        _labelB.Text = _branchB.Label;
        // Setting the timeout and poll values raises ValueChanged, which refreshes the summary
        // early; the explicit UpdateWaitSummary call below sets the final text.
        _timeout.Value = ClampNumeric(check.TimeoutMs, _timeout);
        _poll.Value = ClampNumeric(check.PollIntervalMs, _poll);

        UpdateZoneSummary(isBranchA: true);
        UpdateZoneSummary(isBranchA: false);
        RefreshMacroRow();
        UpdateWaitSummary();
        // OK starts disabled unless both zones are defined and the macro rule is met.
        UpdateConfirmState();
    }

    /// <summary>
    /// Copies the live control values into the working probes. It is needed before a test and
    /// before confirming, because spinner, combo and text edits do not update the probes when they
    /// change.
    /// </summary>
    private void SyncBranchState()
    {
        _branchA.Threshold = (double)_confidenceA.Value / 100.0;
        _branchA.ExpectPresent = _availabilityA.SelectedIndex == 0;
        _branchA.Label = _labelA.Text.Trim();
        _branchB.Threshold = (double)_confidenceB.Value / 100.0;
        _branchB.ExpectPresent = _availabilityB.SelectedIndex == 0;
        _branchB.Label = _labelB.Text.Trim();
    }

    /// <summary>
    /// Converts to decimal and clamps to the box's own Minimum and Maximum, so assigning Value
    /// never falls outside its range.
    /// </summary>
    private static decimal ClampNumeric(double value, NumericUpDown box)
    {
        return Math.Clamp((decimal)value, box.Minimum, box.Maximum);
    }

    private void OnCaptureBranchAClick(object? sender, EventArgs e)
    {
        CaptureZone(isBranchA: true);
    }

    private void OnCaptureBranchBClick(object? sender, EventArgs e)
    {
        CaptureZone(isBranchA: false);
    }

    /// <summary>
    /// Fades the dialog while the user selects a region. If the user cancels the selection, sel
    /// stays null and nothing changes. Only the three listed exception types are reported in a
    /// message box; any other exception propagates.
    /// </summary>
    private void CaptureZone(bool isBranchA)
    {
        ScreenSnipper.RegionSelection? sel = null;

        try
        {
            FormFader.RunWithFade(this, () => sel = ScreenSnipper.SelectRegionWithImage());
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException or OutOfMemoryException)
        {
            MessageBox.Show(this, UiStrings.DlgAdvCheckSnipFailed() + ex.Message, UiStrings.DlgAdvCheckSnipFailedTitle(),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (sel is null)
        {
            return;
        }

        // The selection is disposed once its image has been turned into PNG Base64, so the probe
        // keeps only the encoded copy and the screen bounds.
        using (sel)
        {
            ImageZoneProbe zone = isBranchA ? _branchA : _branchB;
            zone.X = sel.Bounds.X;
            zone.Y = sel.Bounds.Y;
            zone.Width = sel.Bounds.Width;
            zone.Height = sel.Bounds.Height;
            zone.ImagePngBase64 = ScreenCapture.ToPngBase64(sel.Image);
        }

        UpdateZoneSummary(isBranchA);
        // A new capture makes any earlier test result stale, so the note goes back to its default
        // text and colour.
        ResetReferenceNote(isBranchA);
        UpdateConfirmState();
    }

    /// <summary>
    /// Rebuilds one branch's preview and caption from its probe. For example, a 200×80 zone at (10,
    /// 20) shows width, height and position joined by the localized fragments.
    /// </summary>
    private void UpdateZoneSummary(bool isBranchA)
    {
        ImageZoneProbe zone = isBranchA ? _branchA : _branchB;
        PictureBox previewBox = isBranchA ? _pictureA : _pictureB;
        Label summaryLabel = isBranchA ? _captureInfoA : _captureInfoB;

        // The PictureBox is cleared before the old bitmap is disposed, so it never keeps a
        // reference to a disposed image.
        previewBox.Image = null;

        if (isBranchA)
        {
            _previewA?.Dispose();
            _previewA = null;
        }
        else
        {
            _previewB?.Dispose();
            _previewB = null;
        }

        if (!zone.IsDefined)
        {
            summaryLabel.Text = UiStrings.DlgAdvCheckNoReference();
            return;
        }

        summaryLabel.Text = $"{zone.Width}{UiStrings.DlgAdvCheckReferenceSavedPart1()}{zone.Height}{UiStrings.DlgAdvCheckReferenceSavedPart2()}{zone.X}{UiStrings.CoordinateSeparator()}{zone.Y}{UiStrings.CoordinateSuffix()}";

        Bitmap bmp;

        try
        {
            // A stored image that cannot be decoded leaves the preview empty and adds an
            // "unreadable" note to the caption, rather than failing.
            bmp = ScreenCapture.FromPngBase64(zone.ImagePngBase64);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            summaryLabel.Text += UiStrings.DlgAdvCheckReferenceUnreadable();
            return;
        }

        if (isBranchA)
        {
            _previewA = bmp;
        }
        else
        {
            _previewB = bmp;
        }

        previewBox.Image = bmp;
    }

    /// <summary>
    /// Counts one check at the start plus one per full poll interval in the timeout. For example,
    /// 2000 ms with a 500 ms poll gives 1 + 4 = 5 samples over "2" seconds, and 1500 ms with a 400
    /// ms poll gives 1 + 3 = 4 samples over "1.5" seconds.
    /// </summary>
    private void UpdateWaitSummary()
    {
        int visibleMs = (int)_timeout.Value;
        int pollMs = (int)_poll.Value;

        if (visibleMs <= 0)
        {
            _waitSummary.Text = UiStrings.DlgAdvCheckNoneSet();
            return;
        }

        int samples = (1 + (visibleMs / pollMs));
        string seconds = (visibleMs / 1000.0).ToString("0.#", CultureInfo.CurrentCulture);
        string poll = pollMs.ToString(UiStrings.DlgAdvCheckPollFormat(), CultureInfo.CurrentCulture);

        _waitSummary.Text = $"{UiStrings.DlgAdvCheckWaitSummaryPart1()}{samples}{UiStrings.DlgAdvCheckWaitSummaryPart2()}{poll}{UiStrings.DlgAdvCheckWaitSummaryPart3()}{UiStrings.DlgAdvCheckWaitSummaryPart4()}{seconds}{UiStrings.DlgAdvCheckWaitSummaryPart5()}"
            + UiStrings.DlgAdvCheckWaitSummaryPart6();
    }

    private void UpdateConfirmState()
    {
        // For example, with both zones captured but no path chosen, OK is enabled in optional or
        // linked mode but stays disabled in required mode.
        _ok.Enabled = _branchA.IsDefined && _branchB.IsDefined
            && (_branchChoice != BranchBChoice.MacroRequired || !string.IsNullOrWhiteSpace(_macroPath));
    }

    private void OnConfirmClick(object? sender, EventArgs e)
    {
        // The control values must reach the clones before they replace the event's branches;
        // otherwise edits to the spinners and labels would be lost.
        SyncBranchState();
        _check.BranchA = _branchA;
        _check.BranchB = _branchB;
        _check.SecondaryMacroPath = _branchChoice == BranchBChoice.LinkedInWorkspace ? string.Empty : _macroPath.Trim();
        _check.TimeoutMs = (int)_timeout.Value;
        _check.PollIntervalMs = (int)_poll.Value;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Repopulates the combo from the library folder and reselects `_macroPath`. Optional mode adds
    /// a "no macro" entry, while the other modes pass null for it.
    /// </summary>
    private void RefreshMacroRow()
    {
        FileComboPopulator.PopulateFileCombo(
            _macroCombo,
            _libraryFolder,
            _macroPath,
            _branchChoice == BranchBChoice.MacroOptional ? UiStrings.DlgAdvCheckNoMacroOption() : null);
    }

    private void OnMacroSelectionChanged(object? sender, EventArgs e)
    {
        // Only a MacroFileItem entry changes `_macroPath`; any other selected entry leaves the
        // path as it was.
        if (_macroCombo.SelectedItem is MacroFileItem entry)
        {
            _macroPath = entry.Value;
        }

        UpdateConfirmState();
    }

    private void OnBrowseMacroClick(object? sender, EventArgs e)
    {
        using OpenFileDialog dlg = new()
        {
            Title = UiStrings.DlgAdvCheckOpenMacroTitle(),
            Filter = UiStrings.DlgAdvCheckOpenMacroFilter(),
        };

        // The browse dialog starts in the library folder only when that folder still exists on
        // disk.
        if (_libraryFolder is not null && Directory.Exists(_libraryFolder))
        {
            dlg.InitialDirectory = _libraryFolder;
        }

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The stored path is whatever GetDisplayName returns for the chosen file and library
        // folder. The combo is then rebuilt so that it can show and select this path.
        _macroPath = FileComboPopulator.GetDisplayName(dlg.FileName, _libraryFolder);
        RefreshMacroRow();
        UpdateConfirmState();
    }

    private void OnTestReferenceAClick(object? sender, EventArgs e)
    {
        CaptureReference(isBranchA: true);
    }

    private void OnTestReferenceBClick(object? sender, EventArgs e)
    {
        CaptureReference(isBranchA: false);
    }

    /// <summary>
    /// Compares a branch's saved reference with the live screen and reports the similarity in that
    /// branch's note. It checks, in order, that a capture exists, that the bounds are valid and
    /// that the reference can be read, and each failure shows its own message in the warning
    /// colour.
    /// </summary>
    private void CaptureReference(bool isBranchA)
    {
        // The probe is synced first so that the threshold compared below is the spinner's current
        // value, not the value it had when the dialog opened.
        SyncBranchState();
        ImageZoneProbe zone = isBranchA ? _branchA : _branchB;
        Label resultLabel = isBranchA ? _referenceNoteA : _referenceNoteB;
        Button sender = isBranchA ? _referenceA : _referenceB;

        if (!zone.IsDefined)
        {
            resultLabel.ForeColor = MacroWarn();
            resultLabel.Text = UiStrings.DlgAdvCheckCaptureFirst();
            return;
        }

        string? boundsProblem = ImageProbeEvaluator.ValidateZone(zone.Bounds);
        if (boundsProblem is not null)
        {
            resultLabel.ForeColor = MacroWarn();
            resultLabel.Text = boundsProblem;
            return;
        }

        // Read the saved reference before the screen is sampled.
        byte[] reference;
        try
        {
            reference = zone.GetReferenceBuffer();
        }
        catch (InvalidDataException ex)
        {
            resultLabel.ForeColor = MacroWarn();
            resultLabel.Text = ex.Message;
            return;
        }

        ProbeObservation observation = default;
        // The button is disabled while the dialog is faded so it cannot start a second test;
        // finally re-enables it even if Observe throws.
        sender.Enabled = false;
        try
        {
            FormFader.RunWithFade(this, () => observation = ImageProbeEvaluator.Observe(zone, reference));
        }
        finally
        {
            sender.Enabled = true;
        }

        // An error from Observe replaces the similarity report.
        if (observation.Error is not null)
        {
            resultLabel.ForeColor = MacroWarn();
            resultLabel.Text = observation.Error;
            return;
        }

        // For example, a similarity of 0.9234 prints as 92.3 and a threshold of 0.87 as 87.
        // Satisfied decides both the colour and the closing phrase.
        string similarityText = (observation.Similarity * 100.0).ToString("0.0", CultureInfo.CurrentCulture);
        string thresholdText = (zone.Threshold * 100.0).ToString("0", CultureInfo.CurrentCulture);
        resultLabel.ForeColor = observation.Satisfied ? MacroOk() : MacroWarn();
        resultLabel.Text = $"{UiStrings.DlgAdvCheckResultPart1()}{similarityText}{UiStrings.DlgAdvCheckResultPart2()}{thresholdText}{UiStrings.DlgAdvCheckResultPart3()}"
            + (observation.Satisfied ? UiStrings.DlgAdvCheckMetThreshold() : UiStrings.DlgAdvCheckNotMet());
    }

    /// <summary>
    /// Restores the default hint and colour that Build gave the note.
    /// </summary>
    private void ResetReferenceNote(bool isBranchA)
    {
        Control resultLabel = isBranchA ? _referenceNoteA : _referenceNoteB;
        resultLabel.ForeColor = ThemeManager.GetTheme().MutedText;
        resultLabel.Text = UiStrings.DlgAdvCheckReferenceNote();
    }

    /// <summary>
    /// Shared by both the timeout and the poll spinners, so a change to either one rebuilds the
    /// summary.
    /// </summary>
    private void OnWaitValueChanged(object? sender, EventArgs e)
    {
        UpdateWaitSummary();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detach the PictureBox images before disposing the bitmaps themselves.
            _pictureA.Image = null;
            _pictureB.Image = null;
            // These bitmaps were decoded by UpdateZoneSummary and belong to the dialog; the
            // PictureBoxes only display them.
            _previewA?.Dispose();
            _previewB?.Dispose();
        }

        base.Dispose(disposing);
    }
}
