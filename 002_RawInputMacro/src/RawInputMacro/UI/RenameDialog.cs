/*
 * Modal dialog for editing a block name. The caller passes in the current name and shows the form,
 * then reads the trimmed name back after an OK result. Every text change re-checks whether OK is
 * enabled, so blank or whitespace-only input can't be confirmed by the button or by Enter.
 */
using System.Windows.Forms;
using App;
using App.Theming.Controls;
using ButtonState = App.ButtonState;

namespace RawInputMacro.UI;

public sealed class RenameDialog : Form
{
    private const int MaxNameLength = 100;

    private readonly Label nameLabel = new();
    private readonly TextBox nameTextBox = new ThemedTextBox();
    private readonly Button okButton = new ActionButton { State = ButtonState.Primary };
    private readonly Button cancelButton = new ActionButton();
    
    public RenameDialog(string currentName)
    {
        Font = FontSettings.GetCurrentFont();
        ConfigureDialog();
        nameTextBox.Text = currentName;
        nameTextBox.SelectAll();
        // Called directly because setting Text to the value it already has raises no TextChanged
        // event. Without this call, an empty or null starting name would leave OK enabled.
        UpdateButtonState();
    }

    /// <summary>
    /// Trimmed, so "  Jump " returns "Jump" and whitespace-only text becomes an empty string.
    /// </summary>
    public string BlockName => nameTextBox.Text.Trim();

    private void ConfigureDialog()
    {
        nameLabel.Text = "Block name";
        // Only limits typing, so a longer currentName assigned in code is kept whole.
        nameTextBox.MaxLength = MaxNameLength;
        nameTextBox.TextChanged += (_, _) => UpdateButtonState();
        LayOut(this, nameLabel, nameTextBox, okButton, cancelButton, "Block Details");
    }

    /// <summary>
    /// Lays out a one-field dialog: the label over the field, OK and Cancel below it. DelayDialog
    /// shares it.
    /// </summary>
    internal static void LayOut(Form dialog, Label label, Control field, Button okButton, Button cancelButton, string title)
    {
        dialog.SuspendLayout();

        label.AutoSize = true;
        label.Location = new System.Drawing.Point(12, 14);

        field.Location = new System.Drawing.Point(12, 38);
        field.Size = new System.Drawing.Size(396, 23);
        field.TabIndex = 0;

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

        dialog.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        dialog.AutoScaleMode = AutoScaleMode.Font;
        dialog.ClientSize = new System.Drawing.Size(420, 118);
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;
        dialog.Text = title;
        dialog.Controls.Add(label);
        dialog.Controls.Add(field);
        dialog.Controls.Add(okButton);
        dialog.Controls.Add(cancelButton);

        dialog.ResumeLayout(performLayout: false);
        dialog.PerformLayout();
        // Runs after all controls are added so the theme reaches each of them.
        ThemeManager.ApplyToControlTree(dialog);
    }

    private void UpdateButtonState()
    {
        okButton.Enabled = BlockName.Length > 0;
    }
}
