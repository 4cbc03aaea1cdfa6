using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.Helpers;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// The update history window opened from the settings page: the installed version of the
    /// agent and when it was installed. It is owned by the form that opened it.
    /// </summary>
    public class UpdateHistory : Form
    {
        public UpdateHistory(Form owner)
        {
            Owner = owner;
            Text = "업데이트 내역";
            StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.75F);
            Size = DpiHelper.Scale(new Size(420, 300));

            var assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            DateTime installed = System.IO.File.GetLastWriteTime(assembly.Location);

            var historyList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                ForeColor = PdColors.Ink900,
            };
            historyList.Columns.Add("버전", DpiHelper.Scale(160));
            historyList.Columns.Add("설치일", DpiHelper.Scale(200));
            historyList.Items.Add(new ListViewItem(new[]
            {
                $"v{version.Major}.{version.Minor}.{version.Build}",
                installed.ToString("yyyy-MM-dd HH:mm")
            }));
            Controls.Add(historyList);
        }
    }
}
