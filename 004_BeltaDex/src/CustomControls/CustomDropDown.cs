using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// A drop-down list whose items are drawn with padding and a highlight. SelectedLabel is an
    /// optional label laid over the face of the box that shows the chosen item; its owner keeps
    /// its text and position.
    /// </summary>
    public class CustomDropDown : ComboBox
    {
        public Label SelectedLabel { get; set; }

        public CustomDropDown()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (var back = new SolidBrush(selected ? PdColors.Ink100 : Color.White))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }
            var textBounds = new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, textBounds, PdColors.Ink900,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
    }
}
