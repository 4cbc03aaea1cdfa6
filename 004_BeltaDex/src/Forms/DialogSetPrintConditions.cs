using System;
using System.Drawing;
using System.Windows.Forms;
using AgentModel.Common;
using AgentModel.Interfaces;
using BeltaDex.CustomControls;
using BeltaDex.Helpers;
using BeltaDex.UserControls;

namespace BeltaDex
{
    /// <summary>
    /// Sets the four print conditions of "조건에 따라 전산약봉투로 출력": for each of total medicine
    /// count, total dosing days, number of medicine kinds and powder/syrup count, whether it is
    /// checked and its quantity limit. InitializeQuantityLimitControls loads the stored values;
    /// Save stores them, Cancel leaves them as they were.
    /// </summary>
    public class DialogSetPrintConditions : Form
    {
        private readonly CustomCheckBox totalCountOfMedicineCheckBox = new CustomCheckBox { Label = "전체 조제약" };
        private readonly CustomCheckBox totalDosingDateCheckBox = new CustomCheckBox { Label = "전체 투약일" };
        private readonly CustomCheckBox numberOfMedicineKindsCheckBox = new CustomCheckBox { Label = "약품 종류 수" };
        private readonly CustomCheckBox totalCountOfPowderAndSyrupsCheckBox = new CustomCheckBox { Label = "가루•시럽약 갯수" };
        private readonly CustomNumericUpDown totalCountOfMedicineQuantity = new CustomNumericUpDown();
        private readonly CustomNumericUpDown totalDosingDateQuantity = new CustomNumericUpDown();
        private readonly CustomNumericUpDown numberOfMedicineKindsQuantity = new CustomNumericUpDown();
        private readonly CustomNumericUpDown totalCountOfPowderAndSyrupsQuantity = new CustomNumericUpDown();
        private IUserSettingProvider userSettingProvider;

        public DialogSetPrintConditions()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Malgun Gothic", 9.75F);
            Size = DpiHelper.Scale(new Size(380, 330));

            var titleLabel = new Label
            {
                Text = "조건 설정하기",
                Font = new Font("Malgun Gothic", 11F, FontStyle.Bold),
                ForeColor = PdColors.Ink900,
                Bounds = new Rectangle(DpiHelper.Scale(20), DpiHelper.Scale(14), DpiHelper.Scale(300), DpiHelper.Scale(28)),
            };
            Controls.Add(titleLabel);

            AddRow(0, totalCountOfMedicineCheckBox, totalCountOfMedicineQuantity);
            AddRow(1, totalDosingDateCheckBox, totalDosingDateQuantity);
            AddRow(2, numberOfMedicineKindsCheckBox, numberOfMedicineKindsQuantity);
            AddRow(3, totalCountOfPowderAndSyrupsCheckBox, totalCountOfPowderAndSyrupsQuantity);

            var saveButton = new CustomButton
            {
                Text = "저장",
                Size = DpiHelper.Scale(new Size(96, 36)),
                Location = new Point(ClientSize.Width - DpiHelper.Scale(116), ClientSize.Height - DpiHelper.Scale(52)),
                BackgroundColor = PdColors.Ink700,
                BorderColor = PdColors.Ink700,
                TextColor = Color.White,
                Cursor = Cursors.Hand,
            };
            saveButton.Click += SaveButton_Click;
            var cancelButton = new CustomButton
            {
                Text = "취소",
                Size = DpiHelper.Scale(new Size(96, 36)),
                Location = new Point(saveButton.Left - DpiHelper.Scale(104), saveButton.Top),
                BackgroundColor = Color.White,
                BorderColor = PdColors.Ink300,
                TextColor = PdColors.Ink900,
                DialogResult = DialogResult.Cancel,
                Cursor = Cursors.Hand,
            };
            Controls.Add(saveButton);
            Controls.Add(cancelButton);
            AcceptButton = saveButton;
            CancelButton = cancelButton;
        }

        private void AddRow(int index, CustomCheckBox checkBox, CustomNumericUpDown quantity)
        {
            int top = DpiHelper.Scale(58 + index * 52);
            checkBox.UpdateSize(16);
            checkBox.Location = new Point(DpiHelper.Scale(24), top + DpiHelper.Scale(6));
            quantity.Size = DpiHelper.Scale(new Size(120, 36));
            quantity.Location = new Point(DpiHelper.Scale(230), top);
            // A limit can only be edited while its condition is checked.
            checkBox.OnCheckedChanged = isChecked => quantity.Enabled = isChecked;
            Controls.Add(checkBox);
            Controls.Add(quantity);
        }

        /// <summary>Loads the stored conditions and limits into the controls.</summary>
        public void InitializeQuantityLimitControls()
        {
            userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
            LoadRow(totalCountOfMedicineCheckBox, totalCountOfMedicineQuantity,
                userSettingProvider.GetTotalCountOfMedicineChecked(), userSettingProvider.GetTotalCountOfMedicineQuantityLimit());
            LoadRow(totalDosingDateCheckBox, totalDosingDateQuantity,
                userSettingProvider.GetTotalDosingDateChecked(), userSettingProvider.GetTotalDosingDateQuantityLimit());
            LoadRow(numberOfMedicineKindsCheckBox, numberOfMedicineKindsQuantity,
                userSettingProvider.GetNumberOfMedicineKindsChecked(), userSettingProvider.GetNumberOfMedicineKindsQuantityLimit());
            LoadRow(totalCountOfPowderAndSyrupsCheckBox, totalCountOfPowderAndSyrupsQuantity,
                userSettingProvider.GetTotalCountOfPowderAndSyrupsChecked(), userSettingProvider.GetTotalCountOfPowderAndSyrupsQuantityLimit());
        }

        private static void LoadRow(CustomCheckBox checkBox, CustomNumericUpDown quantity, bool isChecked, int limit)
        {
            checkBox.Checked = isChecked;
            quantity.Value = limit;
            quantity.Enabled = isChecked;
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            var provider = userSettingProvider ?? ServiceResolver.Resolve<IUserSettingProvider>();
            provider.SetTotalCountOfMedicineChecked(totalCountOfMedicineCheckBox.Checked);
            provider.SetTotalCountOfMedicineQuantityLimit(totalCountOfMedicineQuantity.Value);
            provider.SetTotalDosingDateChecked(totalDosingDateCheckBox.Checked);
            provider.SetTotalDosingDateQuantityLimit(totalDosingDateQuantity.Value);
            provider.SetNumberOfMedicineKindsChecked(numberOfMedicineKindsCheckBox.Checked);
            provider.SetNumberOfMedicineKindsQuantityLimit(numberOfMedicineKindsQuantity.Value);
            provider.SetTotalCountOfPowderAndSyrupsChecked(totalCountOfPowderAndSyrupsCheckBox.Checked);
            provider.SetTotalCountOfPowderAndSyrupsQuantityLimit(totalCountOfPowderAndSyrupsQuantity.Value);
            DialogResult = DialogResult.OK;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(PdColors.Ink300)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
