using System;
using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.Helpers;
using NLog;

namespace BeltaDex
{
    /// <summary>
    /// The start-up splash, shown on the starting thread before the start-up work; its status and
    /// its closing are handled once Application.Run(MainForm) pumps messages. It is not shown when
    /// the program restarts after a logout, nor when an installer hook started the program.
    /// UpdateStatusSafe and CloseSplashForm may be called from any thread, with or without a splash.
    /// </summary>
    public class SplashForm : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static SplashForm instance;
        private static bool isRestarting;
        private static bool isRegularStartup = true;

        private readonly Label statusLabel;

        private SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            Size = DpiHelper.Scale(new Size(420, 260));

            var logo = new PictureBox
            {
                Size = DpiHelper.Scale(new Size(64, 64)),
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            logo.Location = new Point((ClientSize.Width - logo.Width) / 2, DpiHelper.Scale(48));
            AppIconProvider.Fill(logo);

            var titleLabel = new Label
            {
                Text = "필독 에이전트 v2",
                Font = new Font("Malgun Gothic", 14F, FontStyle.Bold),
                ForeColor = PdColors.Ink900,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, logo.Bottom + DpiHelper.Scale(12), ClientSize.Width, DpiHelper.Scale(32)),
            };

            statusLabel = new Label
            {
                Font = new Font("Malgun Gothic", 9F),
                ForeColor = PdColors.Ink700,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, titleLabel.Bottom + DpiHelper.Scale(16), ClientSize.Width, DpiHelper.Scale(24)),
            };

            Controls.Add(logo);
            Controls.Add(titleLabel);
            Controls.Add(statusLabel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(PdColors.Ink300)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        public static void SetRestartingStatus(bool restarting)
        {
            isRestarting = restarting;
        }

        public static void SetRegularStartup(bool regularStartup)
        {
            isRegularStartup = regularStartup;
        }

        public static void ShowSplashForm()
        {
            if (isRestarting || !isRegularStartup || instance != null)
            {
                return;
            }

            // On the starting thread: a message loop of its own on another thread would, on
            // ending, raise Application.ApplicationExit under Mono, which Program takes as the exit.
            try
            {
                instance = new SplashForm();
                instance.Show();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                instance = null;
                logger.Warn(ex, "Splash screen failed");
            }
        }

        public static void UpdateStatusSafe(string status)
        {
            var splash = instance;
            if (splash == null) return;
            try
            {
                if (splash.IsHandleCreated && !splash.IsDisposed)
                {
                    splash.BeginInvoke(new Action(() => splash.statusLabel.Text = status ?? string.Empty));
                }
            }
            catch (InvalidOperationException)
            {
                // The splash closed in the meantime.
            }
        }

        public static void CloseSplashForm()
        {
            var splash = instance;
            instance = null;
            if (splash == null) return;
            try
            {
                if (splash.IsHandleCreated && !splash.IsDisposed)
                {
                    splash.BeginInvoke(new Action(splash.Close));
                }
            }
            catch (InvalidOperationException)
            {
                // The splash closed in the meantime.
            }
        }
    }
}
