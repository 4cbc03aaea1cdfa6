using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;

namespace BeltaDex.CustomControls
{
    /// <summary>A borderless dark tooltip window shown just below a control.</summary>
    public class CustomTooltipForm : Form
    {
        private readonly Label textLabel;

        public CustomTooltipForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = PdColors.Ink900;
            Padding = new Padding(8, 6, 8, 6);

            textLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = PdColors.Ink900,
                Font = new Font("Malgun Gothic", 9F),
                Location = new Point(8, 6)
            };
            Controls.Add(textLabel);
        }

        // The tooltip never takes the focus from the window under it.
        protected override bool ShowWithoutActivation => true;

        public void ShowTooltip(Control target, string text)
        {
            if (target == null || target.IsDisposed) return;
            textLabel.Text = text;
            Size = new Size(textLabel.PreferredWidth + Padding.Horizontal, textLabel.PreferredHeight + Padding.Vertical);

            var screenPoint = target.PointToScreen(new Point(0, target.Height + 4));
            var area = Screen.FromControl(target).WorkingArea;
            // Kept on the screen; shown above the control when there is no room below.
            int x = System.Math.Min(screenPoint.X, area.Right - Width);
            int y = screenPoint.Y + Height > area.Bottom ? target.PointToScreen(Point.Empty).Y - Height - 4 : screenPoint.Y;
            Location = new Point(System.Math.Max(area.Left, x), y);

            if (!Visible) Show();
        }

        public void HideTooltip()
        {
            if (!IsDisposed) Hide();
        }
    }
}
