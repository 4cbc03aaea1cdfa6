using System;
using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.CustomControls;
using BeltaDex.Helpers;

namespace BeltaDex
{
    /// <summary>
    /// A small modal question box in the agent's style: a title, a message and a Yes and a No
    /// button (Yes and No give DialogResult.Yes and DialogResult.No). Show may be called from any
    /// thread; with an owner control it runs on the owner's thread.
    /// </summary>
    public class ConfirmDialog : Form
    {
        protected ConfirmDialog(string title, string message, string yesText, string noText)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.75F);
            Size = DpiHelper.Scale(new Size(400, 200));
            Padding = new Padding(1);
            KeyPreview = true;

            var titleLabel = new Label
            {
                Text = title,
                Font = new Font("Malgun Gothic", 11F, FontStyle.Bold),
                ForeColor = PdColors.Ink900,
                Dock = DockStyle.Top,
                Height = DpiHelper.Scale(44),
                Padding = new Padding(DpiHelper.Scale(20), DpiHelper.Scale(14), DpiHelper.Scale(20), 0),
            };
            var messageLabel = new Label
            {
                Text = message,
                ForeColor = PdColors.Ink700,
                Dock = DockStyle.Fill,
                Padding = new Padding(DpiHelper.Scale(20), DpiHelper.Scale(6), DpiHelper.Scale(20), 0),
            };
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = DpiHelper.Scale(60),
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(DpiHelper.Scale(12)),
            };

            buttonPanel.Controls.Add(CreateButton(yesText, noText == null ? DialogResult.OK : DialogResult.Yes, true));
            if (noText != null)
            {
                buttonPanel.Controls.Add(CreateButton(noText, DialogResult.No, false));
            }

            Controls.Add(messageLabel);
            Controls.Add(buttonPanel);
            Controls.Add(titleLabel);
        }

        private CustomButton CreateButton(string text, DialogResult result, bool primary)
        {
            var button = new CustomButton
            {
                Text = text,
                DialogResult = result,
                Size = DpiHelper.Scale(new Size(96, 36)),
                BorderRadius = 5,
                BorderSize = 1,
                BackgroundColor = primary ? PdColors.Ink700 : Color.White,
                BorderColor = primary ? PdColors.Ink700 : PdColors.Ink300,
                TextColor = primary ? Color.White : PdColors.Ink900,
                Cursor = Cursors.Hand,
            };
            if (primary) AcceptButton = button;
            else CancelButton = button;
            return button;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(PdColors.Ink300)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        public static DialogResult Show(IWin32Window owner, string title, string message, string yesText, string noText)
        {
            return ShowDialogFor(owner, () => new ConfirmDialog(title, message, yesText, noText));
        }

        protected static DialogResult ShowDialogFor(IWin32Window owner, Func<ConfirmDialog> create)
        {
            if (owner is Control control && !control.IsDisposed && control.InvokeRequired)
            {
                return (DialogResult)control.Invoke(new Func<DialogResult>(() => ShowDialogFor(owner, create)));
            }

            using (var dialog = create())
            {
                if (owner == null)
                {
                    // Without an owner (at start-up) the box stays above everything else.
                    dialog.StartPosition = FormStartPosition.CenterScreen;
                    dialog.TopMost = true;
                    return dialog.ShowDialog();
                }
                dialog.StartPosition = FormStartPosition.CenterParent;
                return dialog.ShowDialog(owner);
            }
        }
    }
}
