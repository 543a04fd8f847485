namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Internal.InternalTester
{
	partial class SessionTester
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TextBox txt_status;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.txt_status = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// txt_status
			// 
			this.txt_status.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
			this.txt_status.Enabled = false;
			this.txt_status.Location = new System.Drawing.Point(978, 12);
			this.txt_status.Name = "txt_status";
			this.txt_status.Size = new System.Drawing.Size(145, 26);
			this.txt_status.TabIndex = 0;
			this.txt_status.Text = "Unknown";
			// 
			// SessionTester
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1135, 972);
			this.Controls.Add(this.txt_status);
			this.Name = "SessionTester";
			this.Text = "SessionTester";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
