/*
 * Edits one IP-check macro step in a modal form: the config folder whose profiles the check picks
 * from (stored relative to the Config-IP root when it lies inside it), the time limit, the label
 * and whether playback goes on when the check fails. Only the OK button writes back to the passed
 * event, so Cancel leaves it untouched.
 */
using App;
using App.Theming.Controls;
using RawInputMacro.Core;
using RawInputMacro.Vpn;
using UiStrings = Localization.UiStrings;

namespace RawInputMacro.UI;

/// <summary>IP-check event editor.</summary>
public sealed class IpCheckDialog : Form
{
    private readonly string _configRoot;
    /// <summary>The folder as it will be stored: relative to the root, empty for the root itself, or absolute.</summary>
    private string _folder;

    private readonly Label _folderLabel = new() { AutoSize = true, Location = new Point(12, 14), Text = UiStrings.IpCheckFolder() };
    private readonly TextBox _folderBox = new ThemedTextBox { Location = new Point(12, 38), Size = new Size(350, 23), ReadOnly = true, TabStop = false };
    private readonly Button _browseButton = new ActionButton { Location = new Point(368, 34), Size = new Size(120, 30), TabIndex = 4, Text = UiStrings.Browse() };
    private readonly CheckBox _timeoutCheck = new CheckInput { AutoSize = true, Location = new Point(12, 78), TabIndex = 0, Text = UiStrings.IpCheckUseTimeout() };
    private readonly NumericUpDown _timeoutInput = new ThemedNumericUpDown { Location = new Point(230, 76), Size = new Size(110, 23), TabIndex = 1, Minimum = 1, Maximum = 3600 };
    private readonly Label _secondsLabel = new() { AutoSize = true, Location = new Point(346, 80), Text = UiStrings.IpCheckSeconds() };
    private readonly Label _labelLabel = new() { AutoSize = true, Location = new Point(12, 114), Text = UiStrings.IpCheckLabel() };
    private readonly TextBox _labelInput = new ThemedTextBox { Location = new Point(230, 110), Size = new Size(258, 23), TabIndex = 2, MaxLength = 120 };
    private readonly CheckBox _continueCheck = new CheckInput { AutoSize = true, Location = new Point(12, 146), TabIndex = 3, Text = UiStrings.IpCheckContinueOnFailure() };
    private readonly Button _okButton = new ActionButton { State = global::App.ButtonState.Primary, Location = new Point(264, 186), Size = new Size(110, 30), TabIndex = 5 };
    private readonly Button _cancelButton = new ActionButton { Location = new Point(378, 186), Size = new Size(110, 30), TabIndex = 6, Text = UiStrings.Cancel(), DialogResult = DialogResult.Cancel };

    /// <param name="check">The event to edit (written on OK).</param>
    /// <param name="configRoot">The Config-IP root that relative folders are stored against.</param>
    /// <param name="isNew">True when the check is new.</param>
    public IpCheckDialog(IpCheckEvent check, string configRoot, bool isNew)
    {
        Font = FontSettings.GetCurrentFont();
        ArgumentNullException.ThrowIfNull(check);
        _configRoot = configRoot;
        _folder = check.ConfigFolder;

        SuspendLayout();
        _okButton.Text = isNew ? UiStrings.IpCheckAdd() : UiStrings.IpCheckSave();
        Text = isNew ? UiStrings.IpCheckTitleNew() : UiStrings.IpCheckTitleEdit();
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 228);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        _browseButton.Click += (_, _) => BrowseFolder();
        _timeoutCheck.CheckedChanged += (_, _) => _timeoutInput.Enabled = _timeoutCheck.Checked;
        _okButton.Click += (_, _) => { ApplyTo(check); DialogResult = DialogResult.OK; Close(); };

        Controls.AddRange([_folderLabel, _folderBox, _browseButton, _timeoutCheck, _timeoutInput, _secondsLabel,
            _labelLabel, _labelInput, _continueCheck, _okButton, _cancelButton]);
        ResumeLayout(false);
        PerformLayout();
        ThemeManager.ApplyToControlTree(this);

        _folderBox.Text = VpnFolders.Label(_folder);
        _timeoutCheck.Checked = check.UseTimeout;
        _timeoutInput.Enabled = check.UseTimeout;
        // Shown in whole seconds, at least one: 60000 ms shows as 60.
        _timeoutInput.Value = Math.Clamp(Math.Ceiling(check.TimeoutMs / 1000m), _timeoutInput.Minimum, _timeoutInput.Maximum);
        _labelInput.Text = check.Label;
        _continueCheck.Checked = check.ContinueOnFailure;
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = VpnFolders.Resolve(_configRoot, _folder) };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        _folder = VpnFolders.ToStored(_configRoot, dialog.SelectedPath);
        _folderBox.Text = VpnFolders.Label(_folder);
    }

    private void ApplyTo(IpCheckEvent check)
    {
        check.ConfigFolder = _folder;
        check.UseTimeout = _timeoutCheck.Checked;
        check.TimeoutMs = (int)_timeoutInput.Value * 1000;
        check.Label = _labelInput.Text.Trim();
        check.ContinueOnFailure = _continueCheck.Checked;
    }
}
