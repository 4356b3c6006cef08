/*
 * Modal dialog that asks for one engine speed: the user sets the numeric box, then Add or Cancel
 * sets DialogResult to OK or Cancel and closes. A caller checks for OK, then reads EngineRpm.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using VehicleEmbeddedDeviceBoxConnector.RevLampSettings;

namespace RevLampSettingTool
{
    public class AddEngineRpmWindow : Form
    {
        public AddEngineRpmWindow()
        {
            this.InitializeComponent();

            this.RpmNumericUpDown.SelectFineResolution();

            // Enter presses Add, so typing a value and pressing Enter returns OK.
            this.AcceptButton = this.AddButton;
            // Pinning both limits to the designed size keeps the sizable tool window from being
            // resized.
            this.MinimumSize = this.Size;
            this.MaximumSize = this.Size;
        }

        /// <summary>
        /// Casting the decimal to Int32 drops any fraction toward zero, e.g. 1500.7 becomes 1500.
        /// </summary>
        public Int32 EngineRpm { get => (Int32)(this.RpmNumericUpDown.Value); }

        private void AddButton_Click(Object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void CancelButton_Click(Object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            CaptionLabel = new Label();
            RpmNumericUpDown = new NumericUpDown();
            AddButton = new Button();
            CancelDialogButton = new Button();
            ((System.ComponentModel.ISupportInitialize)RpmNumericUpDown).BeginInit();
            SuspendLayout();
            // 
            // CaptionLabel
            // 
            CaptionLabel.Anchor = AnchorStyles.None;
            CaptionLabel.AutoSize = true;
            CaptionLabel.Location = new Point(12, 11);
            CaptionLabel.Name = "CaptionLabel";
            CaptionLabel.Size = new Size(99, 15);
            CaptionLabel.TabIndex = 0;
            CaptionLabel.Text = "シグナルと対応付ける回転数を入力してください";
            // 
            // RpmNumericUpDown
            // 
            RpmNumericUpDown.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            RpmNumericUpDown.Increment = new decimal(new int[] { 72, 0, 0, 0 });
            RpmNumericUpDown.Location = new Point(48, 40);
            RpmNumericUpDown.Margin = new Padding(3, 4, 3, 4);
            RpmNumericUpDown.Maximum = new decimal(new int[] { 40000, 0, 0, 0 });
            RpmNumericUpDown.Name = "RpmNumericUpDown";
            RpmNumericUpDown.Size = new Size(168, 23);
            RpmNumericUpDown.TabIndex = 1;
            RpmNumericUpDown.TextAlign = HorizontalAlignment.Right;
            // 
            // AddButton
            // 
            AddButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            AddButton.Location = new Point(60, 78);
            AddButton.Margin = new Padding(3, 4, 3, 4);
            AddButton.Name = "AddButton";
            AddButton.Size = new Size(72, 28);
            AddButton.TabIndex = 2;
            AddButton.Text = "追加";
            AddButton.UseVisualStyleBackColor = true;
            AddButton.Click += AddButton_Click;
            // 
            // CancelButton
            // 
            CancelDialogButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelDialogButton.Location = new Point(142, 78);
            CancelDialogButton.Margin = new Padding(3, 4, 3, 4);
            CancelDialogButton.Name = "CancelButton";
            CancelDialogButton.Size = new Size(72, 28);
            CancelDialogButton.TabIndex = 3;
            CancelDialogButton.Text = "キャンセル";
            CancelDialogButton.UseVisualStyleBackColor = true;
            CancelDialogButton.Click += CancelButton_Click;
            // 
            // AddEngineRpmWindow
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(231, 123);
            Controls.Add(CaptionLabel);
            Controls.Add(RpmNumericUpDown);
            Controls.Add(CancelDialogButton);
            Controls.Add(AddButton);
            Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, 128);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Margin = new Padding(3, 4, 3, 4);
            Name = "AddEngineRpmWindow";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "新しい回転数を追加";
            ((System.ComponentModel.ISupportInitialize)RpmNumericUpDown).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private Label CaptionLabel;
        private NumericUpDown RpmNumericUpDown;
        private Button AddButton;
        private Button CancelDialogButton;
    }
}
