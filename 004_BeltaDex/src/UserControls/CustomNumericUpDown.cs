using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.Helpers;
using BeltaDex.Properties;

namespace BeltaDex.UserControls
{
    /// <summary>
    /// Integer spin box. Value always stays within [Minimum, Maximum], which default to 0 and 500.
    /// A held arrow button or Up/Down key steps by one immediately, then once per timer tick.
    /// </summary>
    public class CustomNumericUpDown : UserControl
    {
        // Properties
        private int _value;

        private int _max = 500;
        private int _min;
        private Timer increaseTimer;
        private Timer decreaseTimer;
        private bool _isIncreasing;
        private bool _isDecreasing;

        // Font the cached glyph offset was measured for (see GlyphCenterOffset)
        private Font _glyphOffsetFont;
        
        Image numericTextbox = ImageUtils.ByteArrayToImage(IconsResource.NumericTextbox);
        Image numericTextboxDisabled = ImageUtils.ByteArrayToImage(IconsResource.NumericTextboxDisabled);

        // Vertical nudge (px) that re-centers the digits' actual ink inside the
        // field (see GlyphCenterOffset). Int.MinValue = not computed yet.
        private int _glyphCenterOffset = int.MinValue;

        /// <summary>
        /// InitializeComponent must run first, because InitializeCustomComponents subscribes to the
        /// buttons and textbox it creates.
        /// </summary>
        public CustomNumericUpDown()
        {
            // Suspend layout for constructor
            this.SuspendLayout();
            InitializeComponent();
            InitializeCustomComponents();
            // Set BorderStyle to None
            BorderStyle = BorderStyle.None;

            // Initialize properties
            Minimum = 0;
            Maximum = 500;
            // _value is already 0, so this setter changes nothing and does not refresh the text.
            // That is why the display is updated explicitly on the next line. The Minimum/Maximum
            // setters above have already disabled the down arrow at 0.
            Value = 0;

            // Update display
            UpdateValueDisplay();
            // These are WinForms timers, so ticks run on the UI thread and may touch controls
            // directly. At 100 ms, a held arrow moves about 10 steps per second.
            increaseTimer = new Timer();
            increaseTimer.Interval = 100;
            increaseTimer.Tick += IncreaseTimer_Tick;
            decreaseTimer = new Timer();
            decreaseTimer.Interval = 100;
            decreaseTimer.Tick += DecreaseTimer_Tick;
            
            // Apply DPI-scaled font
            textValue.Font = new Font("Malgun Gothic", DpiHelper.Scale(13f), FontStyle.Regular, GraphicsUnit.Pixel, 0);

            // Re-center the digits for the current DPI (font may already be set by the
            // designer / above, and layout runs again when the control is sized/measured).
            LayoutTextValue();
            
            backgroundPanel.BackgroundImage = numericTextbox;
            backgroundPanel.BackgroundImageLayout = ImageLayout.Zoom;
            
            // Cursor Hover
            buttonUp.MouseEnter += (s, e) =>
            {
                buttonUp.Cursor = Cursors.Hand;
            };
            buttonUp.MouseLeave += (s, e) =>
            {
                buttonUp.Cursor = Cursors.Default;
            };
            buttonDown.MouseEnter += (s, e) =>
            {
                buttonDown.Cursor = Cursors.Hand;
            };
            buttonDown.MouseLeave += (s, e) =>
            {
                buttonDown.Cursor = Cursors.Default;
            };
            EnabledChanged += (s, e) =>
            {
                if (Enabled)
                {
                    backgroundPanel.BackgroundImage = numericTextbox;
                    textValue.ReadOnly = false;
                    textValue.BackColor = Color.White;
                    textValue.ForeColor = SystemColors.WindowText;
                }
                else
                {
                    backgroundPanel.BackgroundImage = numericTextboxDisabled;
                    textValue.ReadOnly = true;
                    textValue.BackColor = PdColors.Ink100;
                    textValue.ForeColor = SystemColors.GrayText;
                }
            };
            // Move the background panel to the end of the z-order so the
            // text and arrow children draw on top of it.
            Controls.Add(backgroundPanel);
            Controls.SetChildIndex(backgroundPanel, Controls.Count - 1);

            // Resume layout
            this.ResumeLayout(false);
        }

        // Vertically centers the textbox, then nudges it so its *visible* digits
        // land on the field's optical center. A TextBox draws its glyphs in a fixed
        // line box with internal top padding and real ink below the em-height cap,
        // so plain (Height - textHeight)/2 still leaves the "0" above the box's
        // optical midline, and the line-box padding shifts with the DPI-scaled font
        // size. The corrective offset is measured from the actual rendered ink.
        // Called on init and after layout.
        private void LayoutTextValue()
        {
            // Layout can run before InitializeComponent has assigned textValue.
            if (textValue == null) return;
            // Math.Max keeps the box from moving above the top edge. Example: Height 40, box
            // height 18, offset 2 gives (40 - 18) / 2 - 2 = 9.
            textValue.Location = new Point(
                textValue.Location.X,
                Math.Max(0, (Height - textValue.Height) / 2 - GlyphCenterOffset()));
        }

        // Vertical nudge (in px) that slides the textbox so its digits' *actual ink*
        // is centered in the box. A bare "(h - glyphH)/2" still looks off because a
        // GDI text glyph's ink is not centered in the font line box — the digits sit
        // high in their cell — and that ink/cell mismatch changes with the DPI-scaled
        // font size. Instead of guessing a constant, render the digits off-screen with
        // the exact same renderer/font and measure the top/bottom ink rows of the
        // actual "0" glyph; the nudge is the ink-center minus the box-center. The
        // result is cached per font.
        private int GlyphCenterOffset()
        {
            var font = textValue?.Font;
            if (font == null) return 0;
            // The cache is keyed by Font reference. Assigning any new Font object, even an
            // identical one, triggers a fresh measurement.
            if (_glyphCenterOffset != int.MinValue && ReferenceEquals(_glyphOffsetFont, font))
                return _glyphCenterOffset;

            // These are stored before measuring. If the font height is not positive or drawing
            // throws, 0 stays cached for this font and is not retried.
            _glyphOffsetFont = font;
            _glyphCenterOffset = 0;   // fail-safe if measurement fails
            try
            {
                int height = font.Height;
                if (height <= 0) return 0;

                // Render at least one digit wide and scan ink rows (dark pixels on a
                // white background).
                using (var bmp = new Bitmap(height * 2, height))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Untouched pixels stay white, so only pixels drawn by the glyph fall below
                    // the threshold.
                    g.Clear(Color.White);
                    // Same renderer as the textbox (GDI / ClearType).
                    TextRenderer.DrawText(g, "0", font, new Point(0, 0),
                        Color.Black, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                    int inkTop = -1, inkBottom = -1;
                    for (int y = 0; y < height; y++)
                    {
                        // Only whether a row holds any ink matters, so the scan breaks at the
                        // first dark pixel in each row.
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Only the red channel is compared, so a coloured ClearType fringe
                            // counts as ink only if its red is below 128.
                            if (c.R < 128) // dark ink
                            {
                                if (inkTop < 0) inkTop = y;
                                inkBottom = y;
                                break;
                            }
                        }
                    }

                    // Example: height 18 with ink on rows 5..15 gives (5 + 15 + 1) / 2 - 9 = 1, so
                    // the box moves up 1 px. If no dark pixel is found, the offset stays 0.
                    if (inkTop >= 0)
                    {
                        // +1: inclusive→exclusive band; bmp spans the text box height
                        _glyphCenterOffset = (inkTop + inkBottom + 1) / 2 - height / 2;
                    }
                }
            }
            catch
            {
                _glyphCenterOffset = 0;
            }
            return _glyphCenterOffset;
        }

        // Re-center when the control is laid out at its final size (autosize runs
        // after the constructor's initial layout).
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Base layout runs first so anchored and docked children are placed before the textbox
            // is re-centered.
            base.OnLayout(e);
            LayoutTextValue();
        }

        // Properties
        public int Value
        {
            get { return _value; }
            set
            {
                // The upper bound is applied first, then the lower one. Example with 0..500: 600
                // becomes 500 and -3 becomes 0. The display and buttons refresh only on an actual
                // change.
                int newValue = Math.Max(_min, Math.Min(_max, value));
                if (newValue != _value)
                {
                    _value = newValue;
                    UpdateValueDisplay();
                    UpdateButtonStates();
                }
            }
        }

        public int Minimum
        {
            get { return _min; }
            set
            {
                // Changing a bound only updates arrow enablement. Value is re-clamped on its next
                // assignment.
                _min = value;
                UpdateButtonStates();
            }
        }

        public int Maximum
        {
            get { return _max; }
            set
            {
                _max = value;
                UpdateButtonStates();
            }
        }


        private void InitializeCustomComponents()
        {
            this.SuspendLayout();
            // Setup textbox events
            textValue.KeyPress += TxtNumberOnly_KeyPress;

            // Setup button events
            buttonUp.MouseDown += buttonUp_MouseDown;
            buttonUp.MouseUp += buttonUp_MouseUp;
            buttonUp.MouseLeave += buttonUp_MouseLeave;
            buttonUp.Paint += ButtonUp_Paint;

            buttonDown.MouseDown += buttonDown_MouseDown;
            buttonDown.MouseUp += buttonDown_MouseUp;
            buttonDown.MouseLeave += buttonDown_MouseLeave;
            buttonDown.Paint += ButtonDown_Paint;

            textValue.TextChanged += textValue_TextChanged;
            textValue.KeyDown += textValue_KeyDown;
            textValue.KeyUp += textValue_KeyUp;

            // Add controls to form
            this.Controls.Add(textValue);

            this.ResumeLayout(false);
        }

        // Paint event handlers
        private void ButtonUp_Paint(object sender, PaintEventArgs e)
        {
            DrawArrow(e.Graphics, buttonUp.ClientRectangle, true);
        }

        private void ButtonDown_Paint(object sender, PaintEventArgs e)
        {
            DrawArrow(e.Graphics, buttonDown.ClientRectangle, false);
        }

        // Lucide chevron-down (24 viewBox) around the control center, rotated
        // by 180 deg for the "up" button. The spinner arrows are intentionally
        // small: the chevron is ~8 design px around the control center.
        private void DrawArrow(Graphics g, Rectangle bounds, bool isUp)
        {
            // This is 8 px at 96 DPI, scaled by DpiHelper. A non-positive size draws nothing.
            int size = DpiHelper.Scale(8);
            if (size <= 0) return;

            // Save/Restore keeps the transform and smoothing from leaking into the rest of the
            // button's painting.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float cx = bounds.X + bounds.Width / 2f;
                float cy = bounds.Y + bounds.Height / 2f;
                g.TranslateTransform(cx, cy);
                // Rotation happens about the translated origin, so the flipped chevron stays
                // centered in the button.
                if (isUp) g.RotateTransform(180f);

                LucideIcon.Draw(
                    g,
                    "M19.36 8.64L12 16L4.64 8.64",
                    new Rectangle(-size / 2, -size / 2, size, size),
                    PdGlyph.SelectArrow,
                    3f,
                    System.Drawing.Drawing2D.LineJoin.Round);
            }
            finally
            {
                g.Restore(state);
            }
        }

        // Event handlers
        private void TxtNumberOnly_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Letters and symbols are blocked. Control keys such as Backspace pass, and '-' is
            // accepted only with the caret at position 0.
            if (!Char.IsControl(e.KeyChar) && !Char.IsDigit(e.KeyChar)
                && !(e.KeyChar == '-' && ((TextBox)sender).SelectionStart == 0)) 
            {
                e.Handled = true;
            }
        }

        private void Increase()
        {
            // This goes through the Value setter, so a held arrow stops changing at Maximum (or
            // Minimum for Decrease).
            Value += 1;
        }

        private void Decrease()
        {
            Value -= 1;
        }

        private void UpdateValueDisplay()
        {
            // Temporarily remove TextChanged to avoid recursion
            textValue.TextChanged -= textValue_TextChanged;
            try
            {
                textValue.Text = _value.ToString();
                textValue.SelectionStart = textValue.Text.Length;
            }
            finally
            {
                // Re-subscribed in finally so an exception while setting Text cannot leave the box
                // without its handler.
                textValue.TextChanged += textValue_TextChanged;
            }
        }

        private void UpdateButtonStates()
        {
            buttonUp.Enabled = _value < _max;
            buttonDown.Enabled = _value > _min;
        }

        private void textValue_TextChanged(object sender, EventArgs e)
        {
            // Any '-' is removed, so text that survives this handler never holds a minus sign.
            if (textValue.Text.Contains("-"))
            {
                textValue.Text = textValue.Text.Replace("-", "");
            }

            if (string.IsNullOrEmpty(textValue.Text))
            {
                // Cleared text becomes "0". The Value setter then raises it to Minimum if Minimum
                // is above 0.
                textValue.Text = "0";
            }

            // Digits too long for int fail to parse. The typed text then stays and Value keeps its
            // previous number.
            if (int.TryParse(textValue.Text, out int result))
            {
                // Clamp to max
                if (result > _max)
                {
                    // Only Maximum is clamped in the text here. A value below Minimum is raised by
                    // the Value setter.
                    result = _max;
                }
                textValue.Text = result.ToString();
                // Only update value, don't change display format again
                Value = result;
            }
            // Always keep caret at end
            textValue.SelectionStart = textValue.TextLength;
        }

        private void IncreaseTimer_Tick(object sender, EventArgs e)
        {
            // The flag is checked so a tick that fires after a stop does nothing.
            if (_isIncreasing)
            {
                Increase();
            }
        }

        private void DecreaseTimer_Tick(object sender, EventArgs e)
        {
            if (_isDecreasing)
            {
                Decrease();
            }
        }
        private void textValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Windows repeats KeyDown while a key is held. The flag ignores those repeats so only
            // the 100 ms timer sets the rate.
            if (e.KeyCode == Keys.Up && !_isIncreasing)
            {
                // Prevent the textbox from handling the key press
                e.SuppressKeyPress = true;
                _isIncreasing = true;
                Increase();
                increaseTimer.Start();
            }
            else if (e.KeyCode == Keys.Down && !_isDecreasing)
            {
                e.SuppressKeyPress = true;
                _isDecreasing = true;
                Decrease();
                decreaseTimer.Start();
            }
        }

        private void textValue_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                _isIncreasing = false;
                increaseTimer.Stop();
            }
            else if (e.KeyCode == Keys.Down)
            {
                _isDecreasing = false;
                decreaseTimer.Stop();
            }
            // Keep caret at end after key movement
            textValue.SelectionStart = textValue.TextLength;
        }

        private void buttonUp_MouseUp(object sender, MouseEventArgs e)
        {
            _isIncreasing = false;
            increaseTimer.Stop();
        }

        private void buttonUp_MouseDown(object sender, MouseEventArgs e)
        {
            // The flag ensures that a repeated MouseDown starts only one step and one timer.
            if (!_isIncreasing)
            {
                _isIncreasing = true;
                Increase();
                increaseTimer.Start();
            }
        }

        private void buttonDown_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_isDecreasing)
            {
                _isDecreasing = true;
                Decrease();
                decreaseTimer.Start();
            }
        }

        private void buttonDown_MouseUp(object sender, MouseEventArgs e)
        {
            _isDecreasing = false;
            decreaseTimer.Stop();
        }
        
        /// <summary>
        /// Leaving the button ends the repeat the same way releasing it does.
        /// </summary>
        private void buttonUp_MouseLeave(object sender, EventArgs e)
        {
            _isIncreasing = false;
            increaseTimer.Stop();
        }

        private void buttonDown_MouseLeave(object sender, EventArgs e)
        {
            _isDecreasing = false;
            decreaseTimer.Stop();
        }
        
        private void buttonUp_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                // Marking Up as an input key lets the button receive it instead of the key moving
                // focus.
                e.IsInputKey = true;
            }
        }

        private System.ComponentModel.IContainer components = null;
        private Button buttonUp;
        private Button buttonDown;
        private TextBox textValue;
        private Panel backgroundPanel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            buttonUp = new Button();
            buttonDown = new Button();
            textValue = new TextBox();
            backgroundPanel = new Panel();
            backgroundPanel.SuspendLayout();
            SuspendLayout();
            // 
            // buttonUp
            // 
            buttonUp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonUp.BackColor = Color.White;
            buttonUp.Location = new Point(39, 2);
            buttonUp.Name = "buttonUp";
            buttonUp.Size = new Size(15, 14);
            buttonUp.TabIndex = 0;
            buttonUp.UseVisualStyleBackColor = false;
            buttonUp.MouseDown += buttonUp_MouseDown;
            buttonUp.MouseLeave += buttonUp_MouseLeave;
            buttonUp.MouseUp += buttonUp_MouseUp;
            buttonUp.PreviewKeyDown += buttonUp_PreviewKeyDown;
            // 
            // buttonDown
            // 
            buttonDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonDown.BackColor = Color.White;
            buttonDown.Location = new Point(39, 24);
            buttonDown.Name = "buttonDown";
            buttonDown.Size = new Size(15, 14);
            buttonDown.TabIndex = 1;
            buttonDown.TextImageRelation = TextImageRelation.TextBeforeImage;
            buttonDown.UseVisualStyleBackColor = false;
            buttonDown.MouseDown += buttonDown_MouseDown;
            buttonDown.MouseLeave += buttonDown_MouseLeave;
            buttonDown.MouseUp += buttonDown_MouseUp;
            // 
            // textValue
            // 
            textValue.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            textValue.BackColor = Color.White;
            textValue.BorderStyle = BorderStyle.None;
            textValue.Font = new Font("Malgun Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            textValue.Location = new Point(10, 12);
            textValue.MaximumSize = new Size(26, 18);
            textValue.Name = "textValue";
            textValue.ScrollBars = ScrollBars.Horizontal;
            textValue.Size = new Size(22, 18);
            textValue.TabIndex = 2;
            textValue.WordWrap = false;
            textValue.TextChanged += textValue_TextChanged;
            textValue.KeyDown += textValue_KeyDown;
            textValue.KeyUp += textValue_KeyUp;
            // 
            // backgroundPanel
            // 
            backgroundPanel.BackColor = Color.White;
            backgroundPanel.Controls.Add(buttonUp);
            backgroundPanel.Controls.Add(buttonDown);
            backgroundPanel.Dock = DockStyle.Fill;
            backgroundPanel.Location = new Point(0, 0);
            backgroundPanel.Name = "backgroundPanel";
            backgroundPanel.Size = new Size(56, 40);
            backgroundPanel.TabIndex = 3;
            // 
            // CustomNumericUpDown
            // 
            AutoScaleMode = AutoScaleMode.None;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = PdColors.ShellBg;
            Controls.Add(textValue);
            Controls.Add(backgroundPanel);
            Name = "CustomNumericUpDown";
            Size = new Size(56, 40);
            backgroundPanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
