/*
 * A custom title bar for a borderless window: it draws the app icon, title and version, and
 * handles minimize, maximize, restore and close, plus double-click and drag on the caption area.
 * OnLoad finds the host form and subscribes to its Resize. The mouse-down, move, double-click and
 * resize handlers then share the isMaximized, drag and click-timing fields. "Maximized" here means
 * a borderless form sized to the screen's working area with WindowState Normal, so the taskbar
 * stays visible. That state is checked through isMaximized, the form's WindowState, a size
 * comparison and the shared FormStateManager value.
 */
using AgentModel.Common;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using BeltaDex.Helpers;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// Every child control starts hidden in InitializeComponent and is revealed through
    /// ShowAllElementsSmooth. The title bar therefore stays blank until a handle exists and that
    /// queued call runs.
    /// </summary>
    public class TitleBar : UserControl
    {
        // 상수 및 필드 정의
        private readonly Color buttonHoverColor = PdColors.Ink300;

        /// <summary>
        /// The host form, found in OnLoad through FindForm or supplied earlier through
        /// EnsureCurrentForm. Every window command returns early or does nothing while it is null.
        /// </summary>
        private Form? ralvitraFormApp;
        /// <summary>
        /// Time of the last left press that started a drag attempt. It is compared against the
        /// system double-click time, and set to MinValue after a double-click so the next press
        /// always counts as a fresh first click.
        /// </summary>
        private DateTime lastClickTime = DateTime.MinValue;
        /// <summary>
        /// The restore size in DPI-scaled pixels. It is used by RestoreToDefaultSize,
        /// ResizeDownButton_Click and the error path of MaximizeApp.
        /// </summary>
        private readonly Size DefaultWindowSize = Helpers.DpiHelper.Scale(new Size(1130, 720));
        /// <summary>
        /// True while the form is considered to fill the working area. It is kept in step with the
        /// form by the button handlers, the double-click handler and RalvitraFormApp_Resize, and
        /// decides whether a drag first restores the window.
        /// </summary>
        private bool isMaximized = false;

        // 메모리 최적화: 이미지 캐싱
        private Image? closeNormalImage;
        private Image? closeHoverImage;
        private Image? minimizeImage;
        private Image? maximizeImage;
        private Image? resizeDownImage;

        // 드래그 상태 관리
        private bool isDoubleClick = false;
        /// <summary>
        /// Press position in the coordinates of the control that received the press. The drag
        /// threshold in PanelTitleBar_MouseMove is measured from this point.
        /// </summary>
        private Point mouseDownLocation = Point.Empty;
        private bool isDragging = false;
        /// <summary>
        /// The control that received the current left press. MouseMove and MouseUp handlers are
        /// attached only to it, and RemoveMouseHandlers detaches them from it, so it must not be
        /// replaced before they are removed.
        /// </summary>
        private Control? currentControl;

        // 디자이너 컨트롤
        private IContainer? components;
        private Panel PanelTitleBar;
        private PictureBox AppIcon;
        private Label AppVersion;
        private Panel PanelAppTitle;
        private Panel PanelAppControls;
        private Button ResizeDownButton;
        private Button MinimizeButton;
        private Button MaximizeButton;
        private Button CloseButton;
        private CustomLabel AppTitle;

        /// <summary>
        /// Double buffering and the composited window style together reduce flicker while the
        /// window is resized and children are toggled.
        /// </summary>
        public TitleBar()
        {
            // 더블버퍼링 설정
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            UpdateStyles();

            // The designer controls must exist before SetupAppInfo, SetupButtonImages and
            // SetupButtonEvents run, because all three touch those fields.
            InitializeComponent();

            // 앱 아이콘 설정
            AppIcon.SizeMode = PictureBoxSizeMode.Zoom;

            SetupAppInfo();
            SetupButtonImages();
            SetupButtonEvents();

            // 패딩 및 마진: 좌우 1px씩만. 위·아래 inset 두지 않고 콘텐츠가 끝까지 채우도록.
            PanelTitleBar.Padding = new Padding(1, 0, 1, 0);
            Margin = new Padding(0);
            Padding = new Padding(0);
            // VisibleChanged hides or reveals all children together with the title bar itself.
            this.VisibleChanged += TitleBar_VisibleChanged;
            // If the handle has not been created yet, this call returns without queuing anything.
            // In that case the children are revealed later through VisibleChanged or by the form
            // calling ShowAllElementsSmooth.
            ShowAllElementsSmooth();
        }

        /// <summary>
        /// Runs when the control first loads. It binds to the host form and matches the button pair
        /// to the form's state, or, for MainForm, to the state stored in FormStateManager.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // This overwrites any form supplied earlier through EnsureCurrentForm.
            ralvitraFormApp = this.FindForm();
            if (ralvitraFormApp != null)
            {
                ralvitraFormApp.Resize += RalvitraFormApp_Resize;

                // 부모 컨테이너에 독 설정하여 자동으로 너비 조정되도록 함
                this.Dock = DockStyle.Top;

                // The designer sets a minimum width of 848, so FitWidthToParent clears that
                // minimum before matching the form's client width.
                FitWidthToParent(); // 부모 컨테이너의 너비에 맞게 조정

                // 최대화 여부에 따라 버튼 가시성 설정
                if (ralvitraFormApp.WindowState == FormWindowState.Maximized ||
                    (ralvitraFormApp is MainForm && FormStateManager.Instance.WindowState == FormWindowState.Maximized))
                {
                    isMaximized = true;
                    // Maximizing is deferred through BeginInvoke so the form finishes loading
                    // before its bounds and border are changed.
                    this.BeginInvoke(new Action(() =>
                    {
                        MaximizeApp(ralvitraFormApp);
                        MaximizeButton.Visible = false;
                        ResizeDownButton.Visible = true;
                    }));
                }
                else
                {
                    isMaximized = false;
                    MaximizeButton.Visible = true;
                    ResizeDownButton.Visible = false;
                }
            }
        }

        /// <summary>
        /// Sets the title text with tight letter spacing and places the version label directly
        /// after the rendered title.
        /// </summary>
        private void SetupAppInfo()
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            AppTitle.LetterSpacing = -5.0f;
            AppTitle.Text = "필독 에이전트 v2";
            AppTitle.Location = new Point(AppIcon.Location.X + AppIcon.Width, AppIcon.Location.Y + 3);

            // The title's width is only known once it has been painted, so the version label is
            // repositioned on every paint. It sits 2 scaled pixels right of the title's end and 3
            // scaled pixels lower.
            AppTitle.OnPaintCallback += (sender, e) =>
            {
                AppVersion.BringToFront();
                AppVersion.Location = new Point(AppTitle.Location.X + (int)AppTitle.TotalWidth + Helpers.DpiHelper.Scale(2), AppTitle.Location.Y + Helpers.DpiHelper.Scale(3));
            };

            AppVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Builds the window-control icons once and assigns them over the placeholder images loaded
        /// in InitializeComponent.
        /// </summary>
        private void SetupButtonImages()
        {
            // 창 제어 버튼은 16px Lucide 아이콘, 닫기 버튼은 hover 용 이미지를 따로 둔다.
            int winIconSize = Helpers.DpiHelper.Scale(16);
            float strokeWidth = Helpers.LucideIcon.StrokeFor(winIconSize, 2f, 1.6f);
            var joinRound = LineJoin.Round;

            // The images are cached in fields, so repeated calls reuse the same bitmaps. The close
            // button swaps between two images on hover instead of rendering a new one each time.
            if (closeNormalImage == null)
            {
                closeNormalImage   = Helpers.LucideIcon.Render("M6 6L18 18|M18 6L6 18", winIconSize, Helpers.PdGlyph.WindowControl, strokeWidth, joinRound);
                closeHoverImage    = Helpers.LucideIcon.Render("M6 6L18 18|M18 6L6 18", winIconSize, Helpers.PdGlyph.WindowControlHover, strokeWidth, joinRound);
                minimizeImage      = Helpers.LucideIcon.Render("M6 12h12", winIconSize, Helpers.PdGlyph.WindowControl, strokeWidth, joinRound);
                maximizeImage      = Helpers.LucideIcon.Render("M4 4h16v16H4z", winIconSize, Helpers.PdGlyph.WindowControl, strokeWidth, LineJoin.Miter);
                resizeDownImage    = Helpers.LucideIcon.Render("M3 10h11v11H3z|M10 7.12V3h11v11h-4.12", winIconSize, Helpers.PdGlyph.WindowControl, strokeWidth, LineJoin.Miter);
            }

            // Maximize and restore each get their own image because only one of the two buttons is
            // visible at a time.
            CloseButton.Image    = closeNormalImage;
            MinimizeButton.Image = minimizeImage;
            MaximizeButton.Image = maximizeImage;
            ResizeDownButton.Image = resizeDownImage;

            // 앱 로고 설정 — AppIconProvider.
            Helpers.AppIconProvider.Fill(AppIcon);
        }

        /// <summary>
        /// Wires the button clicks, the double-click toggle, drag start and hover colors.
        /// RemoveAllEventHandlers detaches the same named handlers; the hover lambdas are not
        /// detached.
        /// </summary>
        private void SetupButtonEvents()
        {
            MinimizeButton.Click += MinimizeButton_Click;
            MaximizeButton.Click += MaximizeButton_Click;
            ResizeDownButton.Click += ResizeDownButton_Click;
            CloseButton.Click += CloseButton_Click;

            // 더블 클릭으로 창 크기 조절 (타이틀바)
            PanelTitleBar.DoubleClick += TitleBarDoubleClick;
            PanelAppTitle.DoubleClick += TitleBarDoubleClick;
            PanelAppControls.DoubleClick += TitleBarDoubleClick;
            AppTitle.DoubleClick += TitleBarDoubleClick;
            AppVersion.DoubleClick += TitleBarDoubleClick;
            AppIcon.DoubleClick += TitleBarDoubleClick;

            // 드래그 설정 개선
            SetupTitleBarDragging();

            // 버튼 호버 효과
            MaximizeButton.MouseEnter += (sender, e) => MaximizeButton.BackColor = buttonHoverColor;
            // Each hover color change is paired with a MouseLeave reset to Transparent, so a
            // button never keeps the hover color after the cursor leaves.
            ResizeDownButton.MouseEnter += (sender, e) => ResizeDownButton.BackColor = buttonHoverColor;

            MaximizeButton.MouseLeave += (sender, e) => MaximizeButton.BackColor = Color.Transparent;
            ResizeDownButton.MouseLeave += (sender, e) => ResizeDownButton.BackColor = Color.Transparent;

            MinimizeButton.MouseEnter += (sender, e) => MinimizeButton.BackColor = buttonHoverColor;
            MinimizeButton.MouseLeave += (sender, e) => MinimizeButton.BackColor = Color.Transparent;

            // The close button is the only one that changes both color and icon on hover.
            CloseButton.MouseEnter += (sender, e) =>
            {
                CloseButton.BackColor = PdColors.SystemCloseHover;
                CloseButton.Image = closeHoverImage; // 캐시된 이미지 사용
            };
            CloseButton.MouseLeave += (sender, e) =>
            {
                CloseButton.BackColor = Color.Transparent;
                CloseButton.Image = closeNormalImage; // 캐시된 이미지 사용
            };
        }

        /// <summary>
        /// The same MouseDown handler is attached to every caption element, so a drag can start
        /// from any of them.
        /// </summary>
        private void SetupTitleBarDragging()
        {
            PanelTitleBar.MouseDown += PanelTitleBar_MouseDown;
            PanelAppTitle.MouseDown += PanelTitleBar_MouseDown;
            PanelAppControls.MouseDown += PanelTitleBar_MouseDown;
            AppTitle.MouseDown += PanelTitleBar_MouseDown;
            AppVersion.MouseDown += PanelTitleBar_MouseDown;
            AppIcon.MouseDown += PanelTitleBar_MouseDown;
        }

        // API import 구문
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr windowHandle, int messageId, int wordParameter, int longParameter);

        /// <summary>
        /// Decides whether a left press is the first click of a possible drag or the second click
        /// of a double-click. Only a first click attaches the move and up handlers.
        /// </summary>
        private void PanelTitleBar_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || ralvitraFormApp == null)
                return;

            // 현재 드래그 중인 컨트롤 저장
            currentControl = sender as Control;
            mouseDownLocation = e.Location;

            // Example: with a 500 ms system double-click time, a second press 300 ms after the
            // first sets isDoubleClick. No move handlers are attached, which leaves the
            // DoubleClick event to toggle the window.
            if ((DateTime.Now - lastClickTime).TotalMilliseconds < SystemInformation.DoubleClickTime)
            {
                isDoubleClick = true;
            }
            else
            {
                lastClickTime = DateTime.Now;
                isDoubleClick = false;

                // 타이머 기반 지연 대신 직접 드래그 시작 처리
                isDragging = false;

                // Removing before adding keeps at most one subscription of each handler on the
                // pressed control. Without it, repeated presses would stack handlers and each move
                // would run several times.
                if (currentControl != null)
                {
                    // 이전 이벤트 핸들러 제거 후 새 핸들러 연결
                    RemoveMouseHandlers();
                    currentControl.MouseMove += PanelTitleBar_MouseMove;
                    currentControl.MouseUp += PanelTitleBar_MouseUp;
                }
            }
        }

        /// <summary>
        /// Detaches the move and up handlers from currentControl only. If currentControl is
        /// reassigned first, the old control keeps its handlers.
        /// </summary>
        private void RemoveMouseHandlers()
        {
            if (currentControl != null)
            {
                currentControl.MouseMove -= PanelTitleBar_MouseMove;
                currentControl.MouseUp -= PanelTitleBar_MouseUp;
            }
        }

        /// <summary>
        /// Toggles between the working-area "maximized" state and the default centered size. It
        /// then resets all click and drag state so the second click of the pair cannot start a
        /// drag.
        /// </summary>
        private void TitleBarDoubleClick(object? sender, EventArgs e)
        {
            if (ralvitraFormApp == null)
                return;

            // 두 번 클릭 방지 및 핸들러 제거
            isDoubleClick = false;
            isDragging = false;
            RemoveMouseHandlers();

            // 작업 영역(워킹 에어리어) 정보 가져오기
            var screen = Screen.FromControl(ralvitraFormApp);
            var workingArea = screen.WorkingArea;

            // 현재 최대화 상태 확인 (윈도우 상태 또는 크기로 판단)
            bool maximized = ralvitraFormApp.WindowState == FormWindowState.Maximized ||
                            (ralvitraFormApp.Width >= workingArea.Width &&
                            ralvitraFormApp.Height >= workingArea.Height);

            // The form counts as maximized either by WindowState or by covering the whole working
            // area, because MaximizeApp leaves WindowState at Normal with a working-area-sized
            // form.
            if (maximized)
            {
                // 1. 표준 크기로 복원 (충분히 가시 영역 내에 배치)
                isMaximized = false;
                // 폼을 화면 중앙에 배치하기 위한 중앙 지점 계산
                var centerPoint = new Point(
                    workingArea.X + workingArea.Width / 2,
                    workingArea.Y + workingArea.Height / 2);

                // Layout is suspended around the bounds change and the button swap so they are
                // laid out as one step.
                ralvitraFormApp.SuspendLayout();
                RestoreToDefaultSize(centerPoint);
                MaximizeButton.Visible = true;
                ResizeDownButton.Visible = false;
                ralvitraFormApp.ResumeLayout();
            }
            else
            {
                // 2. 최대화 (WorkArea 크기로 - 작업표시줄 제외)
                isMaximized = true;
                ralvitraFormApp.SuspendLayout();
                MaximizeApp(ralvitraFormApp);
                MaximizeButton.Visible = false;
                ResizeDownButton.Visible = true;
                ralvitraFormApp.ResumeLayout();
            }
            // 메인 폼의 요소 다시 표시
            if (ralvitraFormApp is MainForm m) m.ShowAllElementsSmooth();

            // 더블클릭 상태 완전 리셋
            lastClickTime = DateTime.MinValue;
        }

        // 기본 크기로 복원하는 메서드 (중앙 기준)
        private void RestoreToDefaultSize(Point centerPoint)
        {
            // Restores the default size centered on a given screen point, clamped so the window
            // stays inside that point's working area.
            if (ralvitraFormApp == null)
            {
                return;
            }

            // MaximumSize is reset to 0,0 (no limit) before the size is applied, so a limit left
            // on the form cannot shrink the restored size.
            ralvitraFormApp.SuspendLayout();
            ralvitraFormApp.WindowState = FormWindowState.Normal;
            ralvitraFormApp.FormBorderStyle = FormBorderStyle.None;
            // 최대 크기 제한 해제
            ralvitraFormApp.MaximumSize = new Size(0, 0);

            // 중앙 지점 기준으로 폼 위치 계산
            int left = centerPoint.X - DefaultWindowSize.Width / 2;
            int top = centerPoint.Y - DefaultWindowSize.Height / 2;

            // 화면 경계 체크 및 조정 (중앙 지점이 속한 화면 기준)
            var currentScreen = Screen.FromPoint(centerPoint);
            // Example with a scaled size of 1130x720 and a working area of 0,0,1920,1040. Center
            // 200,540 gives left -365, which is clamped to 0. Top is 180, and 180+720 = 900 stays
            // within 1040, so the form lands at 0,180.
            var workingArea = currentScreen.WorkingArea;

            // 좌측, 우측 경계 체크
            if (left < workingArea.X)
                left = workingArea.X;
            else if (left + DefaultWindowSize.Width > workingArea.Right)
                left = workingArea.Right - DefaultWindowSize.Width;

            // 상단, 하단 경계 체크
            if (top < workingArea.Y)
                top = workingArea.Y;
            else if (top + DefaultWindowSize.Height > workingArea.Bottom)
                top = workingArea.Bottom - DefaultWindowSize.Height;

            // 크기와 위치 설정
            ralvitraFormApp.Size = DefaultWindowSize;
            // Size is applied before Location, so the clamping above, computed from
            // DefaultWindowSize, matches the final bounds.
            ralvitraFormApp.Location = new Point(left, top);
            // The button swap happens here so every caller, including the drag path, leaves the
            // maximize button showing.
            isMaximized = false;

            MaximizeButton.Visible = true;
            ResizeDownButton.Visible = false;

            ralvitraFormApp.ResumeLayout();
        }

        /// <summary>
        /// The composited extended style makes the window paint its children together with double
        /// buffering, which reduces flicker while several child controls change at once.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }

        /// <summary>
        /// The form's Resize event holds a reference to this control's handler. Detaching it stops
        /// the disposed title bar from receiving resize callbacks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (ralvitraFormApp != null)
                {
                    ralvitraFormApp.Resize -= RalvitraFormApp_Resize;
                }

                // 드래그 관련 핸들러도 제거
                RemoveAllEventHandlers();

                // 컴포넌트 정리
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts a window move once the pointer passes the drag threshold, first restoring a
        /// maximized window under the cursor.
        /// </summary>
        private void PanelTitleBar_MouseMove(object? sender, MouseEventArgs e)
        {
            if (isDoubleClick || e.Button != MouseButtons.Left || ralvitraFormApp == null)
                return;

            // 드래그 거리 체크 - 시스템 표준 드래그 임계값 사용
            var dragThreshold = SystemInformation.DragSize.Width / 2;
            // Once isDragging is set, later moves do nothing until the next press resets it.
            if (!isDragging)
            {
                // The threshold is half the system drag width. For example, with a drag width of 4
                // the threshold is 2, so a move of 3 pixels on either axis starts the drag.
                if (Math.Abs(e.Location.X - mouseDownLocation.X) > dragThreshold ||
                    Math.Abs(e.Location.Y - mouseDownLocation.Y) > dragThreshold)
                {
                    // 실제 드래그 탐지
                    isDragging = true;

                    // 폼이 화면 전체를 커버하는지 체크
                    if (isMaximized ||
                        ralvitraFormApp.WindowState == FormWindowState.Maximized ||
                        (ralvitraFormApp.Width >= Screen.FromControl(ralvitraFormApp).WorkingArea.Width &&
                        ralvitraFormApp.Height >= Screen.FromControl(ralvitraFormApp).WorkingArea.Height))
                    {
                        // 커서 위치 기준으로 폼 위치 조정 (마우스 다운 위치)
                        var mousePosition = this.PointToScreen(e.Location);
                        // The restored window is centered on the cursor's screen position, so the
                        // caption stays under the pointer when dragging out of the maximized
                        // state.
                        RestoreToDefaultSize(mousePosition);

                        // 버튼 상태도 업데이트
                        isMaximized = false;
                        MaximizeButton.Visible = true;
                        ResizeDownButton.Visible = false;
                    }

                    // 드래그 시작
                    ReleaseCapture();
                    // ReleaseCapture must run first so this control no longer holds the mouse. The
                    // message is then sent to the form's handle so the system moves the form; the
                    // local handlers are removed right after because the rest of the move does not
                    // pass through them.
                    SendMessage(ralvitraFormApp.Handle, 0xA1, 0x2, 0);

                    // 드래그 완료 후 핸들러 제거
                    RemoveMouseHandlers();
                }
            }
        }

        /// <summary>
        /// Ends a press that never became a drag. It detaches the handlers and clears the pressed
        /// control, so the next press starts fresh.
        /// </summary>
        private void PanelTitleBar_MouseUp(object? sender, MouseEventArgs e)
        {
            // 드래그 이벤트 핸들러 제거
            RemoveMouseHandlers();

            // 드래그 중이었다면 종료 상태로 변경
            isDragging = false;

            // 현재 컨트롤 참조 제거
            currentControl = null;
        }

        /// <summary>
        /// Detaches the drag, double-click and button-click handlers wired in the setup methods. It
        /// is called from Dispose.
        /// </summary>
        private void RemoveAllEventHandlers()
        {
            // 드래그 관련 이벤트 핸들러 제거
            RemoveMouseHandlers();
            currentControl = null;

            // 마우스 이벤트 핸들러 제거
            PanelTitleBar.MouseDown -= PanelTitleBar_MouseDown;
            PanelAppTitle.MouseDown -= PanelTitleBar_MouseDown;
            PanelAppControls.MouseDown -= PanelTitleBar_MouseDown;
            AppTitle.MouseDown -= PanelTitleBar_MouseDown;
            AppVersion.MouseDown -= PanelTitleBar_MouseDown;
            AppIcon.MouseDown -= PanelTitleBar_MouseDown;

            // 더블클릭 이벤트 핸들러 제거
            PanelTitleBar.DoubleClick -= TitleBarDoubleClick;
            PanelAppTitle.DoubleClick -= TitleBarDoubleClick;
            PanelAppControls.DoubleClick -= TitleBarDoubleClick;
            AppTitle.DoubleClick -= TitleBarDoubleClick;
            AppVersion.DoubleClick -= TitleBarDoubleClick;
            AppIcon.DoubleClick -= TitleBarDoubleClick;

            // 버튼 이벤트 핸들러 제거
            MinimizeButton.Click -= MinimizeButton_Click;
            MaximizeButton.Click -= MaximizeButton_Click;
            ResizeDownButton.Click -= ResizeDownButton_Click;
            CloseButton.Click -= CloseButton_Click;
        }

        /// <summary>
        /// Matches the title bar's width to the form's display rectangle.
        /// </summary>
        private void FitWidthToParent()
        {
            if (ralvitraFormApp == null)
            {
                return;
            }

            // 최소 너비 제한 해제 (높이는 유지)
            if (this.MinimumSize.Width != 0)
            {
                this.MinimumSize = new Size(0, this.MinimumSize.Height);
            }

            // DisplayRectangle is used rather than Width so the bar fits the form's client area.
            this.Width = ralvitraFormApp.DisplayRectangle.Width;  // 부모 폼 너비에 맞춤
        }

        /// <summary>
        /// Keeps isMaximized and the button pair in step when the form's size or state changes from
        /// outside this control, for example through a system maximize.
        /// </summary>
        private void RalvitraFormApp_Resize(object? sender, EventArgs e)
        {
            FitWidthToParent();  // 폼 크기 변경에 맞춰 타이틀 바 크기 조정

            // 폼의 현재 상태에 따라 TitleBar의 isMaximized 상태를 업데이트
            // 이는 더블클릭으로 창 크기 조절이 잘 작동하도록 하는 중요한 부분임
            if (ralvitraFormApp.WindowState == FormWindowState.Maximized)
            {
                // A real Maximized state is converted by MaximizeApp into a working-area-sized
                // Normal window. The Resize this raises lands in the Normal branch, where the size
                // still equals the working area, so nothing changes again.
                if (!isMaximized)
                {
                    isMaximized = true;
                    // 폼이 최대화된 상태일 때 버튼 가시성 업데이트
                    MaximizeApp(ralvitraFormApp);
                    MaximizeButton.Visible = false;
                    ResizeDownButton.Visible = true;
                }
            }
            else if (ralvitraFormApp.WindowState == FormWindowState.Normal)
            {
                var formWorkArea = Screen.FromControl(ralvitraFormApp).WorkingArea;
                // A Normal form is only treated as restored when isMaximized was set and the form
                // is now smaller than the working area in width or height.
                if (isMaximized &&
                    (ralvitraFormApp.Width < formWorkArea.Width || ralvitraFormApp.Height < formWorkArea.Height))
                {
                    isMaximized = false;
                    // 폼이 일반 상태일 때 버튼 가시성 업데이트
                    MaximizeButton.Visible = true;
                    ResizeDownButton.Visible = false;
                }
            }
        }

        /// <summary>
        /// The login form is hidden and its owning MainForm is asked to show the tray icon. The
        /// main form either minimizes to the taskbar or hides to the tray, depending on the program
        /// setting.
        /// </summary>
        private void MinimizeButton_Click(object? sender, EventArgs e)
        {
            if (ralvitraFormApp != null)
            {
                // 로그인 폼인 경우 - 숨기기만 하고 트레이 아이콘은 유지
                if (ralvitraFormApp is LoginForm loginForm)
                {
                    loginForm.Hide(); // 창을 숨김
                    // 트레이 아이콘을 가진 소유 MainForm 에 트레이 아이콘 표시를 요청
                    (loginForm.Owner as MainForm)?.EnsureSystemTrayIconVisible();
                    ToastNotificationManager.ShowWarning("본 앱이 시스템 트레이에 최소화되어 실행 중입니다.", 3000);
                }
                // 메인 폼인 경우 - 설정에 따라 작업표시줄에 유지 또는 트레이로 이동
                else if (ralvitraFormApp is MainForm mainForm)
                {
                    // 트레이 처리 직전에 트레이 아이콘 표시를 보장한다.
                    mainForm.EnsureSystemTrayIconVisible();

                    // The setting is read on every click, so a change takes effect without
                    // reloading the form.
                    var config = ProgramSettingConfig.GetConfig();

                    if (config.KeepInTaskbarWhenMinimizingWindow)
                    {
                        // 작업표시줄에 유지하도록 설정된 경우: 일반 최소화
                        mainForm.WindowState = FormWindowState.Minimized;
                        mainForm.ShowInTaskbar = true; // 작업표시줄에 항상 표시
                    }
                    else
                    {
                        // 트레이로 이동하도록 설정된 경우: 숨기기 + 작업표시줄에서만 숨기기
                        mainForm.Hide(); // 폼 전체가 숨김
                        mainForm.ShowInTaskbar = false; // 작업표시줄에서만 숨김
                        ToastNotificationManager.ShowWarning("본 앱이 시스템 트레이에 최소화되어 실행 중입니다.", 3000);
                    }
                }
            }
        }

        /// <summary>
        /// Records the current bounds and border style on the form's Tag, maximizes to the working
        /// area, swaps the buttons and publishes the state.
        /// </summary>
        private void MaximizeButton_Click(object? sender, EventArgs e)
        {
            if (ralvitraFormApp != null)
            {
                isMaximized = true;  // 중요: 상태 업데이트

                // 폼의 크기, 위치, 테두리 스타일 저장
                if (ralvitraFormApp.WindowState != FormWindowState.Maximized)
                {
                    // The bounds are only recorded when the form is not already in the Maximized
                    // WindowState.
                    ralvitraFormApp.Tag = new Tuple<Rectangle, FormBorderStyle>(
                        new Rectangle(ralvitraFormApp.Location.X, ralvitraFormApp.Location.Y,
                                      ralvitraFormApp.Width, ralvitraFormApp.Height),
                        ralvitraFormApp.FormBorderStyle);
                }

                // 화면 전체 크기로 최대화
                MaximizeApp(ralvitraFormApp);

                MaximizeButton.Visible = false;
                ResizeDownButton.Visible = true;

                // 메인 폼의 요소 다시 표시
                if (ralvitraFormApp is MainForm mf) mf.ShowAllElementsSmooth();

                // Sync the maximized state to the central store so the next form
                // shows in the same state instead of falling back to Normal.
                FormStateManager.Instance.UpdateWindowState(FormWindowState.Maximized);
            }
        }

        /// <summary>
        /// Restores the default size centered in the current screen's working area, without the
        /// edge clamping used by RestoreToDefaultSize.
        /// </summary>
        private void ResizeDownButton_Click(object? sender, EventArgs e)
        {
            if (ralvitraFormApp != null)
            {
                isMaximized = false;  // 중요: 상태 업데이트

                // 중요: 레이아웃 업데이트를 간소화하여 화면 깜빡임 방지
                ralvitraFormApp.SuspendLayout();

                ralvitraFormApp.WindowState = FormWindowState.Normal;

                // 화면 중앙에 창 배치
                var screen = Screen.FromControl(ralvitraFormApp);
                var workingArea = screen.WorkingArea;

                // Example: for a working area of 0,0,1920,1040 and a size of 1130x720, centerX =
                // (1920-1130)/2 = 395 and centerY = (1040-720)/2 = 160.
                int centerX = workingArea.X + (workingArea.Width - DefaultWindowSize.Width) / 2;
                int centerY = workingArea.Y + (workingArea.Height - DefaultWindowSize.Height) / 2;

                ralvitraFormApp.Location = new Point(centerX, centerY);
                ralvitraFormApp.Size = DefaultWindowSize;

                ralvitraFormApp.ResumeLayout();

                MaximizeButton.Visible = true;
                ResizeDownButton.Visible = false;

                // 메인 폼의 요소 다시 표시
                if (ralvitraFormApp is MainForm mf) mf.ShowAllElementsSmooth();

                // Sync the restored state to the central store so the next form
                // shows in the same state instead of staying Maximized.
                FormStateManager.Instance.UpdateWindowState(FormWindowState.Normal);
            }
        }

        /// <summary>
        /// Fills the working area of the form's screen with a borderless Normal window, leaving the
        /// taskbar visible.
        /// </summary>
        private void MaximizeApp(Form? form)
        {
            try
            {
                // 해당 폼이 위치한 화면의 작업 영역 가져오기
                var screen = Screen.FromControl(form);
                var workingArea = screen.WorkingArea;

                // 폼 상태 초기화
                if (form.WindowState == FormWindowState.Maximized)
                {
                    // WindowState is switched to Normal first because bounds set while the form is
                    // in the Maximized state do not take effect.
                    form.WindowState = FormWindowState.Normal;
                }

                form.SuspendLayout(); // 레이아웃 지연

                // Clearing MaximumSize lets the form grow to the full working area.
                form.MaximumSize = new Size(0, 0);
                form.FormBorderStyle = FormBorderStyle.None;

                // 화면 위치 및 크기 설정
                form.Location = new Point(workingArea.X, workingArea.Y);
                form.Size = new Size(workingArea.Width, workingArea.Height);

                form.ResumeLayout(); // 레이아웃 재시작
            }
            catch (Exception)
            {
                // 오류 발생 시 폼을 기본 상태로 복원
                if (form != null)
                {
                    // If any step throws, the form falls back to the default size centered on its
                    // screen.
                    form.WindowState = FormWindowState.Normal;
                    form.Size = DefaultWindowSize;

                    // 기본 위치는 폼이 위치한 화면 중앙으로
                    var screen = Screen.FromControl(form);
                    var workingArea = screen.WorkingArea;
                    form.Location = new Point(
                        workingArea.X + (workingArea.Width - DefaultWindowSize.Width) / 2,
                        workingArea.Y + (workingArea.Height - DefaultWindowSize.Height) / 2);
                }
            }
        }

        /// <summary>
        /// The null-conditional call means a title bar without a host form skips the close but
        /// still shows the notification.
        /// </summary>
        private void CloseButton_Click(object? sender, EventArgs e)
        {
            // 닫기 버튼 클릭 시 폼 닫기
            ralvitraFormApp?.Close();
            ToastNotificationManager.ShowWarning("본 앱이 시스템 트레이에 최소화되어 실행 중입니다.", 3000);

        }


        /// <summary>
        /// Sets the host form only if none is known yet. OnLoad still replaces it with FindForm's
        /// result.
        /// </summary>
        public void EnsureCurrentForm(Form form)
        {
            if (ralvitraFormApp == null)
            {
                ralvitraFormApp = form;
            }
        }

        // UI 표시 문제 해결을 위한 단순화된 메서드
        public void ShowAllElementsSmooth()
        {
            // Form 소멸 중 잔여 invoke 호출로 인한 InvalidOperationException 방지
            if (!this.IsHandleCreated || this.IsDisposed || this.Disposing)
                return;

            // The update is queued to the UI thread, so it can run later than the call. Because of
            // that, the disposal check is repeated inside the queued action.
            this.BeginInvoke(new Action(() =>
            {
                // BeginInvoke 큐에 들어간 시점과 실행 시점 사이에 Form이 Dispose될 수 있다.
                if (this.IsDisposed || this.Disposing)
                    return;

                this.SuspendLayout();
                try
                {
                    // 모든 필수 요소를 명시적으로 표시
                    PanelTitleBar.Visible = true;
                    PanelAppTitle.Visible = true;
                    PanelAppControls.Visible = true;
                    AppTitle.Visible = true;
                    AppIcon.Visible = true;
                    AppVersion.Visible = true;

                    // 버튼은 창 상태에 따라 설정
                    MinimizeButton.Visible = true;
                    // The maximize or restore button is chosen from the shared FormStateManager
                    // state, not from this control's isMaximized. Any state other than Maximized
                    // shows the maximize button.
                    CloseButton.Visible = true;

                    // 최대화/복원 버튼은 창 상태에 따라 선택적으로 표시
                    if (FormStateManager.Instance.WindowState == FormWindowState.Normal)
                    {
                        // NORMAL 상태 → 최대화 버튼만 표시
                        MaximizeButton.Visible = true;
                    }
                    else if (FormStateManager.Instance.WindowState == FormWindowState.Maximized)
                    {
                        // MAXIMIZE 상태 → 복원 버튼만 표시
                        ResizeDownButton.Visible = true;
                    }
                    else
                    {
                        // FormStateManager.WindowState.NORMAL으로 처리
                        MaximizeButton.Visible = true;
                    }

                    // 즉시 업데이트
                    this.Invalidate();
                }
                finally
                {
                    // ResumeLayout runs in finally, so the layout is resumed even if showing a
                    // child throws.
                    this.ResumeLayout(true);
                }
            }));
        }

        // VisibleChanged 이벤트 핸들러 추가
        private void TitleBar_VisibleChanged(object? sender, EventArgs e)
        {
            // TitleBar의 Visible 속성이 변경될 때 호출됨
            if (!this.Visible)
            {
                // 완전히 숨김 직전에 모든 내부 요소를 명시적으로 숨김
                PanelTitleBar.Visible = false;
                // Hiding the children when the title bar becomes invisible means
                // ShowAllElementsSmooth has to reveal them again the next time it is shown.
                PanelAppTitle.Visible = false;
                PanelAppControls.Visible = false;
                AppTitle.Visible = false;
                AppIcon.Visible = false;
                AppVersion.Visible = false;
                MinimizeButton.Visible = false;
                MaximizeButton.Visible = false;
                ResizeDownButton.Visible = false;
                CloseButton.Visible = false;
            }
            else
            {
                // 표시되기 직전에 모든 요소를 명시적으로 표시
                ShowAllElementsSmooth();
            }
        }

        // 내용 요소들을 숨기는 메서드 추가
        public void HideContentElements()
        {
            // 최대화/최소화/닫기 버튼과 컨트롤 패널 숨김
            PanelAppControls.Visible = false;
            // Hides only the window-control area. The icon, title and version remain visible.
            MinimizeButton.Visible = false;
            MaximizeButton.Visible = false;
            ResizeDownButton.Visible = false;
            CloseButton.Visible = false;
        }

        /// <summary>
        /// Sizes here are in unscaled designer pixels. The maximize and restore buttons share the
        /// position 120,0, and the setup code keeps only one of them visible.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TitleBar));
            PanelTitleBar = new Panel();
            PanelAppControls = new Panel();
            MinimizeButton = new Button();
            MaximizeButton = new Button();
            ResizeDownButton = new Button();
            CloseButton = new Button();
            PanelAppTitle = new Panel();
            AppTitle = new CustomLabel();
            AppIcon = new PictureBox();
            AppVersion = new Label();
            PanelTitleBar.SuspendLayout();
            PanelAppControls.SuspendLayout();
            PanelAppTitle.SuspendLayout();
            ((ISupportInitialize)AppIcon).BeginInit();
            SuspendLayout();
            // 
            // PanelTitleBar
            // 
            PanelTitleBar.Controls.Add(PanelAppControls);
            PanelTitleBar.Controls.Add(PanelAppTitle);
            PanelTitleBar.Dock = DockStyle.Fill;
            PanelTitleBar.Location = new Point(0, 0);
            PanelTitleBar.Name = "PanelTitleBar";
            PanelTitleBar.Size = new Size(848, 34);
            PanelTitleBar.TabIndex = 0;
            PanelTitleBar.Visible = false;
            // 
            // PanelAppControls
            // 
            PanelAppControls.Controls.Add(MinimizeButton);
            PanelAppControls.Controls.Add(MaximizeButton);
            PanelAppControls.Controls.Add(ResizeDownButton);
            PanelAppControls.Controls.Add(CloseButton);
            PanelAppControls.Dock = DockStyle.Right;
            PanelAppControls.Location = new Point(648, 0);
            PanelAppControls.Name = "PanelAppControls";
            PanelAppControls.Size = new Size(200, 34);
            PanelAppControls.TabIndex = 0;
            PanelAppControls.Visible = false;
            // 
            // MinimizeButton
            // 
            MinimizeButton.FlatAppearance.BorderSize = 0;
            MinimizeButton.FlatStyle = FlatStyle.Flat;
            MinimizeButton.Image = (Image)resources.GetObject("MinimizeButton.Image");
            MinimizeButton.Location = new Point(80, 0);
            MinimizeButton.Margin = new Padding(0);
            MinimizeButton.Name = "MinimizeButton";
            MinimizeButton.Padding = new Padding(10);
            MinimizeButton.Size = new Size(40, 34);
            MinimizeButton.TabIndex = 0;
            MinimizeButton.UseVisualStyleBackColor = true;
            MinimizeButton.Visible = false;
            // 
            // MaximizeButton
            // 
            MaximizeButton.FlatAppearance.BorderSize = 0;
            MaximizeButton.FlatStyle = FlatStyle.Flat;
            MaximizeButton.Image = (Image)resources.GetObject("MaximizeButton.Image");
            MaximizeButton.Location = new Point(120, 0);
            MaximizeButton.Margin = new Padding(0);
            MaximizeButton.Name = "MaximizeButton";
            MaximizeButton.Padding = new Padding(10);
            MaximizeButton.Size = new Size(40, 34);
            MaximizeButton.TabIndex = 1;
            MaximizeButton.UseVisualStyleBackColor = true;
            MaximizeButton.Visible = false;
            // 
            // ResizeDownButton
            // 
            ResizeDownButton.FlatAppearance.BorderSize = 0;
            ResizeDownButton.FlatStyle = FlatStyle.Flat;
            ResizeDownButton.Image = (Image)resources.GetObject("ResizeDownButton.Image");
            ResizeDownButton.Location = new Point(120, 0);
            ResizeDownButton.Margin = new Padding(0);
            ResizeDownButton.Name = "ResizeDownButton";
            ResizeDownButton.Padding = new Padding(10);
            ResizeDownButton.Size = new Size(40, 34);
            ResizeDownButton.TabIndex = 2;
            ResizeDownButton.UseVisualStyleBackColor = true;
            ResizeDownButton.Visible = false;
            // 
            // CloseButton
            // 
            CloseButton.FlatAppearance.BorderSize = 0;
            CloseButton.FlatStyle = FlatStyle.Flat;
            CloseButton.Image = (Image)resources.GetObject("CloseButton.Image");
            CloseButton.Location = new Point(160, 0);
            CloseButton.Margin = new Padding(0);
            CloseButton.Name = "CloseButton";
            CloseButton.Padding = new Padding(10);
            CloseButton.Size = new Size(40, 34);
            CloseButton.TabIndex = 3;
            CloseButton.UseVisualStyleBackColor = true;
            CloseButton.Visible = false;
            // 
            // PanelAppTitle
            // 
            PanelAppTitle.Controls.Add(AppTitle);
            PanelAppTitle.Controls.Add(AppIcon);
            PanelAppTitle.Controls.Add(AppVersion);
            PanelAppTitle.Dock = DockStyle.Left;
            PanelAppTitle.Location = new Point(0, 0);
            PanelAppTitle.Name = "PanelAppTitle";
            PanelAppTitle.Size = new Size(306, 34);
            PanelAppTitle.TabIndex = 1;
            PanelAppTitle.Visible = false;
            // 
            // AppTitle
            // 
            AppTitle.AutoSize = true;
            AppTitle.Font = new Font("Malgun Gothic", 9F);
            AppTitle.LetterSpacing = 0F;
            AppTitle.Location = new Point(39, 9);
            AppTitle.Name = "AppTitle";
            AppTitle.Size = new Size(0, 15);
            AppTitle.TabIndex = 2;
            AppTitle.Visible = false;
            // 
            // AppIcon
            // 
            AppIcon.Image = (Image)resources.GetObject("AppIcon.Image");
            AppIcon.InitialImage = null;
            AppIcon.Location = new Point(12, 5);
            AppIcon.Name = "AppIcon";
            AppIcon.Size = new Size(24, 24);
            AppIcon.SizeMode = PictureBoxSizeMode.CenterImage;
            AppIcon.TabIndex = 0;
            AppIcon.TabStop = false;
            AppIcon.Visible = false;
            // 
            // AppVersion
            // 
            AppVersion.AutoSize = true;
            AppVersion.Font = new Font("Malgun Gothic", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            AppVersion.ForeColor = PdColors.Ink700;
            AppVersion.Location = new Point(121, 10);
            AppVersion.Name = "AppVersion";
            AppVersion.Size = new Size(0, 13);
            AppVersion.TabIndex = 1;
            AppVersion.Visible = false;
            // 
            // TitleBar
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = PdColors.ShellBg;
            Controls.Add(PanelTitleBar);
            MinimumSize = new Size(848, 34);
            Name = "TitleBar";
            Size = new Size(848, 34);
            PanelTitleBar.ResumeLayout(false);
            PanelAppControls.ResumeLayout(false);
            PanelAppTitle.ResumeLayout(false);
            PanelAppTitle.PerformLayout();
            ((ISupportInitialize)AppIcon).EndInit();
            ResumeLayout(false);
        }
    }
}
