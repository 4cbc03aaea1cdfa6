// STAND-IN: Microsoft.Web.WebView2's WinForms control. A visible control shows its page in a headful
// Chromium app window kept over the control's place on the screen; a hidden or unparented one runs headless.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        bool _shown = true;
        Task _initializing;
        System.Windows.Forms.Timer _follow;
        Rectangle _placed;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        /// <summary>Kept, not applied: the page is shown at the screen's own scale.</summary>
        public double ZoomFactor { get; set; } = 1;

        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>Starts the browser once; again only after its process failed.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null && !CoreWebView2.IsCrashed)
                return Task.CompletedTask;
            return _initializing ?? (_initializing = InitializeAsync(environment));
        }

        async Task InitializeAsync(CoreWebView2Environment environment)
        {
            try
            {
                if (environment == null)
                    environment = await CoreWebView2Environment.CreateAsync();
                var headless = !_shown || Parent == null;
                var core = await CoreWebView2.CreateAsync(environment, headless,
                    new Rectangle(-32000, -32000, 200, 200), this, SynchronizationContext.Current);
                CoreWebView2?.Close();
                CoreWebView2 = core;
                if (!headless)
                {
                    _placed = Rectangle.Empty;
                    Follow();
                    if (_follow == null)
                    {
                        _follow = new System.Windows.Forms.Timer { Interval = 200 };
                        _follow.Tick += (s, e) => Follow();
                        _follow.Start();
                    }
                }
            }
            finally
            {
                _initializing = null;
            }
        }

        /// <summary>Keeps the window over the control while the control is shown, off the screen otherwise.</summary>
        void Follow()
        {
            if (CoreWebView2 == null || CoreWebView2.Headless || IsDisposed)
                return;
            var form = FindForm();
            var showing = IsHandleCreated && Visible && form != null && form.Visible
                && form.WindowState != FormWindowState.Minimized && Width > 0 && Height > 0;
            var rect = showing ? RectangleToScreen(ClientRectangle) : Rectangle.Empty;
            if (rect == _placed)
                return;
            _placed = rect;
            CoreWebView2.Place(rect);
        }

        protected override void SetVisibleCore(bool value)
        {
            _shown = value;
            base.SetVisibleCore(value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _follow?.Dispose();
                _follow = null;
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }
    }

    public class CoreWebView2CreationProperties
    {
    }
}
