/*
 * A floating panel the main window closes along with its menus when editing becomes locked.
 */
namespace RawInputMacro.UI;

internal sealed class CandidatePopup : Form
{
}
