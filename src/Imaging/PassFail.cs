/*
 * Shows a fixed, centred dialog with a large PASS or FAIL verdict above a message, closed by OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Shows whether the camera test passed, with its message
	/// </summary>
	public class PassFail : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label verdictLabel;
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.Button okButton;

		public PassFail(bool pass, string message, string imagerName)
		{
			InitializeComponent();
			this.Text = imagerName;
			verdictLabel.Text = pass ? "PASS" : "FAIL";
			// The verdict is green for a pass and red for a fail, on the same label.
			verdictLabel.ForeColor = pass ? Color.Green : Color.Red;
			messageLabel.Text = message;
		}

		private void InitializeComponent()
		{
			this.verdictLabel = new System.Windows.Forms.Label();
			this.messageLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// verdictLabel
			// 
			this.verdictLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
			this.verdictLabel.Location = new System.Drawing.Point(8, 8);
			this.verdictLabel.Name = "verdictLabel";
			this.verdictLabel.Size = new System.Drawing.Size(240, 32);
			this.verdictLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(8, 48);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(240, 96);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 152);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			// 
			// PassFail
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(256, 184);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.verdictLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PassFail";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
	}
}
