/*
 * Shows a fixed, centred dialog telling the user to turn the light on or off and waits for OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Asks the user to turn the light on or off before the next frames of the camera test
	/// </summary>
	public class LightPrompt : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.Button okButton;

		public LightPrompt(bool on, string imagerName)
		{
			InitializeComponent();
			this.Text = imagerName;
			// The on flag picks one of two prompts, so "light ON" or "light OFF" is part of the
			// text.
			promptLabel.Text = on ? "Turn the light ON, then press OK" : "Turn the light OFF, then press OK";
		}

		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(8, 8);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(240, 40);
			this.promptLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 56);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			// 
			// LightPrompt
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(256, 88);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.promptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LightPrompt";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
	}
}
