using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BeltaDex.UserControls
{
    partial class AdvertisementUserControl
    {
        private IContainer components = null;

        private WebView2 AdvertisementWebView;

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
            AdvertisementWebView = new WebView2();
            ((System.ComponentModel.ISupportInitialize)AdvertisementWebView).BeginInit();
            SuspendLayout();
            // 
            // AdvertisementWebView
            // 
            AdvertisementWebView.CreationProperties = null;
            AdvertisementWebView.DefaultBackgroundColor = System.Drawing.Color.White;
            AdvertisementWebView.Dock = DockStyle.Fill;
            AdvertisementWebView.Location = new System.Drawing.Point(0, 0);
            AdvertisementWebView.Name = "AdvertisementWebView";
            AdvertisementWebView.Size = new System.Drawing.Size(150, 150);
            AdvertisementWebView.TabIndex = 0;
            AdvertisementWebView.ZoomFactor = 1D;
            // 
            // AdvertisementUserControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(AdvertisementWebView);
            Name = "AdvertisementUserControl";
            ((System.ComponentModel.ISupportInitialize)AdvertisementWebView).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
