using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// DPI 관련 헬퍼 클래스
    /// </summary>
    public static class DpiHelper
    {
        /// <summary>
        /// MDT_EFFECTIVE_DPI asks for the DPI after the user's display scaling setting is applied.
        /// </summary>
        private const int MDT_EFFECTIVE_DPI = 0;
        /// <summary>
        /// Falls back to the primary monitor when the point lies on no monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTOPRIMARY = 1;
        private const int LOGPIXELSX = 88;
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetDpiForWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        /// <summary>
        /// UI 스케일 설정. 1.0 미만이면 1.0으로 보정한다.
        /// 초기화 시에는 InitializeUiScale() 사용.
        /// </summary>
        public static void SetUiScale(float scale)
        {
            if (scale < 1f) scale = 1f;
            UiScale = scale;
        }

        /// <summary>
        /// 초기 UI 스케일 설정. 주 모니터 DPI와 작업 영역(태스크바 제외)을 보고 계산한다.
        /// 작업 영역을 넘지 않도록 디자인 해상도 기준으로 제한한다.
        /// Application 시작 시점(UI 스레드)에서 호출해야 한다.
        /// </summary>
        public static void InitializeUiScale()
        {
            // GetPrimaryMonitorDpi returns dots per inch; dividing by 96 turns it into a ratio, so
            // 144 dpi gives 1.5.
            var dpiScale = ResolveDpiScale(GetPrimaryMonitorDpi() / 96f);
            // 화면을 넘어가지 않도록 작업 영역(workingArea) 대비 디자인 크기만큼 제한합니다.
            SetUiScale(ComputeUiScale(dpiScale, Screen.PrimaryScreen.WorkingArea,
                                      DESIGN_WIDTH, DESIGN_HEIGHT));
        }

        /// <summary>
        /// 디버그 전용: 0보다 크면 dpiScale을 이 값으로 강제한다. 0이면 비활성화.
        /// </summary>
        public static float ForcedScaleForDebug => 0f;

        /// <summary>
        /// 실측/강제 dpiScale 중 최종값 반환.
        /// </summary>
        private static float ResolveDpiScale(float realDpiScale)
        {
            float forced = ForcedScaleForDebug;
            return forced > 0f ? forced : realDpiScale;
        }

        /// <summary>
        /// 주 모니터 실측 DPI. shcore를 사용할 수 없으면 레거시 DPI로 대체한다.
        /// </summary>
        private static float GetPrimaryMonitorDpi()
        {
            try
            {
                uint dpiX, dpiY;
                // The origin (0,0) always lies on the primary monitor, so this picks the primary
                // monitor.
                var monitor = MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
                int hr = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY);
                // A nonzero HRESULT or a zero DPI counts as failure, and the legacy screen DC
                // value is used instead.
                if (hr == 0 && dpiX > 0)
                    return dpiX;
            }
            catch (DllNotFoundException) { /* shcore 없는 OS → 레거시 DPI */ }
            catch (EntryPointNotFoundException) { }

            return GetDpiLegacy();
        }

        /// <summary>
        /// 픽셀 값을 DPI에 맞게 조정
        /// </summary>
        public static int Scale(int px)
        {
            // Rounds to the nearest pixel, so with UiScale 1.25 a value of 10 becomes 13 (12.5
            // rounds to the even 12 under banker's rounding; 11 gives 13.75 and rounds to 14).
            return (int)Math.Round(px * UiScale);
        }

        public static float Scale(float px)
        {
            return px * UiScale;
        }

        public static Size Scale(Size size)
        {
            return new Size(Scale(size.Width), Scale(size.Height));
        }

        /// <summary>
        /// A docked control has its cross axis set by the parent, so only the docked axis limit is
        /// kept and the other axis becomes 0, meaning no limit.
        /// </summary>
        private static Size ScaleLimit(Size limit, DockStyle dock)
        {
            switch (dock)
            {
                case DockStyle.Top:
                case DockStyle.Bottom:
                    return new Size(0, Scale(limit.Height));
                case DockStyle.Left:
                case DockStyle.Right:
                    return new Size(Scale(limit.Width), 0);
                case DockStyle.Fill:
                    // Fill sizes on both axes from the parent, so every limit is cleared.
                    return Size.Empty;
                default:
                    return Scale(limit);
            }
        }

        public static Padding Scale(Padding padding)
        {
            return new Padding(Scale(padding.Left), Scale(padding.Top), Scale(padding.Right), Scale(padding.Bottom));
        }

        /// <summary>
        /// DPI에 맞게 WinForms 트리를 스케일한다.
        /// skip: 이 컨트롤과 그 하위를 대상에서 제외(예: WebView 자손 스케일 방지).
        /// </summary>
        public static void ScaleControlTree(Control root, bool scaleFont = true, bool scaleBounds = true, Func<Control, bool> skip = null)
        {
            // At scale 1.0 nothing changes, and returning early also avoids needless Graphics and
            // Font allocations.
            if (root == null || UiScale == 1.0f)
                return;

            foreach (Control ctrl in root.Controls)
            {
                // 직접 스케일하는 컨테이너는 위치/마진만 조정한다
                if (ctrl is Helpers.IManualDpiScaled)
                {
                    ScaleLocationOnly(ctrl);
                    continue;
                }
                if (skip != null && skip(ctrl))
                    continue;

                // The parent is scaled before its children so that child positions stay relative
                // to the already scaled container.
                ScaleControl(ctrl, false, scaleBounds);

                // 자식 컨트롤도 재귀적으로 처리
                ScaleControlTree(ctrl, scaleFont, scaleBounds, skip);

                // The font is scaled after the children, so children that inherit it are not scaled twice.
                if (scaleFont)
                    ScaleControl(ctrl, true, false);
            }
        }

        /// <summary>
        /// 폼 전체를 DPI에 맞게 스케일 (SuspendLayout/ResumeLayout 포함)
        /// scaleFont 기본 false — 폰트는 각 폼/팝업이 명시 폰트로 처리해 이중 스케일 방지
        /// </summary>
        public static void ScaleWindow(Form form, bool scaleFont = false)
        {
            if (form == null || UiScale == 1.0f)
                return;

            // Suspending layout stops docking and anchoring from rearranging children in the
            // middle of scaling.
            form.SuspendLayout();

            ScaleControlTree(form, scaleFont);

            var minimumSize = form.MinimumSize;
            var maximumSize = form.MaximumSize;
            // The limits are cleared first so the old, unscaled MinimumSize or MaximumSize cannot
            // clamp the new ClientSize.
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.ClientSize = Scale(form.ClientSize);
            // An empty size means no limit, so it is left empty rather than scaled.
            if (!minimumSize.IsEmpty)
                form.MinimumSize = Scale(minimumSize);
            if (!maximumSize.IsEmpty)
                form.MaximumSize = Scale(maximumSize);

            form.ResumeLayout(true);
        }

        private static void ScaleLocationOnly(Control control)
        {
            // A right or bottom anchor means the layout engine positions the control from the far
            // edge, so moving it here would fight the anchor.
            bool hasRightBottomAnchor = (control.Anchor & (AnchorStyles.Bottom | AnchorStyles.Right)) != 0;
            if (control.Dock == DockStyle.None && !hasRightBottomAnchor)
                control.Location = new Point(Scale(control.Left), Scale(control.Top));
            control.Margin = Scale(control.Margin);
        }

        private static void ScaleControl(Control control, bool scaleFont, bool scaleBounds)
        {
            bool hasRightBottomAnchor = (control.Anchor & (AnchorStyles.Bottom | AnchorStyles.Right)) != 0;

            // 픽처박스: CenterImage는 Zoom으로 변경 (크기가 바뀌어도 이미지가 영역에 맞게 표시되도록)
            if (scaleBounds)
            {
                var pb = control as PictureBox;
                // CenterImage does not resize the image, so after the box grows the picture would
                // stay small in the middle. Zoom fills the enlarged box.
                if (pb != null && pb.SizeMode == PictureBoxSizeMode.CenterImage)
                {
                    pb.SizeMode = PictureBoxSizeMode.Zoom;
                }
            }

            // 제한 크기 조정 (도킹 방향 반영 - 단일 축만 스케일)
            if (scaleBounds)
            {
                if (!control.MaximumSize.IsEmpty)
                    control.MaximumSize = ScaleLimit(control.MaximumSize, control.Dock);
                if (!control.MinimumSize.IsEmpty)
                    control.MinimumSize = ScaleLimit(control.MinimumSize, control.Dock);
            }

            // 위치/크기 스케일 (오른쪽/아래 Anchor가 있으면 건너뜀, 도킹 시 도킹 축만 스케일)
            if (scaleBounds && !hasRightBottomAnchor)
            {
                // Fill is left out on purpose because its bounds come entirely from the parent.
                switch (control.Dock)
                {
                    case DockStyle.None:
                        control.Location = new Point(Scale(control.Left), Scale(control.Top));
                        control.Size = Scale(control.Size);
                        break;
                    case DockStyle.Top:
                    case DockStyle.Bottom:
                        control.Height = Scale(control.Height);
                        break;
                    case DockStyle.Left:
                    case DockStyle.Right:
                        control.Width = Scale(control.Width);
                        break;
                }
            }

            // 패딩/마진 조정
            if (scaleBounds)
            {
                control.Padding = Scale(control.Padding);
                control.Margin = Scale(control.Margin);
            }

            // 폰트 크기 조정
            if (scaleFont && control.Font != null)
            {
                // This creates a new Font object. The previous Font is not disposed here.
                control.Font = new Font(
                    control.Font.FontFamily,
                    GetDpiAdjustedFontSize(control, control.Font.SizeInPoints),
                    control.Font.Style);
            }
        }

        /// <summary>
        /// Graphics.DpiX 기반 DPI 스케일 (1.0=96dpi, 1.25=120dpi, 1.5=144dpi)
        /// </summary>
        public static float GetDpiScale(Control control)
        {
            // Returns 1.0 for a null or disposed control, and the same fallback is then used by
            // GetUiScale.
            if (control == null || control.IsDisposed)
                return 1.0f;

            using (var g = control.CreateGraphics())
            {
                return g.DpiX / 96f;
            }
        }

        /// <summary>
        /// 해당 컨트롤이 속한 모니터의 작업 영역(태스크바 제외)과 DPI를 고려해
        /// 주어진 디자인 크기의 UI 스케일을 계산.
        /// 컨트롤이 없거나 해제되었으면 주 모니터 작업 영역을 사용한다.
        /// </summary>
        public static float GetUiScale(Control control, int designWidth, int designHeight)
        {
            // Prefers the monitor that holds the control, so a window on a secondary screen is
            // fitted to that screen.
            var workingArea = control != null && !control.IsDisposed
                ? Screen.FromControl(control).WorkingArea
                : Screen.PrimaryScreen.WorkingArea;

            return ComputeUiScale(ResolveDpiScale(GetDpiScale(control)), workingArea, designWidth, designHeight);
        }

        /// <summary>
        /// UiScale 계산의 순수 로직(DPI 스케일과 모니터 작업 영역을 인자로 받음).
        /// dpiScale이 1.0 이하이면 1.0을 반환(축소 없음).
        /// 그 외에는 dpiScale과 작업 영역에 디자인 크기가 들어가는 최대 배율 중 작은 값을 사용하며,
        /// 결과가 1.0 미만이면 1.0을 반환한다.
        /// </summary>
        public static float ComputeUiScale(float dpiScale, Rectangle workingArea, int designWidth, int designHeight)
        {
            // 100%(또는 100% 미만)는 설계치 그대로 둔다.
            if (dpiScale <= 1.0f)
                return 1.0f;

            // Guards the divisions below against zero or negative design sizes.
            if (designWidth <= 0 || designHeight <= 0)
                return 1.0f;

            // This is the largest scale at which the design still fits the working area. With a
            // 1280x840 design and a 1920x1040 area, the result is min(1.5, 1.238), which is about
            // 1.238.
            float maxFitScale = Math.Min(
                (float)workingArea.Width / designWidth,
                (float)workingArea.Height / designHeight);

            // With dpiScale 1.5 in that example, uiScale is capped at about 1.238 so the window
            // fits on screen.
            float uiScale = Math.Min(dpiScale, maxFitScale);

            // On a working area smaller than the design, the scale stays at 1.0 and is never
            // shrunk.
            return uiScale < 1.0f ? 1.0f : uiScale;
        }

        /// <summary>
        /// WebView2 내부 페이지를 DPI 스케일에 맞게 zoom으로 확대.
        /// IManualDpiScaled 컨테이너는 트리 스케일에서 제외되므로, 내부 페이지는 여기서 DPI 보정한다.
        /// EnsureCoreWebView2Async는 STA 스레드에서만 호출.
        /// </summary>
        public static async Task ApplyDpiZoomAsync(WebView2 webView)
        {
            if (webView == null)
                return;
            // CoreWebView2 is null until initialization finishes, and the Settings access below
            // would fail before then.
            if (webView.CoreWebView2 == null)
                await webView.EnsureCoreWebView2Async();

            // ZoomFactor 변경 동안 줌 컨트롤을 켜 두고, 적용 후 사용자 줌을 비활성화한다
            webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            // 페이지는 CSS-px 기준이므로 zoom으로 물리 픽셀을 맞춘다
            float effectiveDpi = GetWebViewDpi(webView) / 96f;
            if (effectiveDpi <= 0)
                effectiveDpi = 1f;
            // WebView2 already applies the monitor DPI itself, so only the remainder is applied as
            // zoom. With UiScale 1.25 at 144 dpi, the zoom is 1.25 / 1.5, about 0.833.
            webView.ZoomFactor = UiScale / effectiveDpi;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
        }

        /// <summary>
        /// WebView2 컨트롤의 Graphics.DpiX. 컨트롤이 없거나 해제되었으면 96.
        /// </summary>
        public static float GetWebViewDpi(WebView2 webView)
        {
            if (webView == null || webView.IsDisposed)
                return 96f;
            using (var g = webView.CreateGraphics())
                return g.DpiX;
        }

        /// <summary>
        /// 창 핸들의 DPI. Win8.1 미만이거나 API가 없으면 레거시 DPI를 사용.
        /// </summary>
        public static int GetDpi(IntPtr hwnd)
        {
            int dpi;
            // Version 6.3 corresponds to Windows 8.1. Under .NET Framework, Environment.OSVersion
            // can report a lower version unless the application manifest declares newer OS
            // support, and in that case the legacy path is used.
            if (Environment.OSVersion.Version >= new Version(6, 3))
            {
                try { dpi = GetDpiForWindow(hwnd); }
                catch (EntryPointNotFoundException) { dpi = GetDpiLegacy(); }
            }
            else
            {
                // Older systems have no per-window DPI, so the system-wide value is used.
                return GetDpiLegacy();
            }
            return dpi;
        }

        private static int GetDpiLegacy()
        {
            // 화면 DC의 LOGPIXELSX로 조회, 실패 시 96.
            IntPtr dc;
            try { dc = GetDC(IntPtr.Zero); }
            catch (EntryPointNotFoundException) { return 96; } // no user32 GetDC (Mono on Linux)
            if (dc != IntPtr.Zero)
            {
                int dpiX = GetDeviceCaps(dc, LOGPIXELSX);
                // The DC is released right away. It must be released on every successful GetDC, or
                // GDI handles leak.
                ReleaseDC(IntPtr.Zero, dc);
                return dpiX;
            }
            return 96;
        }

        /// <summary>
        /// DPI 고려된 폰트 크기 계산 (Graphics.DpiX 기반)
        /// </summary>
        public static float GetDpiAdjustedFontSize(Control control, float baseSize)
        {
            using (var g = control.CreateGraphics())
            {
                // The inverse DpiX factor cancels the automatic DPI scaling of point sizes. At 144
                // dpi with UiScale 1.25, 9pt becomes 9 * 1.25 * 96 / 144 = 7.5pt.
                return baseSize * UiScale * 96f / g.DpiX;
            }
        }

        /// <summary>
        /// 전역 UI 스케일 배율.
        /// 초기 계산은 InitializeUiScale() (모니터 DPI + 작업영역 기반). 이후엔 SetUiScale() 로 재조정됨.
        /// </summary>
        public static float UiScale { get; private set; } = 1.0f;

        // 기준 디자인 해상도
        public const int DESIGN_WIDTH = 1280;
        /// <summary>
        /// All scale limits are computed against this 1280x840 design size.
        /// </summary>
        public const int DESIGN_HEIGHT = 840;
    }
}
