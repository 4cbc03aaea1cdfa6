using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// A label drawn character by character with extra letter spacing. LetterSpacing is in
    /// thousandths of the font's em size (tracking: -5 narrows each gap by 0.5 % of the font size).
    /// TotalWidth is the width of the spaced text as last measured.
    /// </summary>
    public class CustomLabel : Label
    {
        private float letterSpacing;

        public float LetterSpacing
        {
            get { return letterSpacing; }
            set
            {
                letterSpacing = value;
                if (AutoSize) Size = GetPreferredSize(Size.Empty);
                Invalidate();
            }
        }

        public float TotalWidth { get; private set; }

        /// <summary>Raised after each paint, once TotalWidth is known.</summary>
        public event PaintEventHandler OnPaintCallback;

        public CustomLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        }

        private float SpacingPx => Font.SizeInPoints * 96f / 72f * letterSpacing / 1000f;

        private float MeasureSpaced()
        {
            float width = 0;
            string text = Text ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                width += TextRenderer.MeasureText(text[i].ToString(), Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                if (i < text.Length - 1) width += SpacingPx;
            }
            return Math.Max(0, width);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            TotalWidth = MeasureSpaced();
            return new Size((int)Math.Ceiling(TotalWidth) + Padding.Horizontal, Font.Height + Padding.Vertical);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (AutoSize) Size = GetPreferredSize(Size.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (BackColor != Color.Transparent)
            {
                using (var back = new SolidBrush(BackColor)) e.Graphics.FillRectangle(back, ClientRectangle);
            }

            string text = Text ?? string.Empty;
            float x = Padding.Left;
            int y = Padding.Top + Math.Max(0, (ClientSize.Height - Padding.Vertical - Font.Height) / 2);
            for (int i = 0; i < text.Length; i++)
            {
                string ch = text[i].ToString();
                TextRenderer.DrawText(e.Graphics, ch, Font, new Point((int)Math.Round(x), y), ForeColor, TextFormatFlags.NoPadding);
                x += TextRenderer.MeasureText(e.Graphics, ch, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                if (i < text.Length - 1) x += SpacingPx;
            }
            TotalWidth = x - Padding.Left;

            OnPaintCallback?.Invoke(this, e);
        }
    }
}
