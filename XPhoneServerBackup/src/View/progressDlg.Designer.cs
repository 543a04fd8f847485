namespace XPhoneServerBackup.View
{
	partial class progressDlg
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btn_cancel;
		public System.Windows.Forms.ProgressBar pb_progress;
		public System.Windows.Forms.Label lbl_status_value;
		public System.Windows.Forms.Label lbl_Step1_value;
		public System.Windows.Forms.Label lbl_Step3_value;
		public System.Windows.Forms.Label lbl_Step2_value;
		public System.Windows.Forms.Label lbl_Step4_value;
		public System.Windows.Forms.Label lbl_Step5_value;
		public System.Windows.Forms.Label lbl_Step6_value;
		public System.Windows.Forms.PictureBox pb_step1;
		public System.Windows.Forms.PictureBox pb_step2;
		public System.Windows.Forms.PictureBox pb_step3;
		public System.Windows.Forms.PictureBox pb_step4;
		public System.Windows.Forms.PictureBox pb_step5;
		public System.Windows.Forms.PictureBox pb_step6;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pb_progress = new System.Windows.Forms.ProgressBar();
			this.lbl_status_value = new System.Windows.Forms.Label();
			this.lbl_Step1_value = new System.Windows.Forms.Label();
			this.btn_cancel = new System.Windows.Forms.Button();
			this.lbl_Step3_value = new System.Windows.Forms.Label();
			this.lbl_Step2_value = new System.Windows.Forms.Label();
			this.lbl_Step4_value = new System.Windows.Forms.Label();
			this.lbl_Step5_value = new System.Windows.Forms.Label();
			this.lbl_Step6_value = new System.Windows.Forms.Label();
			this.pb_step1 = new System.Windows.Forms.PictureBox();
			this.pb_step2 = new System.Windows.Forms.PictureBox();
			this.pb_step3 = new System.Windows.Forms.PictureBox();
			this.pb_step4 = new System.Windows.Forms.PictureBox();
			this.pb_step5 = new System.Windows.Forms.PictureBox();
			this.pb_step6 = new System.Windows.Forms.PictureBox();
			this.label6 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pb_step1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step4)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step5)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step6)).BeginInit();
			this.SuspendLayout();
			// 
			// pb_progress
			// 
			this.pb_progress.Location = new System.Drawing.Point(12, 256);
			this.pb_progress.Name = "pb_progress";
			this.pb_progress.Size = new System.Drawing.Size(304, 23);
			this.pb_progress.Step = 1;
			this.pb_progress.TabIndex = 0;
			// 
			// lbl_status_value
			// 
			this.lbl_status_value.Location = new System.Drawing.Point(12, 204);
			this.lbl_status_value.Name = "lbl_status_value";
			this.lbl_status_value.Size = new System.Drawing.Size(304, 49);
			this.lbl_status_value.TabIndex = 12;
			this.lbl_status_value.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// lbl_Step1_value
			// 
			this.lbl_Step1_value.Location = new System.Drawing.Point(46, 20);
			this.lbl_Step1_value.Name = "lbl_Step1_value";
			this.lbl_Step1_value.Size = new System.Drawing.Size(269, 30);
			this.lbl_Step1_value.TabIndex = 13;
			this.lbl_Step1_value.Text = "Bereite Dateien vor...";
			// 
			// btn_cancel
			// 
			this.btn_cancel.Location = new System.Drawing.Point(109, 290);
			this.btn_cancel.Name = "btn_cancel";
			this.btn_cancel.Size = new System.Drawing.Size(110, 24);
			this.btn_cancel.TabIndex = 14;
			this.btn_cancel.Text = "Abbrechen";
			this.btn_cancel.UseVisualStyleBackColor = true;
			this.btn_cancel.Click += new System.EventHandler(this.btn_cancel_Click);
			// 
			// lbl_Step3_value
			// 
			this.lbl_Step3_value.Location = new System.Drawing.Point(46, 80);
			this.lbl_Step3_value.Name = "lbl_Step3_value";
			this.lbl_Step3_value.Size = new System.Drawing.Size(269, 18);
			this.lbl_Step3_value.TabIndex = 15;
			this.lbl_Step3_value.Text = "Kopiere Datenbanken...";
			// 
			// lbl_Step2_value
			// 
			this.lbl_Step2_value.Location = new System.Drawing.Point(46, 50);
			this.lbl_Step2_value.Name = "lbl_Step2_value";
			this.lbl_Step2_value.Size = new System.Drawing.Size(269, 18);
			this.lbl_Step2_value.TabIndex = 16;
			this.lbl_Step2_value.Text = "Bereite Datenbanken vor...";
			// 
			// lbl_Step4_value
			// 
			this.lbl_Step4_value.Location = new System.Drawing.Point(46, 110);
			this.lbl_Step4_value.Name = "lbl_Step4_value";
			this.lbl_Step4_value.Size = new System.Drawing.Size(269, 18);
			this.lbl_Step4_value.TabIndex = 17;
			this.lbl_Step4_value.Text = "Kopiere Dateien...";
			// 
			// lbl_Step5_value
			// 
			this.lbl_Step5_value.Location = new System.Drawing.Point(46, 140);
			this.lbl_Step5_value.Name = "lbl_Step5_value";
			this.lbl_Step5_value.Size = new System.Drawing.Size(269, 18);
			this.lbl_Step5_value.TabIndex = 18;
			this.lbl_Step5_value.Text = "Zip Archiv wird erstellt...";
			// 
			// lbl_Step6_value
			// 
			this.lbl_Step6_value.Location = new System.Drawing.Point(46, 170);
			this.lbl_Step6_value.Name = "lbl_Step6_value";
			this.lbl_Step6_value.Size = new System.Drawing.Size(269, 18);
			this.lbl_Step6_value.TabIndex = 19;
			this.lbl_Step6_value.Text = "Filesystem aufräumen...";
			// 
			// pb_step1
			// 
			this.pb_step1.Image = ResX.check;
			this.pb_step1.Location = new System.Drawing.Point(14, 18);
			this.pb_step1.Name = "pb_step1";
			this.pb_step1.Size = new System.Drawing.Size(16, 16);
			this.pb_step1.TabIndex = 20;
			this.pb_step1.TabStop = false;
			this.pb_step1.Visible = false;
			// 
			// pb_step2
			// 
			this.pb_step2.Image = ResX.check;
			this.pb_step2.Location = new System.Drawing.Point(14, 48);
			this.pb_step2.Name = "pb_step2";
			this.pb_step2.Size = new System.Drawing.Size(16, 16);
			this.pb_step2.TabIndex = 21;
			this.pb_step2.TabStop = false;
			this.pb_step2.Visible = false;
			// 
			// pb_step3
			// 
			this.pb_step3.Image = ResX.check;
			this.pb_step3.Location = new System.Drawing.Point(14, 78);
			this.pb_step3.Name = "pb_step3";
			this.pb_step3.Size = new System.Drawing.Size(16, 16);
			this.pb_step3.TabIndex = 22;
			this.pb_step3.TabStop = false;
			this.pb_step3.Visible = false;
			// 
			// pb_step4
			// 
			this.pb_step4.Image = ResX.check;
			this.pb_step4.Location = new System.Drawing.Point(14, 108);
			this.pb_step4.Name = "pb_step4";
			this.pb_step4.Size = new System.Drawing.Size(16, 16);
			this.pb_step4.TabIndex = 23;
			this.pb_step4.TabStop = false;
			this.pb_step4.Visible = false;
			// 
			// pb_step5
			// 
			this.pb_step5.Image = ResX.check;
			this.pb_step5.Location = new System.Drawing.Point(14, 138);
			this.pb_step5.Name = "pb_step5";
			this.pb_step5.Size = new System.Drawing.Size(16, 16);
			this.pb_step5.TabIndex = 24;
			this.pb_step5.TabStop = false;
			this.pb_step5.Visible = false;
			// 
			// pb_step6
			// 
			this.pb_step6.Image = ResX.check;
			this.pb_step6.Location = new System.Drawing.Point(14, 168);
			this.pb_step6.Name = "pb_step6";
			this.pb_step6.Size = new System.Drawing.Size(16, 16);
			this.pb_step6.TabIndex = 25;
			this.pb_step6.TabStop = false;
			this.pb_step6.Visible = false;
			// 
			// label6
			// 
			this.label6.BackColor = System.Drawing.SystemColors.ControlDark;
			this.label6.Location = new System.Drawing.Point(0, 322);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(328, 2);
			this.label6.TabIndex = 40;
			this.label6.Text = "label6";
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.SystemColors.ControlDark;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(328, 2);
			this.label1.TabIndex = 41;
			this.label1.Text = "label1";
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.SystemColors.ControlDark;
			this.label2.Location = new System.Drawing.Point(0, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(2, 324);
			this.label2.TabIndex = 42;
			this.label2.Text = "label2";
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.SystemColors.ControlDark;
			this.label3.Location = new System.Drawing.Point(326, 0);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(2, 324);
			this.label3.TabIndex = 43;
			this.label3.Text = "label3";
			// 
			// progressDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(328, 324);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.pb_step6);
			this.Controls.Add(this.pb_step5);
			this.Controls.Add(this.pb_step4);
			this.Controls.Add(this.pb_step3);
			this.Controls.Add(this.pb_step2);
			this.Controls.Add(this.pb_step1);
			this.Controls.Add(this.lbl_Step6_value);
			this.Controls.Add(this.lbl_Step5_value);
			this.Controls.Add(this.lbl_Step4_value);
			this.Controls.Add(this.lbl_Step2_value);
			this.Controls.Add(this.lbl_Step3_value);
			this.Controls.Add(this.btn_cancel);
			this.Controls.Add(this.lbl_Step1_value);
			this.Controls.Add(this.lbl_status_value);
			this.Controls.Add(this.pb_progress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "progressDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "XPhone Connect Datensicherung läuft...";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.progressDlg_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.pb_step1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step4)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step5)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pb_step6)).EndInit();
			this.ResumeLayout(false);
		}

		#endregion
	}
}
