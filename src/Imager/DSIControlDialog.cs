/*
 * A fixed, always-on-top dialog for editing the settings of one DSI imager: white-balance scales,
 * color algorithm, hue, saturation, readout delay, dark temperature limit, gain, exposure limits
 * and name. The DsiImager setter loads the imager's state into the controls and subscribes to its
 * color-balance event. After that, each control handler writes its value straight back to the
 * imager. The handlers use dsiImager without a null check, so DsiImager must be set before the
 * controls are used.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
	/// <summary>
	/// Summary description for DSIControlDialog.
	/// </summary>
	public class DSIControlDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TrackBar redTrackBar;
		private System.Windows.Forms.TrackBar blueTrackBar;
		private System.Windows.Forms.Label redLabel;
		private System.Windows.Forms.Label blueLabel;
		private System.Windows.Forms.Button autoButton;
		private System.Windows.Forms.RadioButton colorPresetRadioButton1;
		private System.Windows.Forms.RadioButton colorPresetRadioButton2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton algorithmRadioButton2;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton algorithmRadioButton1;
		private System.Windows.Forms.Button hideButton;
		/// <summary>
		/// The imager being edited; while it is assigned, this form is subscribed to its
		/// OnColorBalChange event.
		/// </summary>
		private DSI dsiImager;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label serialNumLabel;
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown lineDelayNumericUpDown;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TrackBar colorShiftTrackBar;
		private System.Windows.Forms.TrackBar satTrackBar;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox ADCntrlTextBox;
		private System.Windows.Forms.Button ADCntrlButton;
		private System.Windows.Forms.NumericUpDown darkDeltaNumericUpDown;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.CheckBox highSpeedCheckBox;
		private System.Windows.Forms.CheckBox VDDOffCheckBox;
		private System.Windows.Forms.CheckBox highGainCheckBox;
		
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Lets dsiImager_OnColorBalChange post itself back onto the UI thread.
		/// </summary>
		private delegate void ColorBalChangeDelegate();

		public DSIControlDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// Detaching here removes the imager's reference to this form, so the imager no
				// longer calls into a disposed dialog.
				if (dsiImager != null)
				{
					dsiImager.OnColorBalChange -=new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				}
			}
			base.Dispose( disposing );
		}

		public DSI DsiImager
		{
			get{return dsiImager;}
			set
			{
				// Must be assigned before any control is set below, because setting Checked or
				// Value fires handlers that write back through dsiImager. The imager assigned
				// before is detached first.
				if (dsiImager != null)
					dsiImager.OnColorBalChange -=new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				dsiImager = value;
				dsiImager.OnColorBalChange +=new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				if (dsiImager.ColorAlg == Valvinex.Imaging.ValvinexImage.mathType.ColorHoot)
				{
					algorithmRadioButton1.Checked = true;
					colorShiftTrackBar.Enabled = false;
					satTrackBar.Enabled = false;
				}
				else
				{
					algorithmRadioButton2.Checked = true;
					colorShiftTrackBar.Enabled = true;
					satTrackBar.Enabled = true;
				}
				// Monochrome imagers get every color control disabled, and SetColors is not called
				// for them, so the trackbars keep their earlier positions.
				if (dsiImager.IsColor)
				{
					SetColors(dsiImager.RedGreenScl,dsiImager.BlueGreenScl);
					colorPresetRadioButton1.Enabled = true;
					colorPresetRadioButton2.Enabled = true;
					algorithmRadioButton1.Enabled = true;
					algorithmRadioButton2.Enabled = true;
					blueTrackBar.Enabled = true;
					redTrackBar.Enabled = true;
					autoButton.Enabled = true;
				}
				else
				{
					colorPresetRadioButton1.Enabled = false;
					colorPresetRadioButton2.Enabled = false;
					algorithmRadioButton1.Enabled = false;
					algorithmRadioButton2.Enabled = false;
					blueTrackBar.Enabled = false;
					redTrackBar.Enabled = false;
					autoButton.Enabled = false;
				}
				serialNumLabel.Text = string.Format("Ser#\n{0}",dsiImager.SerialNum.ToString("x"));
				nameTextBox.Text = dsiImager.Name;
				// The NumericUpDown throws ArgumentOutOfRangeException for a ReadoutDelay outside
				// its 1..1000 range.
				lineDelayNumericUpDown.Value = dsiImager.ReadoutDelay;
				// Hue in radians maps to trackbar steps of π/100. For example, 0.0942 rad ÷ 0.0314
				// gives 3. The trackbar spans -10..10, and a value outside that range throws.
				colorShiftTrackBar.Value = (int)Math.Round(dsiImager.ClrHue / (Math.PI/100.0));
				// Inverse of satTrackBar_Scroll: with Maximum 10, a ClrSat of 1.3 gives (0.3)·10 =
				// 3.
				satTrackBar.Value = (int)Math.Round((dsiImager.ClrSat - 1) * satTrackBar.Maximum);
				ADCntrlTextBox.Text = dsiImager.dsi.GetAdRegister(Dsi.DsiAdRegister.DsiAdConfiguration).ToString("X");
				darkDeltaNumericUpDown.Value = (decimal)dsiImager.DarkTempDelta;
				// Any CCD number containing "429" forces high gain on and locks the checkbox. The
				// forced Checked fires highGainCheckBox_CheckedChanged only if the box was
				// unchecked.
				if (dsiImager.CCDNumber.IndexOf("429") != -1)
				{
					highGainCheckBox.Checked = true;
					highGainCheckBox.Enabled = false;
				}
				else
				{
					highGainCheckBox.Enabled = true;
					highGainCheckBox.Checked = dsiImager.HighGain;
				}
			}
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.redTrackBar = new System.Windows.Forms.TrackBar();
			this.blueTrackBar = new System.Windows.Forms.TrackBar();
			this.label1 = new System.Windows.Forms.Label();
			this.redLabel = new System.Windows.Forms.Label();
			this.blueLabel = new System.Windows.Forms.Label();
			this.autoButton = new System.Windows.Forms.Button();
			this.colorPresetRadioButton1 = new System.Windows.Forms.RadioButton();
			this.colorPresetRadioButton2 = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.algorithmRadioButton2 = new System.Windows.Forms.RadioButton();
			this.algorithmRadioButton1 = new System.Windows.Forms.RadioButton();
			this.hideButton = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.serialNumLabel = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.lineDelayNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.colorShiftTrackBar = new System.Windows.Forms.TrackBar();
			this.satTrackBar = new System.Windows.Forms.TrackBar();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.ADCntrlTextBox = new System.Windows.Forms.TextBox();
			this.ADCntrlButton = new System.Windows.Forms.Button();
			this.darkDeltaNumericUpDown = new System.Windows.Forms.NumericUpDown();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.highSpeedCheckBox = new System.Windows.Forms.CheckBox();
			this.VDDOffCheckBox = new System.Windows.Forms.CheckBox();
			this.highGainCheckBox = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.redTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrackBar)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.lineDelayNumericUpDown)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.colorShiftTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.satTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.darkDeltaNumericUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// redTrackBar
			// 
			this.redTrackBar.Location = new System.Drawing.Point(8, 24);
			this.redTrackBar.Maximum = 200;
			this.redTrackBar.Minimum = 1;
			this.redTrackBar.Name = "redTrackBar";
			this.redTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.redTrackBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.redTrackBar.Size = new System.Drawing.Size(45, 136);
			this.redTrackBar.TabIndex = 0;
			this.redTrackBar.TickFrequency = 20;
			this.redTrackBar.Value = 100;
			this.redTrackBar.Scroll += new System.EventHandler(this.redTrackBar_Scroll);
			// 
			// blueTrackBar
			// 
			this.blueTrackBar.Location = new System.Drawing.Point(59, 24);
			this.blueTrackBar.Maximum = 200;
			this.blueTrackBar.Minimum = 1;
			this.blueTrackBar.Name = "blueTrackBar";
			this.blueTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.blueTrackBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.blueTrackBar.Size = new System.Drawing.Size(45, 136);
			this.blueTrackBar.TabIndex = 1;
			this.blueTrackBar.TickFrequency = 20;
			this.blueTrackBar.Value = 100;
			this.blueTrackBar.Scroll += new System.EventHandler(this.blueTrackBar_Scroll);
			// 
			// label1
			// 
			this.label1.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.label1.Location = new System.Drawing.Point(8, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "Cyan";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// redLabel
			// 
			this.redLabel.Location = new System.Drawing.Point(8, 160);
			this.redLabel.Name = "redLabel";
			this.redLabel.Size = new System.Drawing.Size(48, 24);
			this.redLabel.TabIndex = 3;
			this.redLabel.Text = "Red";
			// 
			// blueLabel
			// 
			this.blueLabel.Location = new System.Drawing.Point(56, 160);
			this.blueLabel.Name = "blueLabel";
			this.blueLabel.Size = new System.Drawing.Size(64, 23);
			this.blueLabel.TabIndex = 4;
			this.blueLabel.Text = "Blue";
			// 
			// autoButton
			// 
			this.autoButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.autoButton.Location = new System.Drawing.Point(120, 6);
			this.autoButton.Name = "autoButton";
			this.autoButton.Size = new System.Drawing.Size(96, 23);
			this.autoButton.TabIndex = 5;
			this.autoButton.Text = "Auto WB";
			this.autoButton.Click += new System.EventHandler(this.autoButton_Click);
			// 
			// colorPresetRadioButton1
			// 
			this.colorPresetRadioButton1.Location = new System.Drawing.Point(8, 16);
			this.colorPresetRadioButton1.Name = "colorPresetRadioButton1";
			this.colorPresetRadioButton1.Size = new System.Drawing.Size(80, 24);
			this.colorPresetRadioButton1.TabIndex = 6;
			this.colorPresetRadioButton1.Text = "Daylight";
			this.colorPresetRadioButton1.CheckedChanged += new System.EventHandler(this.colorPresetRadioButton1_CheckedChanged);
			// 
			// colorPresetRadioButton2
			// 
			this.colorPresetRadioButton2.Location = new System.Drawing.Point(8, 40);
			this.colorPresetRadioButton2.Name = "colorPresetRadioButton2";
			this.colorPresetRadioButton2.Size = new System.Drawing.Size(80, 24);
			this.colorPresetRadioButton2.TabIndex = 8;
			this.colorPresetRadioButton2.Text = "Reset";
			this.colorPresetRadioButton2.CheckedChanged += new System.EventHandler(this.colorPresetRadioButton2_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.colorPresetRadioButton1);
			this.groupBox1.Controls.Add(this.colorPresetRadioButton2);
			this.groupBox1.Location = new System.Drawing.Point(120, 38);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(96, 72);
			this.groupBox1.TabIndex = 9;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Presets";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.algorithmRadioButton2);
			this.groupBox2.Controls.Add(this.algorithmRadioButton1);
			this.groupBox2.Location = new System.Drawing.Point(120, 118);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(96, 72);
			this.groupBox2.TabIndex = 10;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Algorithm";
			// 
			// algorithmRadioButton2
			// 
			this.algorithmRadioButton2.Location = new System.Drawing.Point(8, 40);
			this.algorithmRadioButton2.Name = "algorithmRadioButton2";
			this.algorithmRadioButton2.Size = new System.Drawing.Size(80, 24);
			this.algorithmRadioButton2.TabIndex = 1;
			this.algorithmRadioButton2.Text = "Soft";
			this.algorithmRadioButton2.CheckedChanged += new System.EventHandler(this.algorithmRadioButton2_CheckedChanged);
			// 
			// algorithmRadioButton1
			// 
			this.algorithmRadioButton1.Location = new System.Drawing.Point(8, 16);
			this.algorithmRadioButton1.Name = "algorithmRadioButton1";
			this.algorithmRadioButton1.Size = new System.Drawing.Size(80, 24);
			this.algorithmRadioButton1.TabIndex = 0;
			this.algorithmRadioButton1.Text = "Sharp";
			this.algorithmRadioButton1.CheckedChanged += new System.EventHandler(this.algorithmRadioButton1_CheckedChanged);
			// 
			// hideButton
			// 
			this.hideButton.Location = new System.Drawing.Point(8, 400);
			this.hideButton.Name = "hideButton";
			this.hideButton.TabIndex = 11;
			this.hideButton.Text = "Ok";
			this.hideButton.Click += new System.EventHandler(this.hideButton_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(56, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 24);
			this.label2.TabIndex = 12;
			this.label2.Text = "Yellow";
			this.label2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// serialNumLabel
			// 
			this.serialNumLabel.Location = new System.Drawing.Point(8, 344);
			this.serialNumLabel.Name = "serialNumLabel";
			this.serialNumLabel.Size = new System.Drawing.Size(208, 32);
			this.serialNumLabel.TabIndex = 13;
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(104, 400);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(104, 20);
			this.nameTextBox.TabIndex = 14;
			this.nameTextBox.Text = "name";
			this.nameTextBox.TextChanged += new System.EventHandler(this.nameTextBox_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(104, 376);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 23);
			this.label3.TabIndex = 15;
			this.label3.Text = "Imager Name";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lineDelayNumericUpDown
			// 
			this.lineDelayNumericUpDown.Location = new System.Drawing.Point(104, 288);
			this.lineDelayNumericUpDown.Maximum = new System.Decimal(new int[] {
																				   1000,
																				   0,
																				   0,
																				   0});
			this.lineDelayNumericUpDown.Minimum = new System.Decimal(new int[] {
																				   1,
																				   0,
																				   0,
																				   0});
			this.lineDelayNumericUpDown.Name = "lineDelayNumericUpDown";
			this.lineDelayNumericUpDown.Size = new System.Drawing.Size(48, 20);
			this.lineDelayNumericUpDown.TabIndex = 16;
			this.lineDelayNumericUpDown.Value = new System.Decimal(new int[] {
																				 1,
																				 0,
																				 0,
																				 0});
			this.lineDelayNumericUpDown.ValueChanged += new System.EventHandler(this.lineDelayNumericUpDown_ValueChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(32, 288);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(64, 23);
			this.label4.TabIndex = 17;
			this.label4.Text = "Line Delay";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// colorShiftTrackBar
			// 
			this.colorShiftTrackBar.LargeChange = 1;
			this.colorShiftTrackBar.Location = new System.Drawing.Point(8, 214);
			this.colorShiftTrackBar.Minimum = -10;
			this.colorShiftTrackBar.Name = "colorShiftTrackBar";
			this.colorShiftTrackBar.Size = new System.Drawing.Size(96, 45);
			this.colorShiftTrackBar.TabIndex = 18;
			this.colorShiftTrackBar.TickFrequency = 2;
			this.colorShiftTrackBar.Scroll += new System.EventHandler(this.colorShiftTrackBar_Scroll);
			// 
			// satTrackBar
			// 
			this.satTrackBar.LargeChange = 1;
			this.satTrackBar.Location = new System.Drawing.Point(120, 214);
			this.satTrackBar.Minimum = -10;
			this.satTrackBar.Name = "satTrackBar";
			this.satTrackBar.Size = new System.Drawing.Size(96, 45);
			this.satTrackBar.TabIndex = 19;
			this.satTrackBar.TickFrequency = 2;
			this.satTrackBar.Scroll += new System.EventHandler(this.satTrackBar_Scroll);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 190);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(96, 23);
			this.label5.TabIndex = 20;
			this.label5.Text = "Hue";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(120, 190);
			this.label6.Name = "label6";
			this.label6.TabIndex = 21;
			this.label6.Text = "Saturation";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ADCntrlTextBox
			// 
			this.ADCntrlTextBox.Enabled = false;
			this.ADCntrlTextBox.Location = new System.Drawing.Point(32, 512);
			this.ADCntrlTextBox.Name = "ADCntrlTextBox";
			this.ADCntrlTextBox.Size = new System.Drawing.Size(72, 20);
			this.ADCntrlTextBox.TabIndex = 22;
			this.ADCntrlTextBox.Text = "";
			this.ADCntrlTextBox.Visible = false;
			// 
			// ADCntrlButton
			// 
			this.ADCntrlButton.Enabled = false;
			this.ADCntrlButton.Location = new System.Drawing.Point(136, 512);
			this.ADCntrlButton.Name = "ADCntrlButton";
			this.ADCntrlButton.TabIndex = 23;
			this.ADCntrlButton.Text = "ADC Cntrl";
			this.ADCntrlButton.Visible = false;
			this.ADCntrlButton.Click += new System.EventHandler(this.ADCntrlButton_Click);
			// 
			// darkDeltaNumericUpDown
			// 
			this.darkDeltaNumericUpDown.DecimalPlaces = 1;
			this.darkDeltaNumericUpDown.Increment = new System.Decimal(new int[] {
																					 5,
																					 0,
																					 0,
																					 65536});
			this.darkDeltaNumericUpDown.Location = new System.Drawing.Point(104, 264);
			this.darkDeltaNumericUpDown.Maximum = new System.Decimal(new int[] {
																				   10,
																				   0,
																				   0,
																				   0});
			this.darkDeltaNumericUpDown.Minimum = new System.Decimal(new int[] {
																				   5,
																				   0,
																				   0,
																				   65536});
			this.darkDeltaNumericUpDown.Name = "darkDeltaNumericUpDown";
			this.darkDeltaNumericUpDown.Size = new System.Drawing.Size(48, 20);
			this.darkDeltaNumericUpDown.TabIndex = 24;
			this.darkDeltaNumericUpDown.Value = new System.Decimal(new int[] {
																				 5,
																				 0,
																				 0,
																				 0});
			this.darkDeltaNumericUpDown.ValueChanged += new System.EventHandler(this.darkDeltaNumericUpDown_ValueChanged);
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(0, 264);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(96, 23);
			this.label7.TabIndex = 25;
			this.label7.Text = "Dark Temp Limit";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(152, 264);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(72, 23);
			this.label8.TabIndex = 26;
			this.label8.Text = "C";
			this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// highSpeedCheckBox
			// 
			this.highSpeedCheckBox.Location = new System.Drawing.Point(128, 464);
			this.highSpeedCheckBox.Name = "highSpeedCheckBox";
			this.highSpeedCheckBox.TabIndex = 27;
			this.highSpeedCheckBox.Text = "High Speed";
			this.highSpeedCheckBox.CheckedChanged += new System.EventHandler(this.highSpeedCheckBox_CheckedChanged);
			// 
			// VDDOffCheckBox
			// 
			this.VDDOffCheckBox.Location = new System.Drawing.Point(8, 464);
			this.VDDOffCheckBox.Name = "VDDOffCheckBox";
			this.VDDOffCheckBox.TabIndex = 28;
			this.VDDOffCheckBox.Text = "VDD Off";
			this.VDDOffCheckBox.CheckedChanged += new System.EventHandler(this.VDDOffCheckBox_CheckedChanged);
			// 
			// highGainCheckBox
			// 
			this.highGainCheckBox.Location = new System.Drawing.Point(16, 312);
			this.highGainCheckBox.Name = "highGainCheckBox";
			this.highGainCheckBox.TabIndex = 29;
			this.highGainCheckBox.Text = "High Gain";
			this.highGainCheckBox.CheckedChanged += new System.EventHandler(this.highGainCheckBox_CheckedChanged);
			// 
			// DSIControlDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(226, 440);
			this.ControlBox = false;
			this.Controls.Add(this.highGainCheckBox);
			this.Controls.Add(this.VDDOffCheckBox);
			this.Controls.Add(this.highSpeedCheckBox);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.darkDeltaNumericUpDown);
			this.Controls.Add(this.ADCntrlButton);
			this.Controls.Add(this.ADCntrlTextBox);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.satTrackBar);
			this.Controls.Add(this.colorShiftTrackBar);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.lineDelayNumericUpDown);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.serialNumLabel);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.hideButton);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.autoButton);
			this.Controls.Add(this.blueLabel);
			this.Controls.Add(this.redLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.blueTrackBar);
			this.Controls.Add(this.redTrackBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DSIControlDialog";
			this.ShowInTaskbar = false;
			this.Text = "White Balance";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.DSIControlDialog_Load);
			((System.ComponentModel.ISupportInitialize)(this.redTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrackBar)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.lineDelayNumericUpDown)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.colorShiftTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.satTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.darkDeltaNumericUpDown)).EndInit();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// The Daylight scales differ by algorithm, which is why the algorithm handlers call this
		/// method again.
		/// </summary>
		private void colorPresetRadioButton1_CheckedChanged(object sender, System.EventArgs e)
		{
			if (colorPresetRadioButton1.Checked)
			{
				if (dsiImager.ColorAlg == Valvinex.Imaging.ValvinexImage.mathType.ColorHoot)
				{
					dsiImager.BlueGreenScl = 0.63;
					dsiImager.RedGreenScl = 0.83;
				}
				else
				{
					dsiImager.BlueGreenScl = 1.03;
					dsiImager.RedGreenScl = 1.39;
				}
				SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			}
		}

		/// <summary>
		/// Each scale is multiplied by 100 and truncated, so 0.834 becomes 83. The trackbar range
		/// is widened when the result falls outside it, so the Value assignment cannot throw. A
		/// scale of 2.5 raises Maximum to 250, and the range is never narrowed again. Setting Value
		/// in code does not raise Scroll, so nothing is written back to the imager.
		/// </summary>
		private void SetColors(double red, double blue)
		{
			int newBlueValue = (int) (blue  * 100);
			int newRedValue = (int)(red * 100);
			if(newBlueValue >blueTrackBar.Maximum)
			{
				blueTrackBar.Maximum = newBlueValue;
			}
			else if(newBlueValue < blueTrackBar.Minimum)
			{
				blueTrackBar.Minimum = newBlueValue;
			}
			blueTrackBar.Value = newBlueValue;
			blueLabel.Text = string.Format("Blue:{0}",newBlueValue.ToString());
			if(newRedValue >redTrackBar.Maximum)
			{
				redTrackBar.Maximum = newRedValue;
			}
			else if(newRedValue < redTrackBar.Minimum)
			{
				redTrackBar.Minimum = newRedValue;
			}
			redTrackBar.Value = newRedValue;
			redLabel.Text = string.Format("Red:{0}",newRedValue.ToString());
		}
		/// <summary>
		/// Unchecking does nothing more, because both preset handlers act only when their button
		/// becomes checked.
		/// </summary>
		private void ClearPresets()
		{
			colorPresetRadioButton1.Checked = false;
			colorPresetRadioButton2.Checked = false;
		}
		/// <summary>
		/// Flags the imager to balance colors from its next image and immediately shows the scales
		/// it currently holds.
		/// </summary>
		private void autoButton_Click(object sender, System.EventArgs e)
		{
			dsiImager.ColorBalNextImage = true;
			SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			ClearPresets();
		}

		private void redTrackBar_Scroll(object sender, System.EventArgs e)
		{
			// Scroll passes the trackbar as sender, so only a call passing the form itself skips
			// the write. A position of 83 becomes a scale of 0.83.
			if (sender !=this)
			{
				dsiImager.RedGreenScl = redTrackBar.Value/100.0;
				redLabel.Text = string.Format("Red:{0}",(redTrackBar.Value).ToString());
				ClearPresets();
			}			
		}

		private void blueTrackBar_Scroll(object sender, System.EventArgs e)
		{
			if (sender !=this)
			{
				dsiImager.BlueGreenScl = blueTrackBar.Value/100.0;
				blueLabel.Text = string.Format("Blue:{0}",(blueTrackBar.Value).ToString());
				ClearPresets();
			}
		}

		/// <summary>
		/// The event may arrive on a non-UI thread. BeginInvoke reposts the call asynchronously,
		/// and the scales are read once it runs on the UI thread.
		/// </summary>
		private void dsiImager_OnColorBalChange()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ColorBalChangeDelegate(dsiImager_OnColorBalChange));
				return;
			}
			SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			ClearPresets();
		}

		/// <summary>
		/// CheckedChanged fires on both radio buttons in the group, so only the newly checked one
		/// writes ColorAlg. Sharp disables hue and saturation.
		/// </summary>
		private void algorithmRadioButton1_CheckedChanged(object sender, System.EventArgs e)
		{
			if ((sender!=this)&&(algorithmRadioButton1.Checked))
			{
				dsiImager.ColorAlg = Valvinex.Imaging.ValvinexImage.mathType.ColorHoot;
				colorShiftTrackBar.Enabled = false;
				satTrackBar.Enabled = false;
			}
			if (colorPresetRadioButton1.Checked)
			{
				// The preset handler ignores both arguments, so nulls are enough.
				colorPresetRadioButton1_CheckedChanged(null,null);
			}
		}

		private void algorithmRadioButton2_CheckedChanged(object sender, System.EventArgs e)
		{
			if ((sender!=this)&&(algorithmRadioButton2.Checked))
			{
				dsiImager.ColorAlg = Valvinex.Imaging.ValvinexImage.mathType.ColorNTSC;
				colorShiftTrackBar.Enabled = true;
				satTrackBar.Enabled = true;
			}
			if (colorPresetRadioButton1.Checked)
			{
				colorPresetRadioButton1_CheckedChanged(null,null);
			}
		}

		/// <summary>
		/// The control box is removed, so this is how the dialog is dismissed. Hiding keeps the
		/// form and its event subscription for reuse.
		/// </summary>
		private void hideButton_Click(object sender, System.EventArgs e)
		{
			Visible = false;
		}

		/// <summary>
		/// Resets both scales to 1.0, which puts both trackbars at 100.
		/// </summary>
		private void colorPresetRadioButton2_CheckedChanged(object sender, System.EventArgs e)
		{
			if (colorPresetRadioButton2.Checked)
			{
				dsiImager.BlueGreenScl = 1.0;
				dsiImager.RedGreenScl = 1.0;
				SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			}
		}

		/// <summary>
		/// The name is written on every keystroke.
		/// </summary>
		private void nameTextBox_TextChanged(object sender, System.EventArgs e)
		{
			dsiImager.Name = nameTextBox.Text;
		}

		/// <summary>
		/// Lets other code refresh the control after the imager's ReadoutDelay changes. The
		/// ValueChanged that follows writes the same value back.
		/// </summary>
		public void RRLdelay()
		{
			lineDelayNumericUpDown.Value = dsiImager.ReadoutDelay;
		}
		private void lineDelayNumericUpDown_ValueChanged(object sender, System.EventArgs e)
		{
			dsiImager.ReadoutDelay =(int) lineDelayNumericUpDown.Value;
		}

		/// <summary>
		/// Each step is π/100 rad, so a position of 5 gives about 0.157 rad.
		/// </summary>
		private void colorShiftTrackBar_Scroll(object sender, System.EventArgs e)
		{
			dsiImager.ClrHue = colorShiftTrackBar.Value * (Math.PI/100.0);
		}

		/// <summary>
		/// Saturation runs linearly from -10 → 0 to 0 → 1 to 10 → 2.
		/// </summary>
		private void satTrackBar_Scroll(object sender, System.EventArgs e)
		{
			dsiImager.ClrSat = 1+((double)satTrackBar.Value/satTrackBar.Maximum);
		}

		/// <summary>
		/// The text is read as hex. Any parse or register error shows a message instead of
		/// propagating. Both controls are hidden and disabled at design time.
		/// </summary>
		private void ADCntrlButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				dsiImager.dsi.SetAdRegister(Dsi.DsiAdRegister.DsiAdConfiguration,uint.Parse(ADCntrlTextBox.Text,System.Globalization.NumberStyles.HexNumber));			
			}
			catch(Exception)
			{
				System.Windows.Forms.MessageBox.Show("Invalid number");
			}
		}

		/// <summary>
		/// The range is 0.5..10 °C in steps of 0.5.
		/// </summary>
		private void darkDeltaNumericUpDown_ValueChanged(object sender, System.EventArgs e)
		{
			dsiImager.DarkTempDelta = (double)darkDeltaNumericUpDown.Value;
		}
		/// <summary>
		/// Reassigning ExposureTime to itself runs its setter again after the readout-speed limit
		/// changes.
		/// </summary>
		private void highSpeedCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (highSpeedCheckBox.Checked)
			{
				dsiImager.ExpLimReadoutSpeed = 1000;
			}
			else
			{
				dsiImager.ExpLimReadoutSpeed = 0.9;
			}
			dsiImager.ExposureTime = dsiImager.ExposureTime;
		}

		/// <summary>
		/// The exposure is reapplied in the same way after the VDD limit switches between 0.99 and
		/// 10.
		/// </summary>
		private void VDDOffCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (VDDOffCheckBox.Checked)
			{
				dsiImager.ExpLimVDDMode = .99;
			}
			else
			{
				dsiImager.ExpLimVDDMode = 10;
			}
			dsiImager.ExposureTime = dsiImager.ExposureTime;
		}

		private void DSIControlDialog_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// For "429" CCDs the box is disabled, so this only runs from the forced check in the
		/// DsiImager setter.
		/// </summary>
		private void highGainCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			dsiImager.HighGain = highGainCheckBox.Checked;
		}
	}
}
