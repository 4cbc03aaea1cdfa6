using System.Windows.Forms;

namespace BeltaDex
{
    /// <summary>A modal notice with a single button, which gives DialogResult.OK.</summary>
    public class WarningDialog : ConfirmDialog
    {
        private WarningDialog(string title, string message, string okText)
            : base(title, message, okText, null)
        {
        }

        public static DialogResult Show(IWin32Window owner, string title, string message, string okText)
        {
            return ShowDialogFor(owner, () => new WarningDialog(title, message, okText));
        }
    }
}
