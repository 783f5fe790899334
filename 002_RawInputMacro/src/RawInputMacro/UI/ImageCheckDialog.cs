/*
 * Edits one image-check macro step in a modal form. The constructor decodes the stored PNG for the
 * preview, builds the controls and copies the event's settings into them through LoadFrom. Any
 * change to the wait, timeout, interval or expectation recomputes the timing summary. The test
 * button runs a single check against the screen with the unsaved settings, using a temporary copy.
 * Only the OK button writes back to the passed event through ApplyTo, so Cancel leaves it
 * untouched. The form owns the decoded preview bitmap and releases it in Dispose.
 */
using App;
using App.Theming.Controls;
using RawInputMacro.Core;
using UiStrings = Localization.UiStrings;

namespace RawInputMacro.UI;

/// <summary>Screenshot-check event editor with a live test of the current settings.</summary>
public sealed class ImageCheckDialog : Form
{
    private readonly ImageCheckEvent _event;
    /// <summary>
    /// Holds the decoded image shown in the picture box, or null when the stored data could not be
    /// decoded; Dispose detaches it from the picture box before disposing it.
    /// </summary>
    private readonly Bitmap? _preview;

    /// <summary>
    /// Both colors are read from the current theme on every access, so they follow the theme in
    /// effect when a test result is shown.
    /// </summary>
    private static Color SuccessColor => ThemeManager.GetTheme().Success;

    private static Color ErrorColor => ThemeManager.GetTheme().Error;

    private readonly PictureBox _picture = new() { Location = new Point(12, 34), Size = new Size(476, 176), BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeManager.GetTheme().StrongBackground, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _areaLabel = new() { AutoSize = true, Location = new Point(12, 12), Text = string.Empty };
    private readonly Label _thresholdLabel = new() { AutoSize = true, Location = new Point(12, 228), Text = UiStrings.ImageCheckThreshold };
    /// <summary>
    /// The threshold is shown in whole percent from 50 to 100 and stored on the event as a fraction
    /// from 0.5 to 1.0.
    /// </summary>
    private readonly NumericUpDown _thresholdInput = new ThemedNumericUpDown { Location = new Point(230, 224), Size = new Size(70, 23), TabIndex = 0, Minimum = 50, Maximum = 100, Increment = 1, DecimalPlaces = 0 };
    private readonly Label _percentLabel = new() { AutoSize = true, Location = new Point(306, 228), Text = "%" };
    private readonly CheckBox _waitCheck = new CheckInput { AutoSize = true, Location = new Point(12, 256), TabIndex = 1, Text = UiStrings.ImageCheckWait };
    private readonly Label _timeoutLabel = new() { AutoSize = true, Location = new Point(32, 288), Text = UiStrings.ImageCheckTimeout };
    private readonly NumericUpDown _timeoutInput = new ThemedNumericUpDown { Location = new Point(230, 284), Size = new Size(110, 23), TabIndex = 2, Minimum = 0, Maximum = 600000, Increment = 500 };
    private readonly Label _intervalLabel = new() { AutoSize = true, Location = new Point(32, 318), Text = UiStrings.ImageCheckInterval };
    /// <summary>
    /// The minimum of 20 keeps the interval above zero, so the division in UpdateTimingState can
    /// never divide by zero.
    /// </summary>
    private readonly NumericUpDown _intervalInput = new ThemedNumericUpDown { Location = new Point(230, 314), Size = new Size(110, 23), TabIndex = 3, Minimum = 20, Maximum = 60000, Increment = 100 };
    private readonly Label _timingHint = new() { Location = new Point(32, 342), Size = new Size(456, 28), ForeColor = ThemeManager.GetTheme().MutedText };
    private readonly Label _expectLabel = new() { AutoSize = true, Location = new Point(12, 376), Text = UiStrings.ImageCheckExpect };
    private readonly ComboBox _expectCombo = new SelectorControl { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(230, 372), Size = new Size(258, 23), TabIndex = 4 };
    private readonly Label _labelLabel = new() { AutoSize = true, Location = new Point(12, 406), Text = UiStrings.ImageCheckLabel };
    private readonly TextBox _labelInput = new ThemedTextBox { Location = new Point(230, 402), Size = new Size(258, 23), TabIndex = 5, MaxLength = 120 };
    private readonly Button _testButton = new ActionButton { Location = new Point(12, 444), Size = new Size(170, 32), TabIndex = 6, Text = UiStrings.ImageCheckTest };
    private readonly Label _testResult = new() { Location = new Point(192, 446), Size = new Size(296, 32), ForeColor = ThemeManager.GetTheme().MutedText, Text = UiStrings.ImageCheckTestHint };
    private readonly Button _okButton = new ActionButton { State = global::App.ButtonState.Primary, Location = new Point(264, 490), Size = new Size(110, 30), TabIndex = 7 };
    private readonly Button _cancelButton = new ActionButton { Location = new Point(378, 490), Size = new Size(110, 30), TabIndex = 8, Text = UiStrings.Cancel(), DialogResult = DialogResult.Cancel };

    /// <param name="check">The event to edit (stored via <see cref="ApplyTo"/> on OK).</param>
    /// <param name="isNew">True when the check is new.</param>
    public ImageCheckDialog(ImageCheckEvent check, bool isNew)
    {
        Font = FontSettings.GetCurrentFont();
        ArgumentNullException.ThrowIfNull(check);
        _event = check;
        try
        {
            // Only FormatException and ArgumentException are caught, which leaves the dialog
            // usable with an empty picture; any other exception propagates out of the constructor.
            _preview = RawInputMacro.Capture.ScreenCapture.FromPngBase64(check.ImagePngBase64);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            _preview = null;
        }

        SuspendLayout();
        _picture.Image = _preview;
        _okButton.Text = isNew ? UiStrings.ImageCheckAdd : UiStrings.ImageCheckSave;
        Text = isNew ? UiStrings.ImageCheckTitleNew : UiStrings.ImageCheckTitleEdit;
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 534);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        _intervalInput.ValueChanged += OnTimingChanged;
        _timeoutInput.ValueChanged += OnTimingChanged;
        _expectCombo.Items.Add(UiStrings.ImageCheckExpectPresent);
        _expectCombo.Items.Add(UiStrings.ImageCheckExpectAbsent);
        _expectCombo.SelectedIndexChanged += OnTimingChanged;
        _waitCheck.CheckedChanged += OnTimingChanged;
        // Both handlers capture the check argument, so Test reads from it and OK writes to it.
        _testButton.Click += (_, _) => RunTest(check);
        // ApplyTo runs before DialogResult is set, so the caller sees the updated event as soon as
        // ShowDialog returns OK.
        _okButton.Click += (_, _) => { ApplyTo(check); DialogResult = DialogResult.OK; Close(); };

        ((System.ComponentModel.ISupportInitialize)_thresholdInput).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_timeoutInput).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_intervalInput).BeginInit();
        // The numeric inputs stay in BeginInit/EndInit while they are added, so their properties
        // are applied together rather than one by one.
        Controls.AddRange([_areaLabel, _picture, _thresholdLabel, _thresholdInput, _percentLabel, _waitCheck,
            _timeoutLabel, _timeoutInput, _intervalLabel, _intervalInput, _timingHint, _expectLabel, _expectCombo,
            _labelLabel, _labelInput, _testButton, _testResult, _okButton, _cancelButton]);
        ((System.ComponentModel.ISupportInitialize)_thresholdInput).EndInit();
        ((System.ComponentModel.ISupportInitialize)_timeoutInput).EndInit();
        ((System.ComponentModel.ISupportInitialize)_intervalInput).EndInit();
        ResumeLayout(false);
        PerformLayout();
        ThemeManager.ApplyToControlTree(this);
        // LoadFrom runs last, after layout and theming, and its UpdateTimingState call sets the
        // initial enabled state of the wait group.
        LoadFrom(check);
    }

    private void LoadFrom(ImageCheckEvent check)
    {
        _areaLabel.Text = $"{UiStrings.ImageCheckArea}: {check.Width} × {check.Height} px  •  {UiStrings.ImageCheckAt} {check.X}, {check.Y}";
        // Converts the fraction to percent and clamps it to the input's range. For example, 0.85
        // becomes 85, and 0.3 becomes 30, which is clamped to 50.
        _thresholdInput.Value = Clamp(Math.Round(check.Threshold * 100), _thresholdInput);
        _intervalInput.Value = Clamp(check.PollIntervalMs, _intervalInput);
        // A TimeoutMs of 0 means no wait. The timeout box then shows 5000, so ticking the checkbox
        // starts from five seconds.
        _waitCheck.Checked = check.TimeoutMs > 0;
        _timeoutInput.Value = Clamp(check.TimeoutMs > 0 ? check.TimeoutMs : 5000, _timeoutInput);
        // Index 0 is "present" and index 1 is "absent", matching the order in which the
        // constructor added the items.
        _expectCombo.SelectedIndex = check.ExpectPresent ? 0 : 1;
        _labelInput.Text = check.Label;
        UpdateTimingState();
    }

    private void ApplyTo(ImageCheckEvent check)
    {
        // For example, 85 in the input is stored as 0.85.
        check.Threshold = (double)_thresholdInput.Value / 100.0;
        check.PollIntervalMs = (int)_intervalInput.Value;
        check.ExpectPresent = _expectCombo.SelectedIndex == 0;
        check.Label = _labelInput.Text.Trim();
        // When waiting is off, 0 is saved whatever the disabled timeout box shows.
        check.TimeoutMs = _waitCheck.Checked ? (int)_timeoutInput.Value : 0;
    }

    /// <summary>
    /// Casts to decimal and clamps to the control's range, because assigning a NumericUpDown a
    /// Value outside Minimum..Maximum throws ArgumentOutOfRangeException.
    /// </summary>
    private static decimal Clamp(double value, NumericUpDown input)
        => Math.Clamp((decimal)value, input.Minimum, input.Maximum);

    private void OnTimingChanged(object? sender, EventArgs e) => UpdateTimingState();

    /// <summary>Dims the wait group unless waiting for a match is enabled and summarizes the cadence.</summary>
    private void UpdateTimingState()
    {
        // The timeout and interval controls are enabled only while waiting is checked; they keep
        // their values while disabled.
        bool waiting = _waitCheck.Checked;
        _timeoutLabel.Enabled = waiting;
        _timeoutInput.Enabled = waiting;
        _intervalLabel.Enabled = waiting;
        _intervalInput.Enabled = waiting;
        if (!waiting)
        {
            _timingHint.Text = UiStrings.ImageCheckWaitOff;
            return;
        }

        int timeout = (int)_timeoutInput.Value;
        int interval = (int)_intervalInput.Value;
        // Integer division counts one check plus one for each full interval within the timeout.
        // For example, 5000 ms at 500 ms gives 11, and 5000 ms at 300 ms gives 1 + 16 = 17.
        int checks = 1 + timeout / interval;
        // Milliseconds are shown as seconds with at most two decimals in the user's culture, so
        // 5000 gives "5" and 2500 gives "2.5".
        string seconds = (timeout / 1000.0).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        string ms = interval.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        _timingHint.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, UiStrings.ImageCheckPattern, checks, ms, seconds);
    }

    private void RunTest(ImageCheckEvent check)
    {
        // The test uses a temporary copy built from the unsaved threshold and expectation, so the
        // edited event stays unchanged until OK. TimeoutMs is 0 on the copy.
        var preview = new ImageCheckEvent
        {
            X = check.X, Y = check.Y, Width = check.Width, Height = check.Height,
            ImagePngBase64 = check.ImagePngBase64, ChannelTolerance = check.ChannelTolerance,
            Threshold = (double)_thresholdInput.Value / 100.0,
            ExpectPresent = _expectCombo.SelectedIndex == 0,
            TimeoutMs = 0
        };
        // The button is disabled during the run so the test cannot be started again. The finally
        // block re-enables it even if the runner throws.
        _testButton.Enabled = false;
        // This is assigned inside the lambda, so it stays the default value if the callback never
        // runs.
        Playback.ImageCheckReport report = default;
        try
        {
            FormFader.RunWithFade(this, () =>
                report = Playback.ImageCheckRunner.Run(preview, CancellationToken.None));
        }
        finally
        {
            _testButton.Enabled = true;
        }

        // When the report carries an error, its message is shown in the error color and the
        // similarity line is skipped.
        if (report.Error is not null)
        {
            _testResult.ForeColor = ErrorColor;
            _testResult.Text = report.Error;
            return;
        }
        // Similarity is shown in percent with one decimal; for example, a BestSimilarity of 0.8734
        // is shown as "87.3".
        string similarity = (report.BestSimilarity * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        string threshold = _thresholdInput.Value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        // The color and the pass/miss suffix both follow report.Success, and not only a comparison
        // of similarity against the threshold.
        _testResult.ForeColor = report.Success ? SuccessColor : ErrorColor;
        _testResult.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, UiStrings.ImageCheckTestResult, similarity, threshold)
            + (report.Success ? UiStrings.ImageCheckTestPass : UiStrings.ImageCheckTestMiss);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The image is detached before the bitmap is disposed, so the picture box never holds
            // a disposed image.
            _picture.Image = null;
            _preview?.Dispose();
        }

        base.Dispose(disposing);
    }
}
