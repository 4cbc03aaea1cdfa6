namespace BeltaDex.UserControls
{
    partial class MainWebViewUserControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainWebView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.mainWebView)).BeginInit();
            this.SuspendLayout();
            // 
            // mainWebView
            // 
            this.mainWebView.CreationProperties = null;
            this.mainWebView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.mainWebView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainWebView.Location = new System.Drawing.Point(0, 0);
            this.mainWebView.Name = "mainWebView";
            this.mainWebView.Size = new System.Drawing.Size(1178, 632);
            this.mainWebView.TabIndex = 0;
            this.mainWebView.ZoomFactor = 1D;
            // 
            // MainWebViewUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.mainWebView);
            this.Name = "MainWebViewUserControl";
            this.Size = new System.Drawing.Size(1178, 632);
            ((System.ComponentModel.ISupportInitialize)(this.mainWebView)).EndInit();
            this.ResumeLayout(false);
        }

        private Microsoft.Web.WebView2.WinForms.WebView2 mainWebView;
    }
}
