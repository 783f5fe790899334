/*
 * Modal dialog for a node's delay before it runs, in milliseconds. The caller passes the node's
 * title and current delay, shows the form, and reads DelayMs back after an OK result.
 */
using System.Windows.Forms;
using App;
using App.Theming.Controls;
using ButtonState = App.ButtonState;

namespace RawInputMacro.UI;

public sealed class DelayDialog : Form
{
    private const int MaxDelayMs = 3_600_000;

    private readonly Label delayLabel = new();
    private readonly NumericUpDown delayNumeric = new ThemedNumericUpDown();
    private readonly Button okButton = new ActionButton { State = ButtonState.Primary };
    private readonly Button cancelButton = new ActionButton();

    public DelayDialog(string title, int delayMs)
    {
        Font = FontSettings.GetCurrentFont();
        ConfigureDialog(title);
        delayNumeric.Value = Math.Clamp(delayMs, 0, MaxDelayMs);
    }

    public int DelayMs => (int)delayNumeric.Value;

    private void ConfigureDialog(string title)
    {
        SuspendLayout();

        delayLabel.AutoSize = true;
        delayLabel.Location = new System.Drawing.Point(12, 14);
        delayLabel.Text = "Delay before \"" + title + "\" (ms)";

        delayNumeric.Location = new System.Drawing.Point(12, 38);
        delayNumeric.Size = new System.Drawing.Size(396, 23);
        delayNumeric.TabIndex = 0;
        delayNumeric.Maximum = MaxDelayMs;
        delayNumeric.Increment = 50;
        delayNumeric.ThousandsSeparator = true;

        okButton.Location = new System.Drawing.Point(184, 76);
        okButton.Size = new System.Drawing.Size(110, 30);
        okButton.TabIndex = 1;
        okButton.Text = "OK";
        okButton.DialogResult = DialogResult.OK;

        cancelButton.Location = new System.Drawing.Point(298, 76);
        cancelButton.Size = new System.Drawing.Size(110, 30);
        cancelButton.TabIndex = 2;
        cancelButton.Text = "Cancel";
        cancelButton.DialogResult = DialogResult.Cancel;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(420, 118);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = okButton;
        CancelButton = cancelButton;
        Text = "Delay";
        Controls.Add(delayLabel);
        Controls.Add(delayNumeric);
        Controls.Add(okButton);
        Controls.Add(cancelButton);

        ResumeLayout(performLayout: false);
        PerformLayout();
        ThemeManager.ApplyToControlTree(this);
    }
}
