using System;
using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;
using APIClient.Interfaces;
using BeltaDex.CustomControls;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using NLog;

namespace BeltaDex
{
    /// <summary>
    /// The sign-in window, shown instead of the main window while no user is signed in. Its Owner
    /// is the MainForm. Signing in goes through IRalviTraApiClient.SignInAsync, which stores the
    /// tokens in the user settings; SignedIn is raised once that has succeeded. A failure shows
    /// the message the API client gives.
    /// </summary>
    public class LoginForm : Form
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly TitleBar titleBar;
        private readonly TextBox userIdTextBox;
        private readonly TextBox passwordTextBox;
        private readonly Label errorLabel;
        private readonly CustomButton loginButton;

        public event Action SignedIn;

        public LoginForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = PdColors.ShellBg;
            Font = new Font("Malgun Gothic", 9.75F);
            Size = DpiHelper.Scale(new Size(1130, 720));
            Text = "필독 에이전트 v2";
            Icon = AppIconProvider.GetIcon();

            titleBar = new TitleBar { Dock = DockStyle.Top };

            var card = new Panel
            {
                BackColor = Color.White,
                Size = DpiHelper.Scale(new Size(380, 400)),
                Anchor = AnchorStyles.None,
            };

            var logo = new PictureBox
            {
                Size = DpiHelper.Scale(new Size(48, 48)),
                Location = new Point((card.Width - DpiHelper.Scale(48)) / 2, DpiHelper.Scale(28)),
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            AppIconProvider.Fill(logo);

            var titleLabel = new Label
            {
                Text = "로그인",
                Font = new Font("Malgun Gothic", 15F, FontStyle.Bold),
                ForeColor = PdColors.Ink900,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, logo.Bottom + DpiHelper.Scale(8), card.Width, DpiHelper.Scale(36)),
            };

            int left = DpiHelper.Scale(32);
            int width = card.Width - left * 2;
            var userIdLabel = new Label { Text = "아이디", ForeColor = PdColors.Ink700, AutoSize = true, Location = new Point(left, titleLabel.Bottom + DpiHelper.Scale(14)) };
            userIdTextBox = new TextBox { Location = new Point(left, userIdLabel.Bottom + DpiHelper.Scale(4)), Width = width };
            var passwordLabel = new Label { Text = "비밀번호", ForeColor = PdColors.Ink700, AutoSize = true, Location = new Point(left, userIdTextBox.Bottom + DpiHelper.Scale(12)) };
            passwordTextBox = new TextBox { Location = new Point(left, passwordLabel.Bottom + DpiHelper.Scale(4)), Width = width, UseSystemPasswordChar = true };

            errorLabel = new Label
            {
                ForeColor = PdColors.Danger,
                Bounds = new Rectangle(left, passwordTextBox.Bottom + DpiHelper.Scale(8), width, DpiHelper.Scale(36)),
            };

            loginButton = new CustomButton
            {
                Text = "로그인",
                Bounds = new Rectangle(left, errorLabel.Bottom + DpiHelper.Scale(4), width, DpiHelper.Scale(42)),
                BackgroundColor = PdColors.Ink700,
                BorderColor = PdColors.Ink700,
                TextColor = Color.White,
                BorderRadius = 5,
                Cursor = Cursors.Hand,
            };
            loginButton.Click += LoginButton_Click;
            AcceptButton = loginButton;

            card.Controls.AddRange(new Control[] { logo, titleLabel, userIdLabel, userIdTextBox, passwordLabel, passwordTextBox, errorLabel, loginButton });

            var body = new Panel { Dock = DockStyle.Fill, BackColor = PdColors.ShellBg };
            body.Controls.Add(card);
            // The card stays in the middle of the window at any window size.
            body.Resize += (s, e) => card.Location = new Point((body.Width - card.Width) / 2, (body.Height - card.Height) / 2);

            Controls.Add(body);
            Controls.Add(titleBar);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            titleBar.ShowAllElementsSmooth();
            userIdTextBox.Focus();
        }

        private async void LoginButton_Click(object sender, EventArgs e)
        {
            errorLabel.Text = string.Empty;
            loginButton.Enabled = false;
            try
            {
                var apiClient = ServiceResolver.Resolve<IRalviTraApiClient>();
                var result = await apiClient.SignInAsync(userIdTextBox.Text.Trim(), passwordTextBox.Text);
                if (string.IsNullOrEmpty(result?.AccessToken))
                {
                    errorLabel.Text = Resources.GenericErrorMessage;
                    return;
                }

                logger.Info("User signed in");
                passwordTextBox.Text = string.Empty;
                SignedIn?.Invoke();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Sign-in failed");
                errorLabel.Text = ex.Message;
            }
            finally
            {
                if (!IsDisposed) loginButton.Enabled = true;
            }
        }
    }
}
