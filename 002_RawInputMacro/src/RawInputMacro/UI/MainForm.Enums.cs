/*
 * Adds two private enums to the partial MainForm class, listing node row states and drag
 * directions.
 */
using System.Windows.Forms;

namespace RawInputMacro.UI
{
    public partial class MainForm : Form
    {
        private enum NodeRowKind
        {
            Idle,
            Active,
            Paused
        }

        private enum DragMode
        {
            Default,
            Horizontal,
            Vertical,
            Both
        }
    }
}
