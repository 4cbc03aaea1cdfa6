/*
 * Hosts a rounded white container that holds the main web view and, on the right, a fixed-width
 * advertisement panel, and decides when each is visible and when a loading overlay covers the
 * content. The constructor builds both panels while isInitializing is true, so they land in the
 * control's own collection. After that, Controls and OnControlAdded route every child into
 * innerPanel. Tab changes go through HandleTabChange, which toggles the ad panel and then
 * re-evaluates the overlay. LoadingChanged events from both web views set shared loading flags
 * that HandleLoadingChanged and EvaluateLoadingStatus read. Rounded clip regions for the two
 * panels are rebuilt on resize, but only when the size or radius changed since the last build.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BeltaDex.UserControls;
using BeltaDex.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BeltaDex.CustomControls
{
    public class MainPanel : Panel
    {
        /// <summary>
        /// Width given to the advertisement control itself. AdPanelWidth adds the right gutter to
        /// it, and ToggleAdPanel restores that width when the panel is shown again.
        /// </summary>
        private static readonly int AdContentWidth = DpiHelper.Scale(225);

        // Gutter that pushes the content away from the external window border.
        private static readonly int AdRightGutter  = DpiHelper.Scale(20);

        // The reserved space of the Ad panel itself.
        private static readonly int AdPanelWidth   = AdContentWidth + AdRightGutter;
        /// <summary>
        /// Shared corner radius for the painted background, the innerPanel clip region and the
        /// right-hand corners of the adPanel clip region.
        /// </summary>
        private int borderRadius = DpiHelper.Scale(8);

        public int BorderRadius
        {
            get { return borderRadius; }
            // Changing the radius makes the region caches differ, so UpdateInnerPanel rebuilds
            // both clip regions before the repaint.
            set
            {
                borderRadius = value;
                UpdateInnerPanel();
                Invalidate();
            }
        }

        /// <summary>
        /// Once construction ends, this panel receives every child added through Controls,
        /// including the main web view and the loading overlay.
        /// </summary>
        private Panel innerPanel;
        private Panel adPanel;
        /// <summary>
        /// Mirrors the last ToggleAdPanel call. It decides innerPanel's right padding, whether
        /// ShowMainContentSmooth shows adPanel, and which loading flags EvaluateLoadingStatus
        /// combines.
        /// </summary>
        private bool showAdPanel = false;
        private MainWebViewUserControl mainWebViewUserControl;
        private AdvertisementUserControl advertisementUserControl;
        public MainWebViewUserControl GetWebViewUserControl()
        {
            return mainWebViewUserControl;
        }
        private LoadingOverlay loadingOverlay;
        /// <summary>
        /// Set only by HandleLoadingChanged, from each control's LoadingChanged event, and read
        /// when deciding overlay and ad visibility.
        /// </summary>
        private bool isMainWebViewUserControlLoading = false;
        private bool isAdsUserControlLoading = false;
        private MainWebViewUserControl.TabName currentTab = MainWebViewUserControl.TabName.Home;
        public MainWebViewUserControl.TabName CurrentTab => currentTab;
        /// <summary>
        /// Holds the tab before the latest HandleTabChange, so EvaluateLoadingStatus can still show
        /// the overlay on the first switch away from Home.
        /// </summary>
        private MainWebViewUserControl.TabName prevTab = MainWebViewUserControl.TabName.Home;
        public event Action<MainWebViewUserControl.TabName> TabChanged;

        // ── 그림자 설정 ──────────────────────────────────────────────────
        private int shadowSize = DpiHelper.Scale(14);
        public int ShadowSize { get => shadowSize; set { shadowSize = value; Invalidate(); } }

        private Color shadowColor = Color.FromArgb(70, 0, 0, 0);
        public Color ShadowColor { get => shadowColor; set { shadowColor = value; Invalidate(); } }

        // 그림자 활성화 여부 (광고에 배치된 상태 등에서 끄기 위해 사용)
        private bool showShadow = false;
        public bool ShowShadow { get => showShadow; set { showShadow = value; Invalidate(); } }

        public Panel InnerPanel => innerPanel;
        /// <summary>
        /// While true, Controls returns the base collection and OnControlAdded leaves children
        /// where they are. The constructor clears it after both panels are added.
        /// </summary>
        private readonly bool isInitializing = true;
        /// <summary>
        /// Becomes true the first time the overlay is hidden while the main web view reports
        /// IsInitialized. Nothing in this class sets it back to false.
        /// </summary>
        private bool _isInitialized = false;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// The -1 and Size.Empty starting values never match a real size and radius, so the first
        /// update with a non-empty panel always builds a region.
        /// </summary>
        private int lastRadius = -1;  // innerPanel용 radius
        private int lastAdRadius = -1; // adPanel용 radius
        private Size lastRegionSize = Size.Empty; // innerPanel 크기
        private Size lastAdRegionSize = Size.Empty; // adPanel 크기
        /// <summary>
        /// Awaits the two web views one after the other, main first. A null control is skipped.
        /// </summary>
        public async System.Threading.Tasks.Task ApplyDpiZoomAsync()
        {
            if (mainWebViewUserControl != null)
            {
                await mainWebViewUserControl.ApplyDpiZoomAsync();
            }

            if (advertisementUserControl != null)
            {
                await advertisementUserControl.ApplyDpiZoomAsync();
            }
        }

        public MainPanel()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer lets OnPaint draw the
            // whole background in one buffered pass. ResizeRedraw repaints the rounded shape on
            // every size change.
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            this.DoubleBuffered = true;
            this.UpdateStyles();

            this.Padding = new Padding(0);

            InitializePanels();

            // These controls are already in the base collection from InitializePanels.
            // isInitializing is still true here, so Controls refers to the base collection.
            this.Controls.Add(this.innerPanel);
            this.Controls.Add(this.adPanel);

            this.isInitializing = false;
        }

        private void UpdateInnerPanel()
        {
            // A zero-sized innerPanel is skipped, because a rounded path over an empty rectangle
            // is meaningless. The ad panel region is still updated below.
            if (innerPanel != null && innerPanel.Width > 0 && innerPanel.Height > 0)
            {
                // Building a Region allocates a GDI object, so it is rebuilt only when the size or
                // radius differs from the cached pair.
                bool regionChanged = innerPanel.Size != lastRegionSize || borderRadius != lastRadius;

                if (regionChanged)
                {
                    lastRegionSize = innerPanel.Size;
                    lastRadius = borderRadius;

                    using (GraphicsPath path = CreateRoundedRectangle(0, 0, innerPanel.Width, innerPanel.Height, borderRadius))
                    {
                        // The old Region is disposed before it is replaced, so each rebuild frees
                        // the previous one.
                        innerPanel.Region?.Dispose();
                        innerPanel.Region = new Region(path);
                    }
                }

                // With ads shown, innerPanel keeps a small right gap next to the ad panel: 10
                // scaled pixels when adPanel is taller than 640 scaled pixels, otherwise 5. With
                // ads hidden, the padding is zero.
                innerPanel.Padding = showAdPanel
                    ? (adPanel.Height > DpiHelper.Scale(640)
                        ? new Padding(0, 0, DpiHelper.Scale(10), 0)
                        : new Padding(0, 0, DpiHelper.Scale(5), 0))
                    : new Padding(0);
            }

            UpdateAdPanelRegion();
        }

        private void UpdateAdPanelRegion()
        {
            // Same caching rule as innerPanel, but kept in separate fields, because the two panels
            // have different sizes. Sharing one cache would skip needed rebuilds.
            if (adPanel == null || adPanel.Width <= 0 || adPanel.Height <= 0)
                return;
            if (adPanel.Size == lastAdRegionSize && borderRadius == lastAdRadius)
                return;

            lastAdRegionSize = adPanel.Size;
            lastAdRadius = borderRadius;

            // Only the right corners are rounded, because the ad panel sits against the right edge
            // of the container.
            using (GraphicsPath path = CreateRoundedRectangleRightCorners(0, 0, adPanel.Width, adPanel.Height, borderRadius))
            {
                adPanel.Region?.Dispose();
                adPanel.Region = new Region(path);
            }
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Clearing to the parent's back color, or to the system control color when there is no
            // parent, makes the area outside the rounded corners blend with the surroundings.
            g.Clear(this.Parent?.BackColor ?? SystemColors.Control);

            var rect = new Rectangle(
                this.Padding.Left,
                this.Padding.Top,
                this.Width - this.Padding.Left - this.Padding.Right,
                this.Height - this.Padding.Top - this.Padding.Bottom
            );

            // The shadow is drawn first so the white fill below covers its inner part and only the
            // outer rings stay visible.
            DrawDropShadow(g, rect, borderRadius);

            // ★ 보더를 긋지 않고, 내부 패널과 맞닿게 흰색으로만 채우기
            using (var whiteBrush = new SolidBrush(Color.White))
            using (var path = CreateRoundedRectangle(rect.X, rect.Y, rect.Width, rect.Height, borderRadius))
            {
                g.FillPath(whiteBrush, path);
            }
        }

        /// <summary>
        /// WebView 쪽이 흰색이라 배경이 흰색 바탕이면 그림자가 안보이면서 이상하다는 생각이 들 수 있긴한데
        /// 그림자를 흰 배경에도 짤리지 않게 보이게 할 수 있는 방법은 없다. 
        /// WebView 쪽 배경을 회색으로하면 해결되지만 문제는 로딩화면이 피들이는 문제가 다시 발생
        /// </summary>
        private void DrawDropShadow(Graphics g, Rectangle rect, int radius)
        {
            // Returns early when the shadow is turned off, has no size, or has a fully transparent
            // color. By default showShadow is false, so nothing is drawn.
            if (!showShadow || shadowSize <= 0 || shadowColor.A == 0) return;

            // 그림자 팅김 현상 해결
            const float yOffset = 3f;

            // Draws one 1-pixel ring per step, starting from the outermost. Each ring sits i
            // pixels outside rect, is shifted down by yOffset, and has radius + i so the corners
            // stay concentric.
            for (int i = shadowSize; i >= 1; i--)
            {
                // Opacity grows quadratically toward the inside. With shadowSize 14 and alpha 70:
                // i=14 gives ratio 0 and is skipped, i=7 gives 70*0.25*0.65 ≈ 11, and i=1 gives
                // about 39.
                double ratio = 1.0 - (double)i / shadowSize;
                int alpha = (int)Math.Round(shadowColor.A * ratio * ratio * 0.65);

                if (alpha <= 0) continue;

                // 그림자 색상의 RGB는 유지하고 Alpha만 조정
                using (var pen = new Pen(Color.FromArgb(alpha, shadowColor.R, shadowColor.G, shadowColor.B), 1f))
                using (var path = CreateRoundedRectangle(
                    rect.X - i,
                    rect.Y - i + (int)yOffset,
                    rect.Width + i * 2,
                    rect.Height + i * 2,
                    radius + i))
                {
                    g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// OnResize and OnSizeChanged both refresh the regions. The size/radius cache turns the
        /// second call into padding work only.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.SuspendLayout();
            UpdateInnerPanel();
            this.ResumeLayout();
            this.Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            this.SuspendLayout();
            UpdateInnerPanel();
            this.ResumeLayout();
        }

        /// <summary>
        /// Hides Panel.Controls, so callers that add children through MainPanel.Controls reach
        /// innerPanel's collection once initialization is over.
        /// </summary>
        public new Control.ControlCollection Controls
        {
            get { return isInitializing || innerPanel == null ? base.Controls : innerPanel.Controls; }
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Any control that ends up directly in the base collection after construction is moved
            // into innerPanel. The innerPanel check keeps the container itself from being moved
            // into its own child.
            if (!isInitializing && e.Control != innerPanel && base.Controls.Contains(e.Control))
            {
                this.SuspendLayout();
                base.Controls.Remove(e.Control);
                innerPanel.Controls.Add(e.Control);
                this.ResumeLayout();
            }
        }

        private GraphicsPath CreateRoundedRectangle(int x, int y, int width, int height, int radius)
        {
            var path = new GraphicsPath();
            // The radius is clamped to half the shorter side using integer division. For example,
            // width 100, height 30 and radius 20 gives radius 15, so opposite arcs meet without
            // overlapping.
            if (radius > height / 2) radius = height / 2;
            if (radius > width / 2) radius = width / 2;

            Rectangle topLeft = new Rectangle(x, y, radius * 2, radius * 2);
            Rectangle topRight = new Rectangle(x + width - radius * 2, y, radius * 2, radius * 2);
            Rectangle bottomRight = new Rectangle(x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2);
            Rectangle bottomLeft = new Rectangle(x, y + height - radius * 2, radius * 2, radius * 2);

            // The arcs run clockwise from the top-left. CloseFigure joins the last arc back to the
            // first, and GraphicsPath supplies the straight edges between arcs.
            path.AddArc(topLeft, 180, 90);
            path.AddArc(topRight, 270, 90);
            path.AddArc(bottomRight, 0, 90);
            path.AddArc(bottomLeft, 90, 90);
            path.CloseFigure();
            return path;
        }

        // 오른쪽 상단과 하단 모서리만 둥근 직사각형 경로 생성  
        private GraphicsPath CreateRoundedRectangleRightCorners(int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            if (radius > height / 2) radius = height / 2;
            if (radius > width / 2) radius = width / 2;
            // 오른쪽 상단과 오른쪽 하단 모서리 둥글게
            Rectangle topRight = new Rectangle(x + width - radius * 2, y, radius * 2, radius * 2);
            Rectangle bottomRight = new Rectangle(x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2);

            path.StartFigure();
            // 오른쪽 모서리 둥글게: 오른쪽 상단아크 → 오른쪽 하단아크 
            // 직사각형 경로: 좌상단 → 상단라인 → 오른쪽 상단아크 → 오른쪽 하단아크 → 하단라인 → 닫기
            path.AddLine(x, y, x + width - radius, y);
            path.AddArc(topRight, 270, 90);
            path.AddArc(bottomRight, 0, 90);
            path.AddLine(x + width - radius, y + height, x, y + height);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Mirror of the right-corner version: the arcs go on the left, and the right edge is two
        /// straight segments through the top-right and bottom-right corners.
        /// </summary>
        private GraphicsPath CreateRoundedRectangleLeftCorners(int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            if (radius > height / 2) radius = height / 2;
            if (radius > width / 2) radius = width / 2;
            // 왼쪽 상단과 왼쪽 하단 모서리만 둥글게
            Rectangle topLeft = new Rectangle(x, y, radius * 2, radius * 2);
            Rectangle bottomLeft = new Rectangle(x, y + height - radius * 2, radius * 2, radius * 2);

            path.StartFigure();
            path.AddArc(topLeft, 180, 90);
            path.AddLine(x + radius, y, x + width, y);
            path.AddLine(x + width, y, x + width, y + height);
            path.AddLine(x + width, y + height, x + radius, y + height);
            path.AddArc(bottomLeft, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void InitializePanels()
        {
            this.SuspendLayout();

            // The web view panel is created before the ad panel. The later Dock Right panel is
            // laid out first, so the Fill panel takes the remaining width.
            InitializeMainPanel();
            InitializeAdPanel();

            Controls.Add(innerPanel);
            Controls.Add(adPanel);

            UpdateInnerPanel();
            this.ResumeLayout(false);

            this.Visible = true;
        }

        private void InitializeMainPanel()
        {
            innerPanel = new Panel
            {
                AutoSize = false,
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Visible = false
            };

            try
            {
                // The main web view comes from ServiceResolver. If resolving or setting it up
                // throws, the catch below discards the exception and innerPanel stays hidden.
                mainWebViewUserControl = ServiceResolver.Resolve<MainWebViewUserControl>();
                mainWebViewUserControl.BackColor = Color.White;
                mainWebViewUserControl.Dock = DockStyle.Fill;
                mainWebViewUserControl.Margin = new Padding(0);
                mainWebViewUserControl.Padding = new Padding(0);
                mainWebViewUserControl.TabIndex = 1;
                // The handler is attached before InitializeWebViewAsync starts, so loading changes
                // raised during startup are not missed. The returned task is not awaited.
                mainWebViewUserControl.LoadingChanged += (isLoading) =>
                {
                    HandleLoadingChanged(mainWebViewUserControl, isLoading);
                };

                mainWebViewUserControl.InitializeWebViewAsync();

                innerPanel.SuspendLayout();
                innerPanel.Controls.Add(mainWebViewUserControl);
                innerPanel.ResumeLayout(false);
                innerPanel.Visible = true;
            }
            catch (Exception)
            {
            }
        }

        private void InitializeAdPanel()
        {
            adPanel = new Panel
            {
                BackColor = Color.White,
                Width = AdPanelWidth,
                Dock = DockStyle.Right,
                Visible = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, AdRightGutter, 0)
            };

            // Unlike the main view, the advertisement control is created directly. Its handler
            // feeds the same HandleLoadingChanged logic.
            advertisementUserControl = new AdvertisementUserControl
            {
                Width = AdContentWidth,
                Height = adPanel.Height,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            advertisementUserControl.LoadingChanged += (isLoading) =>
            {
                HandleLoadingChanged(advertisementUserControl, isLoading);
            };
            advertisementUserControl.InitializeWebViewAsync();

            adPanel.SuspendLayout();
            adPanel.Controls.Add(advertisementUserControl);
            adPanel.ResumeLayout(false);

            adPanel.Visible = true;
        }

        /// <summary>
        /// Hiding sets width 0 and Dock None, so the panel gives up its docked space. Showing
        /// restores the width, gutter and Right dock, but keeps the panel invisible while the ad
        /// content is still loading.
        /// </summary>
        private void ToggleAdPanel(bool show)
        {            
            showAdPanel = show;

            if (adPanel != null)
            {
                if (show)
                {
                    adPanel.Width = AdPanelWidth;
                    adPanel.Padding = new Padding(0, 0, AdRightGutter, 0);
                    adPanel.Dock = DockStyle.Right;
                    adPanel.Visible = !isAdsUserControlLoading;
                }
                else
                {
                    adPanel.Width = 0;
                    adPanel.Dock = DockStyle.None;
                    adPanel.Visible = false;
                }
            }            
            // PerformLayout runs first so innerPanel has its new Fill size before UpdateInnerPanel
            // reads that size for the region and padding.
            this.PerformLayout();
            UpdateInnerPanel();
        }

        private void ShowMainPanelLoading()
        {
            if (loadingOverlay == null)
            {
                loadingOverlay = new LoadingOverlay
                {
                    Dock = DockStyle.Fill,
                    Visible = false
                };
                loadingOverlay.BringToFront();
                loadingOverlay.ApplyLoadingBackground();
                // The overlay is added to the base collection, but OnControlAdded then moves it
                // into innerPanel. The Controls call below therefore sets its z-order inside
                // innerPanel, and index 0 puts it on top of the web view.
                base.Controls.Add(loadingOverlay);
                this.Controls.SetChildIndex(loadingOverlay, 0);
            }
            loadingOverlay.Visible = true;
        }

        private void HideMainPanelLoading()
        {
            if (loadingOverlay != null)
            {
                loadingOverlay.Visible = false;
            }
        }

        private void HandleLoadingChanged(object sender, bool isLoading)
        {
            // The sender's identity decides which flag changes. An event from any other object
            // updates neither flag, but still re-evaluates visibility.
            if (sender == mainWebViewUserControl)
            {
                isMainWebViewUserControlLoading = isLoading;
            }
            if (sender == advertisementUserControl)
            {
                isAdsUserControlLoading = isLoading;
            }
            
            // if loading in progress in currentTab
            // hide adsPanel
            // else
            // show adsPanel
            if (adPanel != null)
            {
                // The ad panel is shown only on tabs that allow ads and only after the ad content
                // finishes loading, so a half-loaded ad never appears.
                if (!HidesAdPanel(currentTab))
                {
                    if (isAdsUserControlLoading)
                    {
                        // 로딩 중이면 광고 패널 숨기기
                        adPanel.Visible = false;
                    }
                    else
                    {
                        // 광고 패널 보이기
                        adPanel.Visible = true;
                    }
                }
                else
                {
                    // 광고 패널 숨기기
                    adPanel.Visible = false;
                }
            }

            EvaluateLoadingStatus();
        }

        /// <summary>
        /// Print options, print settings and placeholder tabs hide the ad panel. Every other tab
        /// shows it.
        /// </summary>
        private static bool HidesAdPanel(MainWebViewUserControl.TabName tab)
        {
            return tab == MainWebViewUserControl.TabName.PrintOptions ||
                   tab == MainWebViewUserControl.TabName.PrintSettings ||
                   MainWebViewUserControl.IsPlaceholderTab(tab);
        }

        /// <summary>
        /// Listeners receive TabChanged before any layout work. wasMainTab is true when Home is the
        /// old or the new tab, and only those switches re-check the loading overlay. The web view
        /// page changes last, and only when changeWebViewPage is true.
        /// </summary>
        public async void HandleTabChange(MainWebViewUserControl.TabName tab, bool changeWebViewPage = true)
        {
            prevTab = currentTab;
            currentTab = tab;
            TabChanged?.Invoke(tab);

            bool wasMainTab = prevTab == MainWebViewUserControl.TabName.Home
                              || currentTab == MainWebViewUserControl.TabName.Home;

            if (HidesAdPanel(tab))
            {
                // 광고 패널 닫기 → 애니메이션 끝날 때까지 대기
                ToggleAdPanel(false);
                if (wasMainTab)
                {
                    await WaitUntil(() => !showAdPanel, TimeSpan.FromMilliseconds(1000));
                    EvaluateLoadingStatus();
                }
            }
            else
            {
                // 광고 켜기
                ToggleAdPanel(true);
                if (wasMainTab)
                {
                    await WaitUntil(() => showAdPanel, TimeSpan.FromMilliseconds(1000));
                    EvaluateLoadingStatus();
                }
            }

            if (changeWebViewPage)
            {
                mainWebViewUserControl.CurrentTab = tab;
            }
        }

        /// <summary>간단한 폴링 기반 대기 유틸</summary>
        private async Task WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            // The condition is checked before each 50 ms delay, and the timeout is checked after
            // it. Waiting can therefore overrun the timeout by up to one delay, and a timeout ends
            // quietly without an error.
            var start = DateTime.Now;
            while (!condition())
            {
                await Task.Delay(50);
                if (DateTime.Now - start > timeout) break;
            }
        }

        void EvaluateLoadingStatus()
        {
            bool shouldShowLoading = false;

            // 설정·홈 탭이나 prevTab=Home 이 아니면 숨김
            if (!(currentTab == MainWebViewUserControl.TabName.Home ||
                  currentTab == MainWebViewUserControl.TabName.Setting ||
                  prevTab == MainWebViewUserControl.TabName.Home))
            {
                HideMainPanelLoading();
                return;
            }

            // On ad-hiding tabs, only the main view's loading counts. On other tabs, either view
            // still loading keeps the overlay up. Each branch applies only when showAdPanel
            // matches the tab's expected ad state.
            if (HidesAdPanel(currentTab))
            {
                // AdContainer 를 출력하지 않으므로 이 컨트롤에 대한 Loading 만 필요하다.
                if (!showAdPanel)
                {
                    shouldShowLoading = isMainWebViewUserControlLoading;
                }
            }
            else
            {
                if (showAdPanel)
                {
                    shouldShowLoading = isMainWebViewUserControlLoading || isAdsUserControlLoading;
                }
            }

            if (shouldShowLoading)
            {
                ShowMainPanelLoading();
            }
            else
            {
                HideMainPanelLoading();
                // IsInitialized turns true only when the overlay can be hidden and the main web
                // view has finished its own initialization.
                if (!_isInitialized && mainWebViewUserControl.IsInitialized)
                {
                    _isInitialized = true;
                }
            }
        }
        public async Task ResetTabPanel()
        {
            await mainWebViewUserControl.NavigateToHomePage();
        }

        public void ShowMainContentSmooth()
        {
            // Calls from other threads re-run this method on the UI thread and return, so the
            // layout below always runs on the control's own thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(ShowMainContentSmooth));
                return;
            }

            if (this.IsDisposed || this.Disposing)
                return;

            try
            {
                this.SuspendLayout();

                innerPanel?.SuspendLayout();
                adPanel?.SuspendLayout();

                // 비가시 상태에서 모든 레이아웃을 조정 (리사이즈 즉시 반영)
                innerPanel.Visible = false;
                adPanel.Visible = false;
                UpdateInnerPanel();
                adPanel.Visible = showAdPanel;
                innerPanel.Visible = true;

                // Dock 레이아웃 즉시 반영
                adPanel?.ResumeLayout(false);
                innerPanel?.ResumeLayout(false);
                this.ResumeLayout(false);
                this.PerformLayout();

                // ★ 비가시 상태에서 그리기 (사용자는 아직 빈 화면을 보고 있음)
                this.Visible = false;
                this.Invalidate();
                this.Update();

                // ★ 다음 프레임에서 표시 — 이때 화면에 보이는 것은 이미 완성된 그림
                var timer = new Timer { Interval = 30 };
                timer.Tick += (s, ev) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    if (!this.IsDisposed)
                        this.Visible = true;
                };
                timer.Start();
            }
            catch
            {
                // If any step throws, the panels and the control are made visible again rather
                // than left hidden.
                innerPanel.Visible = true;
                adPanel.Visible = showAdPanel;
                if (!this.Visible) this.Visible = true;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The repaint is queued with BeginInvoke so it runs after the visibility change
            // finishes. The handle check is needed because BeginInvoke requires a created handle.
            if (this.Visible && this.IsHandleCreated && !this.IsDisposed && !this.Disposing)
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (this.IsDisposed || this.Disposing)
                        return;
                    this.Invalidate();
                    this.Update();
                }));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainPanel
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components = null;
    }
}
