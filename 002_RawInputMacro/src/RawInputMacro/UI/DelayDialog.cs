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
        delayLabel.Text = "Delay before \"" + title + "\" (ms)";
        delayNumeric.Maximum = MaxDelayMs;
        delayNumeric.Increment = 50;
        delayNumeric.ThousandsSeparator = true;
        RenameDialog.LayOut(this, delayLabel, delayNumeric, okButton, cancelButton, "Delay");
    }
}
