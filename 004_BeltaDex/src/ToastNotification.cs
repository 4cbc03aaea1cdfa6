using NLog;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Windows.Forms;
/** @brief RalviTra 에이전트 경량 토스트 알림 폼. */
namespace BeltaDex
{
    /** @brief 우하단에 표시되는 토스트 알림 윈도우. */
    public class ToastNotification : Form
    {
        /** @brief 알림 아이콘 종류를 나타내는 열거형. */
        public enum NotificationType
        {
            Success,
            Warning,
            Error,
            Info,
            Print
        }

        /** @brief 비동기 알림 표시에 사용하는 메시지·타입·지속시간·클릭 URL 컨테이너. */
        public class NotificationInfo
        {
            public string Message { get; set; }
            public NotificationType Type { get; set; }
            public int Duration { get; set; }
            public Uri LaunchUrl { get; set; }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // 창 최소 높이와 하단 여백
        private const int MinHeight = 130;
        private const int BottomPadding = 18;

        // 현재 불투명도
        private double opacity;
        private Timer fadeTimer = new Timer();
        private Timer closeTimer = new Timer();

        // 페이드 인 중인지 페이드 아웃 중인지
        private bool isFadingIn = true;

        // Hover 상태 체크
        private bool isHovered = false;

        // 핀(고정) 상태
        public bool IsPinned { get; private set; } = false;

        // 사용자가 수동으로 위치를 변경했는지
        public bool IsManuallyMoved { get; private set; } = false;

        // 창이 닫히는 중인지 여부
        private bool isClosing = false;

        /** @brief 메시지·타입·지속시간·클릭 URL로 알림을 생성한다. */
        public ToastNotification(string message, NotificationType type = NotificationType.Info, int displayDuration = 3000, Uri launchUrl = null)
        {
            FormBorderStyle = FormBorderStyle.None; // 제목 표시줄 없음
            StartPosition = FormStartPosition.Manual; // 수동 위치 설정
            ShowInTaskbar = false; // 작업 표시줄 숨기기
            TopMost = true; // 항상 최상위
            Size = new Size(360, MinHeight); // 토스트 창 크기
            // Starting at 0 lets the first fade ticks bring the toast in gradually instead of
            // flashing at full opacity.
            Opacity = 0; // 투명도 0에서 페이드 가능하게 시작

            // 창을 우측 하단에 배치
            var screen = Screen.GetWorkingArea(this);
            Location = new Point(screen.Right - this.Width - 10, screen.Bottom - this.Height - 10);

            // 헤더 패널
            Panel headerPanel = new Panel
            {
                Size = new Size(this.Width, 50),
                Location = new Point(0, 0),
                BackColor = Color.White
            };

            // 로고 및 프로그램 이름
            PictureBox logoPictureBox = new PictureBox
            {
                Image = ImageUtils.ByteArrayToImage(IconsResource.RalviTraAppicon16),
                Size = new Size(16, 16),
                Location = new Point(20, 17),
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            PictureBox iconPictureBox = new PictureBox
            {
                Size = new Size(48, 48),
                Location = new Point(20, 60),
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            iconPictureBox.Image = GetIconByType(type);

            Label titleLabel = new Label
            {
                Text = Resources.ZenroZoNotificationTitle,
                Font = new Font("Malgun Gothic", 10, FontStyle.Regular),
                Location = new Point(45, 17),
                AutoSize = true,
                ForeColor = AgentModel.Common.PdColors.Ink900
            };

            Label messageLabel = new Label
            {
                Text = message,
                Font = new Font("Malgun Gothic", 13, FontStyle.Bold),
                Location = new Point(76, 65),
                AutoSize = true,
                MaximumSize = new Size(240, 0),
                ForeColor = AgentModel.Common.PdColors.Ink900
            };

            // X 버튼
            PictureBox closeIconPictureBox = new PictureBox
            {
                Image = ImageUtils.ByteArrayToImage(IconsResource.NotificationClose),
                Size = new Size(16, 16),
                Location = new Point(this.Width - 35, 17),
                Cursor = Cursors.Hand,
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            closeIconPictureBox.Click += (s, e) => { CloseNotification(); };

            // 핀 버튼
            PictureBox pinButton = new PictureBox
            {
                Image = ImageUtils.ByteArrayToImage(IconsResource.NotificationPin),
                Size = new Size(16, 16),
                Location = new Point(this.Width - 60, 17),
                Cursor = Cursors.Hand,
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            pinButton.Click += (s, e) =>
            {
                IsPinned = !IsPinned;
                toggleFadeTimer();
                pinButton.Image = IsPinned ? ImageUtils.ByteArrayToImage(IconsResource.NotificationPinned) : ImageUtils.ByteArrayToImage(IconsResource.NotificationPin);

                // 핀이 꺼질 때 수동이동 상태 초기화
                if (!IsPinned)
                {
                    // Unpinning hands the toast back to automatic placement, so the manual-move
                    // flag no longer applies.
                    IsManuallyMoved = false;
                }
            };

            // 드래그 구현
            bool isDragging = false;
            Point dragStartPoint = Point.Empty;

            headerPanel.MouseDown += (sender, e) =>
            {
                // Dragging is allowed only while pinned; an unpinned toast stays anchored
                // bottom-right.
                if (IsPinned && e.Button == MouseButtons.Left)
                {
                    isDragging = true;
                    // e.X and e.Y are relative to the control that got the press, not the form.
                    // That control moves with the form, so the same point stays under the cursor
                    // and the offset in MouseMove is the drag distance.
                    dragStartPoint = new Point(e.X, e.Y);
                }
            };

            headerPanel.MouseUp += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    isDragging = false;
                }
            };

            headerPanel.MouseMove += (sender, e) =>
            {
                if (isDragging)
                {
                    Point newLocation = Location;
                    // The delta is added to the form location, so moving the pointer 5px right
                    // moves the whole toast 5px right.
                    newLocation.X += e.X - dragStartPoint.X;
                    newLocation.Y += e.Y - dragStartPoint.Y;
                    Location = newLocation;

                    // 수동이동 표시
                    IsManuallyMoved = true;
                }
            };

            // 로고와 타이틀 마우스 이벤트 연결
            logoPictureBox.MouseDown += (sender, e) =>
            {
                if (IsPinned && e.Button == MouseButtons.Left)
                {
                    isDragging = true;
                    dragStartPoint = new Point(e.X, e.Y);
                }
            };

            logoPictureBox.MouseUp += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    isDragging = false;
                }
            };

            logoPictureBox.MouseMove += (sender, e) =>
            {
                if (isDragging)
                {
                    Point newLocation = Location;
                    newLocation.X += e.X - dragStartPoint.X;
                    newLocation.Y += e.Y - dragStartPoint.Y;
                    Location = newLocation;

                    // 수동이동 표시
                    IsManuallyMoved = true;
                }
            };

            titleLabel.MouseDown += (sender, e) =>
            {
                if (IsPinned && e.Button == MouseButtons.Left)
                {
                    isDragging = true;
                    dragStartPoint = new Point(e.X, e.Y);
                }
            };

            titleLabel.MouseUp += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    isDragging = false;
                }
            };

            titleLabel.MouseMove += (sender, e) =>
            {
                if (isDragging)
                {
                    Point newLocation = Location;
                    newLocation.X += e.X - dragStartPoint.X;
                    newLocation.Y += e.Y - dragStartPoint.Y;
                    Location = newLocation;

                    // 수동이동 표시
                    IsManuallyMoved = true;
                }
            };

            headerPanel.Controls.Add(logoPictureBox);
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(closeIconPictureBox);
            headerPanel.Controls.Add(pinButton);

            Controls.Add(headerPanel); // 헤더 패널 추가
            Controls.Add(iconPictureBox);
            Controls.Add(messageLabel);

            // 내용 크기에 맞게 높이 동적 조정
            int contentBottom = messageLabel.Top + messageLabel.PreferredSize.Height;
            // For example, a message label at top 65 with a preferred height of 50 gives 65 + 50 +
            // 18 = 133, so the toast grows past 130. A one-line height of 23 gives 106, so the
            // toast stays at 130.
            this.Height = Math.Max(MinHeight, contentBottom + BottomPadding);

            // 높이가 변했으면 화면 우하단에 다시 배치
            var wa = Screen.GetWorkingArea(this);
            // The first placement used the 130 minimum height. Placing it again keeps the bottom
            // edge 10px above the working area after growth.
            Location = new Point(wa.Right - this.Width - 10, wa.Bottom - this.Height - 10);

            // 클릭 URL이 있으면 창·메시지·아이콘 클릭 시 브라우저로 연다. 핀·X 버튼 클릭과는 별도다.
            if (launchUrl != null)
            {
                Cursor = Cursors.Hand;
                messageLabel.Cursor = Cursors.Hand;
                iconPictureBox.Cursor = Cursors.Hand;
                // Pin and X clicks are handled by their own controls and do not reach these
                // handlers, so they never open the address.
                Click += (s, e) => { OpenLaunchUrlAndClose(launchUrl); };
                messageLabel.Click += (s, e) => { OpenLaunchUrlAndClose(launchUrl); };
                iconPictureBox.Click += (s, e) => { OpenLaunchUrlAndClose(launchUrl); };
            }

            // 마우스 이벤트
            this.MouseEnter += onMouseEnter;
            this.MouseLeave += onMouseLeave;
            // Only the form and the header panel report enter and leave. Icon and message controls
            // sit inside the client rectangle, so the leave check above treats them as still
            // hovered.
            headerPanel.MouseEnter += onMouseEnter;
            headerPanel.MouseLeave += onMouseLeave;

            // 페이드 타이머 설정
            fadeTimer.Interval = 50; // 50ms마다 실행
            fadeTimer.Tick += FadeTimerTick;
            fadeTimer.Start();

            // 닫기 타이머 설정
            closeTimer.Interval = displayDuration; // 일정 시간 후 닫힘
            // The close timer only flips the fade direction; FadeTimerTick does the actual
            // closing. While pinned the timer keeps ticking without effect, so after unpinning the
            // next tick starts the fade-out.
            closeTimer.Tick += (s, e) =>
            {
                if (!IsPinned)
                {
                    closeTimer.Stop();
                    isFadingIn = false;
                }
            };
            // 배경색은 흰색
            this.BackColor = Color.White;

            // 폼이 닫힐 때 ToastNotificationManager에 알림 제거 요청 (CloseNotification 외 경로 포함)
            this.FormClosed += ToastNotification_FormClosed;
        }

        /** @brief 폼이 닫힐 때 Manager 목록에서 이 알림을 제거한다. */
        private void ToastNotification_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs for every close path, including fade-out end, pinned close and an outside
            // Close, so the manager list never keeps a closed toast.
            ToastNotificationManager.RemoveNotification(this);
        }

        /** @brief 알림 타입에 맞는 아이콘 이미지를 반환한다. */
        public static Image GetIconByType(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Success:
                    return ImageUtils.ByteArrayToImage(IconsResource.NotificationSuccess);
                case NotificationType.Warning:
                    return ImageUtils.ByteArrayToImage(IconsResource.NotificationWarning);
                case NotificationType.Error:
                    return ImageUtils.ByteArrayToImage(IconsResource.NotificationError);
                case NotificationType.Print:
                    return ImageUtils.ByteArrayToImage(IconsResource.NotificationPrint);
                // Info and any value not listed fall back to the info icon.
                default:
                    return ImageUtils.ByteArrayToImage(IconsResource.NotificationInfo);
            }
        }

        /** @brief 원형 배경 + 텍스트로 합성된 32×32 비트맵을 생성한다. */
        public static Image CreateIconImage(string text, Color foreColor, Color backColor)
        {
            // The caller owns the returned bitmap and must dispose it.
            Bitmap bitmap = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // 원형 배경 그리기
                using (SolidBrush backgroundBrush = new SolidBrush(backColor))
                {
                    g.FillEllipse(backgroundBrush, 0, 0, 32, 32);
                }

                // 텍스트 그리기
                using (Font font = new Font("Arial", 14, FontStyle.Bold))
                {
                    using (StringFormat format = new StringFormat())
                    {
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;

                        using (SolidBrush textBrush = new SolidBrush(foreColor))
                        {
                            g.DrawString(text, font, textBrush, new RectangleF(0, 0, 32, 38), format);
                        }
                    }
                }
            }
            return bitmap;
        }

        /** @brief 페이드 인/아웃 틱. 불투명도를 조정하고 0 이하 시 닫는다. */
        private void FadeTimerTick(object sender, EventArgs e)
        {
            if (isFadingIn)
            {
                // Fade-in keeps running on every 50ms tick and never stops itself, so opacity
                // climbs 0.1 per tick and the cap below is applied again each time. This lets a
                // toast that already sits at 0.7 rise on to 1.0 once the pointer hovers it or it
                // gets pinned.
                opacity += 0.1; // 불투명도 증가
                if (!isHovered && !IsPinned)
                {
                    // Seven ticks reach the 0.7 cap, about 350ms at the 50ms interval. If hover
                    // ends, the value is clamped straight back from 1.0 to 0.7 on the next tick.
                    opacity = Math.Min(opacity, 0.7); // hover·pin 상태가 아니면 최대 70%
                }
                else
                {
                    opacity = Math.Min(opacity, 1); // hover 또는 pin 상태면 최대 100%
                }
            }
            else
            {
                // Fade-out starts from whatever the field holds, so from 0.7 it takes about seven
                // ticks, roughly 350ms, to reach zero.
                opacity -= 0.1; // 불투명도를 줄여 페이드 아웃
                if (opacity <= 0)
                {
                    fadeTimer.Stop(); // 페이드 끝나면 타이머 종료
                    // Close raises FormClosed, which removes this toast from
                    // ToastNotificationManager. Returning here skips writing a non-positive
                    // Opacity to a form that is closing.
                    this.Close(); // 여기서 실제 폼을 닫아 줌
                    return;
                }
            }

            // 창 투명도 업데이트
            Opacity = opacity;
        }

        // 외부에서 CloseNotification()메서드를 호출하면 로직대로 창 닫아주는 메서드
        public void CloseNotification()
        {
            // isClosing guards against a second call, such as the X button after a launch-URL
            // click, starting another close.
            if (isClosing) return; // 이미 창이 닫히는 중이면 메서드 실행 중단

            if (IsPinned) // 만약 pin 상태라면 바로 창 닫히게
            {
                // A pinned toast has its fade timer stopped, so fading out would never finish;
                // closing directly is the only way it goes away.
                this.Close(); // 창을 바로 닫음
            }
            else // pin 상태가 아니면 창을 조금씩 페이드아웃 시키다가 닫음
            {
                // Fade-out only runs while fadeTimer is running, which holds whenever the toast is
                // not pinned.
                isFadingIn = false;
            }

            isClosing = true;
        }

        /** @brief 마우스 진입 시 isHovered=true. */
        private void onMouseEnter(object sender, EventArgs e)
        {
            isHovered = true;  // Hover 상태 활성화
        }

        /** @brief 마우스 이탈 시 커서 위치를 재확인해 isHovered를 갱신한다. */
        private void onMouseLeave(object sender, EventArgs e)
        {
            // Mouse가 Control 또는 Control Hierarchy의 영역에서 벗어났을 때만 처리
            Point clientMousePoint = Control.MousePosition;
            clientMousePoint = PointToClient(clientMousePoint);

            // MouseLeave also fires when the pointer moves from the form onto a child control.
            // Checking the real cursor position keeps hover true while the pointer is still inside
            // the toast.
            if (!ClientRectangle.Contains(clientMousePoint))
            {
                isHovered = false;  // Hover 상태 비활성화
            }
        }

        // IsPinned가 true일 때 fadeTimer를 멈추도록 설정
        private void toggleFadeTimer()
        {
            if (IsPinned)
            {
                // Stopping the fade timer freezes the toast fully visible. The opacity field keeps
                // its old value, so unpinning resumes fading from that value, not from 1.0.
                fadeTimer.Stop();
                Opacity = 1.0; // 화면에 보이게 하기 위해 1.0 투명도
            }
            else
            {
                // Restarting on unpin resumes the direction already chosen: a toast whose close
                // timer or CloseNotification already ran fades out at once.
                fadeTimer.Start();
            }
        }

        private void OpenLaunchUrlAndClose(Uri uri)
        {
            try
            {
                // UseShellExecute hands the absolute URI to the shell, which opens it with the
                // default handler, usually the browser.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to open the address is only logged; the toast still closes below.
                logger.Warn(ex, "알림에서 주소를 열지 못했습니다: " + uri?.ToString());
            }

            // With a pinned toast this closes immediately; otherwise it fades out.
            CloseNotification();
        }

        public void StartAutoCloseTimer()
        {
            closeTimer?.Start();
        }
    }
}
