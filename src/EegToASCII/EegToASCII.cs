/*
 * Converts a recorded EEG exam file into comma-separated ASCII text from a fixed-size dialog. The
 * Convert button stores the paths and split choice, then starts DoConversion on a pool thread
 * through a delegate's BeginInvoke, and DoConversionDone ends that call and shows any exception.
 * DoConversion reads the exam through an EegDataInfo object slice by slice, skips leading scans,
 * remontages and filters each scan, and writes one or several output files. The worker reaches
 * controls only through Invoke-based helpers, and m_ConversionState, shared by both threads,
 * drives the Convert/Cancel button and is set back to Pending inside ShowProgress.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Threading;
using EegControls;
using EegAnalyzersB;

namespace EegToASCII {
	public class EegToASCIIForm : Form {

	#region private members

		private Label label1;
		private OpenFileDialog openFileDialog1;
		private Label label2;
		private SaveFileDialog saveFileDialog1;
		private TextBox textBoxInputFilePath;
		private TextBox textBoxOutputFilePath;
		private ProgressBar progressBar;
		private CheckBox checkBoxSplitChannels;
		private CheckBox checkBoxRemontaged;
		private CustomButton buttonBrowseInput;
		private CustomButton buttonBrowseOutput;
		private CustomButton buttonConvert;
		private CustomButton buttonClose;
		private ToolTip toolTip1;
		private Label label3;
		private TextBox textBoxStartTime;
		private Label label4;

		/// <summary>
		/// Used as the title of every message box and handed to the trial check on load.
		/// </summary>
		private static string s_Caption = "EEG to ASCII File Converter 2.0"; 

		/// <summary>
		/// Snapshot of the dialog inputs, taken when Convert is pressed and passed to the worker.
		/// </summary>
		private string m_InputFilePath = "";
		private string m_OutputFilePath = "";
		private bool m_SplitChannels;

		private StatusBar statusBar;
		/// <summary>
		/// Exam being converted; replaced at the start of each conversion and read by the hover
		/// handlers for slice and error tooltips.
		/// </summary>
		private EegDataInfo m_EegDataInfo;
		private ComboBox comboBoxLoFilter;
		private Label label5;
		private ComboBox comboBoxHiFilter;
		private Label label6;
		private Label label7;
		private ComboBox comboBoxNotchFilter;
		/// <summary>
		/// One filter per output channel so each channel keeps its own filter history; a null array
		/// means that filter is off, and all three arrays go to ApplyMontage.
		/// </summary>
		private LoFilter[] m_LoFilters = null;
		private Butter2Pole[] m_HiFilters = null;
		private NotchFilter[] m_NotchFilters = null;

		#region conversion

			/// <summary>
			/// Matches DoConversion so it can be started with BeginInvoke and finished with
			/// EndInvoke.
			/// </summary>
			delegate void DoConversionDelegate           (string inputPath, string outputPath, bool bSplit);
			delegate void ShowProgressHandler            (object sender, ShowProgressArgs e);
			delegate void UpdateInfoPanelFileHandler     ();
			delegate void UpdateCheckBoxHandler          (bool chkd);
			delegate string GetFilterFreqStrHandler      (string fltr);

			/// <summary>
			/// Written by the UI thread to request cancel and by ShowProgress to return to Pending;
			/// the worker sees it only through ShowProgressArgs.m_Cancel.
			/// </summary>
			private ConversionState m_ConversionState = ConversionState.Pending;

		#endregion conversion

	#endregion private members

	#region constructor

		public EegToASCIIForm() {
			InitializeComponent();
			// The bar stays hidden until the worker's first progress report makes it visible.
			progressBar.Visible = false;
        }

	#endregion constructor

	#region Windows Form Designer generated code 

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}	

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Sets the starting values DoConversion reads: all three filter boxes show "off", both
		/// check boxes are checked and the start time is 00:00:00.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EegToASCIIForm));
			this.label1 = new System.Windows.Forms.Label();
			this.textBoxInputFilePath = new System.Windows.Forms.TextBox();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.label2 = new System.Windows.Forms.Label();
			this.textBoxOutputFilePath = new System.Windows.Forms.TextBox();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.checkBoxSplitChannels = new System.Windows.Forms.CheckBox();
			this.checkBoxRemontaged = new System.Windows.Forms.CheckBox();
			this.buttonBrowseInput = new EegControls.CustomButton();
			this.buttonBrowseOutput = new EegControls.CustomButton();
			this.buttonConvert = new EegControls.CustomButton();
			this.buttonClose = new EegControls.CustomButton();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.label3 = new System.Windows.Forms.Label();
			this.textBoxStartTime = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.comboBoxLoFilter = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.comboBoxHiFilter = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.comboBoxNotchFilter = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 23);
			this.label1.TabIndex = 8;
			this.label1.Text = "Input EEG file path:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label1.BackColor = System.Drawing.Color.Transparent;
			// 
			// textBoxInputFilePath
			// 
			this.textBoxInputFilePath.Location = new System.Drawing.Point(136, 17);
			this.textBoxInputFilePath.Name = "textBoxInputFilePath";
			this.textBoxInputFilePath.Size = new System.Drawing.Size(248, 20);
			this.textBoxInputFilePath.TabIndex = 0;
			this.textBoxInputFilePath.Text = "";
			this.textBoxInputFilePath.MouseHover += new System.EventHandler(this.textBox_MouseHover);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.DefaultExt = "eeg";
			this.openFileDialog1.Filter = "BNI-1 files (*.eeg)|*.eeg|EegToGo files (*.exe)|*.exe|EDF files (*.edf)|*.edf|"+"Telefactor files (*.qqq)|*.qqq|Nihon Kohden files (*.eeg)|*.eeg|BMSI files (*.ee"+"g)|*.eeg|All files (*.*)|*.*";
			this.openFileDialog1.Title = "Input EEG file path";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 23);
			this.label2.TabIndex = 9;
			this.label2.Text = "Output ASCII file path:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label2.BackColor = System.Drawing.Color.Transparent;
			// 
			// textBoxOutputFilePath
			// 
			this.textBoxOutputFilePath.Location = new System.Drawing.Point(136, 57);
			this.textBoxOutputFilePath.Name = "textBoxOutputFilePath";
			this.textBoxOutputFilePath.Size = new System.Drawing.Size(248, 20);
			this.textBoxOutputFilePath.TabIndex = 2;
			this.textBoxOutputFilePath.Text = "";
			this.textBoxOutputFilePath.MouseHover += new System.EventHandler(this.textBox_MouseHover);
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.DefaultExt = "csv";
			this.saveFileDialog1.Filter = "Comma separated files|*.csv";
			this.saveFileDialog1.Title = "Output ASCII file path";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(8, 163);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(296, 23);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 10;
			this.progressBar.MouseHover += new EventHandler(this.progressBar_MouseHover);
			// 
			// checkBoxSplitChannels
			// 
			this.checkBoxSplitChannels.Checked = true;
			this.checkBoxSplitChannels.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxSplitChannels.Location = new System.Drawing.Point(16, 88);
			this.checkBoxSplitChannels.Name = "checkBoxSplitChannels";
			this.checkBoxSplitChannels.Size = new System.Drawing.Size(168, 20);
			this.checkBoxSplitChannels.TabIndex = 4;
			this.checkBoxSplitChannels.Text = "Split to separate channels";
			this.checkBoxSplitChannels.BackColor = System.Drawing.Color.Transparent;
			// 
			// checkBoxRemontaged
			// 
			this.checkBoxRemontaged.Checked = true;
			this.checkBoxRemontaged.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxRemontaged.Location = new System.Drawing.Point(16, 112);
			this.checkBoxRemontaged.Name = "checkBoxRemontaged";
			this.checkBoxRemontaged.Size = new System.Drawing.Size(168, 20);
			this.checkBoxRemontaged.TabIndex = 5;
			this.checkBoxRemontaged.Text = "Save remontaged data";
			this.checkBoxRemontaged.BackColor = System.Drawing.Color.Transparent;
			// 
			// buttonBrowseInput
			// 
			this.buttonBrowseInput.AdjustImageLocation = new System.Drawing.Point(0, 0);
			this.buttonBrowseInput.BtnShape = EegControls.enumType.BtnShape.Rectangle;
			this.buttonBrowseInput.BtnStyle = EegControls.enumType.BtnStyle.Popup;
			this.buttonBrowseInput.InnerColor1 = System.Drawing.Color.FromArgb(((System.Byte)(250)), ((System.Byte)(250)), ((System.Byte)(248)));
			this.buttonBrowseInput.InnerColor2 = System.Drawing.Color.FromArgb(((System.Byte)(240)), ((System.Byte)(240)), ((System.Byte)(234)));
			this.buttonBrowseInput.Location = new System.Drawing.Point(392, 16);
			this.buttonBrowseInput.Name = "buttonBrowseInput";
			this.buttonBrowseInput.TabIndex = 1;
			this.buttonBrowseInput.Text = "Browse...";
			this.buttonBrowseInput.Click += new System.EventHandler(this.buttonBrowseInput_Click);
			// 
			// buttonBrowseOutput
			// 
			this.buttonBrowseOutput.AdjustImageLocation = new System.Drawing.Point(0, 0);
			this.buttonBrowseOutput.BtnShape = EegControls.enumType.BtnShape.Rectangle;
			this.buttonBrowseOutput.BtnStyle = EegControls.enumType.BtnStyle.Popup;
			this.buttonBrowseOutput.InnerColor1 = System.Drawing.Color.FromArgb(((System.Byte)(250)), ((System.Byte)(250)), ((System.Byte)(248)));
			this.buttonBrowseOutput.InnerColor2 = System.Drawing.Color.FromArgb(((System.Byte)(240)), ((System.Byte)(240)), ((System.Byte)(234)));
			this.buttonBrowseOutput.Location = new System.Drawing.Point(392, 56);
			this.buttonBrowseOutput.Name = "buttonBrowseOutput";
			this.buttonBrowseOutput.TabIndex = 3;
			this.buttonBrowseOutput.Text = "Browse...";
			this.buttonBrowseOutput.Click += new System.EventHandler(this.buttonBrowseOutput_Click);
			// 
			// buttonConvert
			// 
			this.buttonConvert.AdjustImageLocation = new System.Drawing.Point(0, 0);
			this.buttonConvert.BtnShape = EegControls.enumType.BtnShape.Rectangle;
			this.buttonConvert.BtnStyle = EegControls.enumType.BtnStyle.Popup;
			this.buttonConvert.InnerColor1 = System.Drawing.Color.FromArgb(((System.Byte)(250)), ((System.Byte)(250)), ((System.Byte)(248)));
			this.buttonConvert.InnerColor2 = System.Drawing.Color.FromArgb(((System.Byte)(240)), ((System.Byte)(240)), ((System.Byte)(234)));
			this.buttonConvert.Location = new System.Drawing.Point(310, 163);
			this.buttonConvert.Name = "buttonConvert";
			this.buttonConvert.TabIndex = 6;
			this.buttonConvert.Text = "Convert";
			this.buttonConvert.Click += new System.EventHandler(this.buttonConvert_Click);
			this.buttonConvert.MouseHover += new EventHandler(button_MouseHover);
			
			// 
			// buttonClose
			// 
			this.buttonClose.AdjustImageLocation = new System.Drawing.Point(0, 0);
			this.buttonClose.BtnShape = EegControls.enumType.BtnShape.Rectangle;
			this.buttonClose.BtnStyle = EegControls.enumType.BtnStyle.Popup;
			this.buttonClose.InnerColor1 = System.Drawing.Color.FromArgb(((System.Byte)(250)), ((System.Byte)(250)), ((System.Byte)(248)));
			this.buttonClose.InnerColor2 = System.Drawing.Color.FromArgb(((System.Byte)(240)), ((System.Byte)(240)), ((System.Byte)(234)));
			this.buttonClose.Location = new System.Drawing.Point(392, 163);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.TabIndex = 7;
			this.buttonClose.Text = "Close";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			this.buttonClose.MouseHover += new EventHandler(button_MouseHover);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(200, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(112, 20);
			this.label3.TabIndex = 12;
			this.label3.Text = "Start conversion at";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label3.BackColor = System.Drawing.Color.Transparent;
			// 
			// textBoxStartTime
			// 
			this.textBoxStartTime.Location = new System.Drawing.Point(320, 88);
			this.textBoxStartTime.Name = "textBoxStartTime";
			this.textBoxStartTime.Size = new System.Drawing.Size(64, 20);
			this.textBoxStartTime.TabIndex = 13;
			this.textBoxStartTime.Text = "00:00:00";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(200, 112);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(176, 20);
			this.label4.TabIndex = 14;
			this.label4.Text = "(in form 01:12:45 or 528.625)";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.label4.BackColor = System.Drawing.Color.Transparent;
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 194);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(472, 22);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 11;
			// 
			// comboBoxLoFilter
			// 
			this.comboBoxLoFilter.Items.AddRange(new object[] {
																  "off",
																  "0.1",
																  "0.2",
																  "0.3",
																  "0.5",
																  "0.8",
																  "1.0",
																  "1.5",
																  "2.0",
																  "3.0"});
			this.comboBoxLoFilter.Location = new System.Drawing.Point(96, 136);
			this.comboBoxLoFilter.Name = "comboBoxLoFilter";
			this.comboBoxLoFilter.Size = new System.Drawing.Size(56, 21);
			this.comboBoxLoFilter.TabIndex = 15;
			this.comboBoxLoFilter.Text = "off";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 136);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(72, 20);
			this.label5.TabIndex = 16;
			this.label5.Text = "Lo filter (Hz):";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label5.BackColor = System.Drawing.Color.Transparent;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(157, 136);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(72, 20);
			this.label6.TabIndex = 18;
			this.label6.Text = "Hi filter (Hz):";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label6.BackColor = System.Drawing.Color.Transparent;
			// 
			// comboBoxHiFilter
			// 
			this.comboBoxHiFilter.Items.AddRange(new object[] {
																  "off",
																  "10",
																  "20",
																  "30",
																  "40",
																  "50",
																  "60",
																  "70",
																  "80"});
			this.comboBoxHiFilter.Location = new System.Drawing.Point(236, 136);
			this.comboBoxHiFilter.Name = "comboBoxHiFilter";
			this.comboBoxHiFilter.Size = new System.Drawing.Size(56, 21);
			this.comboBoxHiFilter.TabIndex = 17;
			this.comboBoxHiFilter.Text = "off";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(296, 136);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(88, 20);
			this.label7.TabIndex = 20;
			this.label7.Text = "Notch filter (Hz):";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label7.BackColor = System.Drawing.Color.Transparent;
			// 
			// comboBoxNotchFilter
			// 
			this.comboBoxNotchFilter.Items.AddRange(new object[] {
																	 "off",
																	 "50",
																	 "60"});
			this.comboBoxNotchFilter.Location = new System.Drawing.Point(392, 136);
			this.comboBoxNotchFilter.Name = "comboBoxNotchFilter";
			this.comboBoxNotchFilter.Size = new System.Drawing.Size(56, 21);
			this.comboBoxNotchFilter.TabIndex = 19;
			this.comboBoxNotchFilter.Text = "off";
			// 
			// EegToASCIIForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(472, 216);
			this.ControlBox = false;
			this.Controls.Add(this.label7);
			this.Controls.Add(this.comboBoxNotchFilter);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.comboBoxHiFilter);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.comboBoxLoFilter);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.textBoxStartTime);
			this.Controls.Add(this.checkBoxRemontaged);
			this.Controls.Add(this.checkBoxSplitChannels);
			this.Controls.Add(this.textBoxOutputFilePath);
			this.Controls.Add(this.textBoxInputFilePath);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.buttonConvert);
			this.Controls.Add(this.buttonBrowseOutput);
			this.Controls.Add(this.buttonBrowseInput);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "EegToASCIIForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "EEG to ASCII File Converter  2.0                 Copyright (c) 2005-2010 FenreLin, Inc.";
			this.Load += new System.EventHandler(this.EegToASCIIForm_Load);
			this.Activated += new System.EventHandler(this.EegToASCIIForm_Activated);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.EegToASCIIForm_Paint);
			this.Enter += new System.EventHandler(this.EegToASCIIForm_Enter);
			this.ResumeLayout(false);

		}

	#endregion

	#region main

		/// <summary>
		/// Windows Forms and the common file dialogs need a single-threaded apartment on the UI
		/// thread.
		/// </summary>
		[STAThread]
		static void Main() {
			Application.Run(new EegToASCIIForm());
		}

	#endregion main

	#region events

		/// <summary>
		/// Only fills the text box; the path is read from it when Convert is pressed.
		/// </summary>
		private void buttonBrowseInput_Click(object sender, System.EventArgs e) {
			DialogResult result = openFileDialog1.ShowDialog();
			if(result == DialogResult.OK) {
				textBoxInputFilePath.Text = openFileDialog1.FileName;
            }
		}

		private void buttonBrowseOutput_Click(object sender, System.EventArgs e) {
			DialogResult result = saveFileDialog1.ShowDialog();
			if(result == DialogResult.OK) {
				textBoxOutputFilePath.Text = saveFileDialog1.FileName;
            }
		}

		private void buttonClose_Click(object sender, System.EventArgs e) {
			// Requests cancel so the worker stops at its next progress report before the form
			// closes.
			if(m_ConversionState == ConversionState.Converting) {
				m_ConversionState = ConversionState.Canceled;
				buttonConvert.Enabled = false;
            }
			Close();
		}

		/// <summary>
		/// The same button starts a conversion and, while one runs, cancels it; in Canceled it
		/// stays disabled until ShowProgress resets it.
		/// </summary>
		private void buttonConvert_Click(object sender, System.EventArgs e) {
			switch(m_ConversionState) {
				case ConversionState.Pending:
					m_InputFilePath    = textBoxInputFilePath.Text;
					m_OutputFilePath   = textBoxOutputFilePath.Text;
					m_SplitChannels    = checkBoxSplitChannels.Checked;
					// Only empty paths are rejected here; a bad path fails later in the worker.
					if(m_InputFilePath == "" || m_OutputFilePath == "") {
						MessageBox.Show("Please, enter file paths first", s_Caption);
						break;
					}
					m_ConversionState = ConversionState.Converting;
					buttonConvert.Text = "Cancel";
					DoConversionDelegate doConvert;
					doConvert = new DoConversionDelegate(DoConversion);

					// The delegate itself is the async state so DoConversionDone can call
					// EndInvoke on it.
					doConvert.BeginInvoke(m_InputFilePath, m_OutputFilePath, m_SplitChannels, new AsyncCallback(DoConversionDone), doConvert);

					break;
				case ConversionState.Converting:
					// ShowProgress turns this state into m_Cancel, which the worker checks after
					// each scan.
					m_ConversionState = ConversionState.Canceled;
					buttonConvert.Enabled = false;
					break;
				case ConversionState.Canceled:		// no buttons enabled for this state
					break;
			}
		}

		// called in different thread when the conversion ends: reports what stopped it and resets the buttons
		private void DoConversionDone(IAsyncResult ar) {
			// EndInvoke rethrows any exception that escaped DoConversion, such as a failure
			// creating an output file.
			try { ((DoConversionDelegate)ar.AsyncState).EndInvoke(ar); }
			catch(Exception e) {
				// The form may already be closed when the worker finishes.
				if(IsDisposed)
					return;
				MessageBox.Show(e.Message, s_Caption);
				// Hidden-bar arguments make ShowProgress reset the button to Convert and the state
				// to Pending.
				ShowProgress(this, new ShowProgressArgs(false, 1, 0, null));
			}
		}

		// called in different thread
		private void DoConversion(string inputFilePath, string outputFilePath, bool bSplitChannels) {

			Exception ex = null;
			// Can be turned off below when the exam has no remontaged channels or the montage
			// cannot be applied.
			bool bRemont    = this.checkBoxRemontaged.Checked;

			Thread paintProgressThread = Thread.CurrentThread;

			// One arguments object is reused for every report; ShowProgress writes m_Cancel back
			// into it, and because its m_EegDataInfo stays null, the button is reset only by
			// cancel or by hiding the bar.
			ShowProgressArgs showProgressArgs = new ShowProgressArgs(false, 1, 0, null);

			// try to close previous 
			if(m_EegDataInfo != null) {
				m_EegDataInfo = null;
				GC.Collect();
			}

			m_EegDataInfo = EegDataInfo.GetEegDataInfoFromExamFile(inputFilePath, out ex);
			// A null result means the format is not recognized; the returned exception is not
			// shown.
			if(m_EegDataInfo == null) {
				MessageBox.Show("Unsupported EEG file format", s_Caption);
				m_ConversionState = ConversionState.Canceled;
				// With the state Canceled, ShowProgress resets the button to Convert.
				ShowProgress(paintProgressThread, showProgressArgs);	// to update buttons properly
				return;
			}

			// Output width: remontaged channel count when remontage is on, otherwise the raw
			// channel count.
			uint chans = bRemont ? m_EegDataInfo.NChanRemontaged : m_EegDataInfo.NChan;
			// No remontaged channels: fall back to raw channels and uncheck the box.
			if(chans == 0) {
				UpdateCheckBox(false);
				bRemont = false;
				chans = m_EegDataInfo.NChan;
			}


			// Receives one scan's output values from ApplyMontage.
			double [] data = new double[ chans ];
			#region lo filter
			double lo = 0;
			{
				string fltrStr = GetFilterFreqStr("Lo");
				if(fltrStr != "" && fltrStr != "off") {
					// Text that fails to parse leaves lo at 0, so the filter stays off; "0.5"
					// gives a 0.5 Hz filter on every channel.
					try { lo = double.Parse(fltrStr, System.Globalization.CultureInfo.InvariantCulture); }
					catch { }
				}
				if(lo > 0) {
					m_LoFilters = new LoFilter[chans];
					for(int ii = 0; ii < m_LoFilters.Length; ii++) {
						m_LoFilters[ii] = new LoFilter(m_EegDataInfo.Rate, lo);
					}
				}
				else
					m_LoFilters = null;
			}

			#endregion lo filter

			#region hi filter
			double hi = 0;
			{
				string fltrStr = GetFilterFreqStr("Hi");
				if(fltrStr != "" && fltrStr != "off") {
					// As with the lo filter, unparsable text or "off" leaves hi at 0 and the array
					// null.
					try { hi = double.Parse(fltrStr); }
					catch { }
				}
				if(hi > 0) {
					m_HiFilters = new Butter2Pole[chans];
					for(int ii = 0; ii < m_HiFilters.Length; ii++) {
						m_HiFilters[ii] = new Butter2Pole(m_EegDataInfo.Rate, hi);
					}
				}
				else
					m_HiFilters = null;
			}

			#endregion hi filter

			#region notch filter
			int notch = 0;
			{
				string fltrStr = GetFilterFreqStr("Notch");
				if(fltrStr != "" && fltrStr != "off") {
					try { notch = int.Parse(fltrStr); }
					catch { }
				}
				if(notch > 0) {
					m_NotchFilters = new EegAnalyzersB.NotchFilter[chans];
					for(int ii = 0; ii < m_NotchFilters.Length; ii++) {
						// The sample rate is truncated to an integer for this filter.
						m_NotchFilters[ii] = new EegAnalyzersB.NotchFilter((int)m_EegDataInfo.Rate, notch);
					}
				}
				else
					m_NotchFilters = null;
			}

			#endregion notch filter


			// With splitting, each output channel gets its own file; 8 channels make 8 files.
			int nOutFiles = bSplitChannels ? ((int)chans) : 1;
			FileStream   [] outFiles   = new FileStream   [nOutFiles];
			BufferedStream[] outStreams = new BufferedStream[nOutFiles];
			{
				string path  = Path.GetDirectoryName(outputFilePath);
				string ext   = Path.GetExtension    (outputFilePath);
				string name  = Path.GetFileNameWithoutExtension(outputFilePath);
				// Only the first name is checked: "out.csv" split becomes "out0.csv", unsplit
				// stays "out.csv".
				string test  = Path.Combine(path, name + (nOutFiles > 1 ? "0" : "") + ext);
				if(File.Exists(test)) {
					MessageBox.Show("Output files exist. Please, choose another one.", s_Caption);
					m_ConversionState = ConversionState.Canceled;
					ShowProgress(paintProgressThread, showProgressArgs);	// to update buttons properly
					return;
				}
				for(int ii = 0; ii < nOutFiles; ii++) {
					string filePath = Path.Combine(path, name + (nOutFiles > 1 ? ii.ToString() : "") + ext);
					// CreateNew throws if a numbered file already exists; that exception reaches
					// DoConversionDone.
					outFiles[ii]    = new FileStream(filePath,    FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite);
					outStreams[ii]  = new BufferedStream(outFiles[ii]);
				}
			}

			bool bHeaderWritten  = false;

			long discardedScans  = 0;
			// Start time converted to a scan count; discardedScans counts across slices and
			// passes, so skipping happens only once at the start.
			long scansToDiscard  = GetStartScan();


			#region outer loop for all available slices

			// Each pass handles one slice file; a live exam may add slices while this runs.
			while(true) {	// cycle number 1: slices, to avoid nested trycatch in loop 2

				#region update UI with info panel
				// A missing slice file skips straight to the live/growing check and a 500 ms wait.
				if(File.Exists(m_EegDataInfo.FilePath)) {
					UpdateInfoPanelFile();
				#endregion update UI with info panel


					FileStream dataStream = new FileStream(
							m_EegDataInfo.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

					#region inner loop for all available data in current slice

					// Each pass converts the scans present now and, for a growing file, comes back
					// for newly appended ones.
					while(true) {	// cycle number 2: samples data in current slice

						ulong fileLength = (ulong)dataStream.Length;
						m_EegDataInfo.ResetLastWriteTime();
						// fileLength is passed by reference and may be adjusted to whole scans
						// before the remaining count is worked out.
						ulong scansToGo  = m_EegDataInfo.GetSamplesCountToGo(ref fileLength);

						// Position where the remaining scans start; also stored in FileLength as
						// the read marker.
						ulong dataOffset   = m_EegDataInfo.GetDataOffset(fileLength, scansToGo);

						dataStream.Seek((long)dataOffset, SeekOrigin.Begin);
						m_EegDataInfo.DataReader = new BinaryReader(dataStream);

						m_EegDataInfo.FileLength = dataOffset;

						ushort [] samples = new ushort[m_EegDataInfo.NChan];
						ASCIIEncoding ascii = new ASCIIEncoding();


						// Resets the bar for this pass; ShowProgress uses scansToGo as its
						// Maximum.
						showProgressArgs.m_Visible = true;
						showProgressArgs.m_Togo = scansToGo;
						showProgressArgs.m_Done = 0;
						ShowProgress(paintProgressThread, showProgressArgs);

						if(showProgressArgs.m_Cancel)
							break;	// no sense to go further on user's command

						// process all scans
						for(ulong ii = 0; ii < scansToGo; ++ii) {

							#region read and record data point

							// [skip first few scans]
							if(discardedScans < scansToDiscard) {
								++discardedScans;
								// Moves past the skipped scan: with scansToGo 10 and ii 0, this is
								// the offset of the last 9 scans.
								m_EegDataInfo.FileLength = m_EegDataInfo.GetDataOffset(fileLength, (scansToGo - 1) - ii);
								dataStream.Seek((long)m_EegDataInfo.FileLength, SeekOrigin.Begin);
								continue;
							}

							// read
							for(int jj = 0; jj < (int)m_EegDataInfo.NChan; ++jj) {
								try {
										// A failed read is reported and that channel slot keeps
										// its previous value.
										samples[jj] = m_EegDataInfo.ReadDataPoint();
								}
								catch(System.Exception e) {
									MessageBox.Show(e.Message, s_Caption);
								}
							}


							string [] formulaStringsOut = null;
							bool montageOK;
							while(true) {
								// The second argument asks for raw channels instead of the
								// montage; the filters are applied as data is filled.
								montageOK = m_EegDataInfo.ApplyMontage(samples, !bRemont, m_LoFilters, m_HiFilters, m_NotchFilters, ref data, ref formulaStringsOut);
								// If the montage cannot be applied, the loop warns once, switches
								// to raw channels and retries the same scan.
								if(!bRemont || montageOK)
									break;
								string message = "Cannot get montage information from EEG exam file.\nEEG data will be converted in non-ref montage.";
								MessageBox.Show(message, s_Caption);
								this.checkBoxRemontaged.Checked = false;
								bRemont = false;
							}

							// write header
							if(!bHeaderWritten) {
								bHeaderWritten = true;
								// Split output: each file's header is the label of its own
								// channel.
								if(nOutFiles > 1)
									for(int jj = 0; jj < nOutFiles; jj++) {
										string [] labels = (bRemont ? m_EegDataInfo.LabelsOut : m_EegDataInfo.Labels);
										byte [] headerBytes = ascii.GetBytes(labels[jj] + '\n');
										outStreams[jj].Write(headerBytes, 0, headerBytes.Length);
									}
								else {
									string headerTxt = "";
									string [] labelsOut = bRemont ? m_EegDataInfo.LabelsOut : m_EegDataInfo.Labels;
									foreach(string label in labelsOut)
										headerTxt += label + ",";
									byte [] headerBytes = ascii.GetBytes(headerTxt + '\n');
									outStreams[0].Write(headerBytes, 0, headerBytes.Length);
								}
							}

							// write data
							for(int jj = 0; jj < data.Length; jj++) {
								byte [] bytes = null;
								// One file maps every channel to file 0; split output maps channel
								// jj to file jj.
								int file = jj % nOutFiles;			// relies on equal channel counts in each header!
								// With three channels in one file a row reads "a,b,c" and a
								// newline; split files get one value per line.
								string ending = nOutFiles > 1 ? "\n" : jj == (data.Length - 1) ? "\n" : ",";
								// One or two decimals with an invariant point: 12.3456 becomes
								// "12.35" and -3 becomes "-3.0".
								string text = data[jj].ToString("####0.0#", System.Globalization.CultureInfo.InvariantCulture)+ending;
								bytes = ascii.GetBytes(text);

								try { outStreams[file].Write(bytes, 0, bytes.Length); }
								catch(Exception e) { MessageBox.Show("Error writing output file. Abnormal slice termination.\n\n" + e.Message, s_Caption); break; }
							}

							++discardedScans;
							// Records the position after this scan so the next pass over a growing
							// file resumes there.
							m_EegDataInfo.FileLength = m_EegDataInfo.GetDataOffset(fileLength, (scansToGo - 1) - ii);

							showProgressArgs.m_Visible = true;
							showProgressArgs.m_Togo = scansToGo;
							showProgressArgs.m_Done = ii;
							ShowProgress(paintProgressThread, showProgressArgs);

							if(showProgressArgs.m_Cancel)
								break;

							#endregion read and record data point
						}

						#endregion inner loop for all available data in current slice

						// Leaves on cancel, or when the file is not growing and the exam is either
						// not live or already has a next slice; otherwise polls again after 500
						// ms.
						if(showProgressArgs.m_Cancel || ((!m_EegDataInfo.IsLive() || m_EegDataInfo.HasMoreSlices()) && !m_EegDataInfo.IsGrowing()))
							break;

						Thread.Sleep(500);

					}	// inner loop for all available data in current slice

					m_EegDataInfo.DataReader.Close();
					dataStream.Close();

					// check for subsequent slice
					if(!showProgressArgs.m_Cancel) {
						// A true result moves FilePath to the next slice and restarts the outer
						// loop.
						if(m_EegDataInfo.SwitchToNextSlice())
							continue;
					}
				}

				// no slices appeared
				if(showProgressArgs.m_Cancel || (!m_EegDataInfo.IsLive() && !m_EegDataInfo.IsGrowing()))
					break;

				Thread.Sleep(500);


			}	// outer loop for all available slices

			#endregion outer loop for all available slices


			#region flush and close output stream and file, clear exit criteria flags
			// Closing the BufferedStream first flushes its buffered bytes into the FileStream.
			for(int ii = 0; ii < nOutFiles; ii++) {
				outStreams[ii].Close();
				outFiles[ii].Close();
			}

			// A hidden bar makes ShowProgress reset the button and state for the next run.
			showProgressArgs.m_Visible = false;
			showProgressArgs.m_Togo = 1;
			showProgressArgs.m_Done = 0;
			ShowProgress(paintProgressThread, showProgressArgs);
			#endregion flush and close output stream and file, clear exit criteria flags

		}


		private void EegToASCIIForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
			LinearGradientBrush brush = new LinearGradientBrush(
				ClientRectangle, System.Drawing.Color.Silver, System.Drawing.Color.Snow, LinearGradientMode.Vertical);
			// Bell-shaped blend that peaks near the bottom of the client area.
			brush.SetSigmaBellShape(0.95f, 0.9f);
			e.Graphics.FillRectangle(brush, e.ClipRectangle);
			brush.Dispose();
		}

		#region tool tips

			private void textBox_MouseHover(object sender, EventArgs e) {
				TextBox textBox = sender as TextBox;
				// Shows the whole path, which may be wider than the box.
				toolTip1.SetToolTip(textBox, textBox.Text);
			}

		#endregion tool tips

		private void EegToASCIIForm_Enter(object sender, System.EventArgs e) {
			// Forces an immediate full repaint so the gradient background is redrawn under the
			// child controls.
			this.Invalidate(true);
			this.Update();
		}

		private void EegToASCIIForm_Activated(object sender, EventArgs e) {
			this.Invalidate(true);
			this.Update();
		}

		private void progressBar_MouseHover(object sender, System.EventArgs e) {
			if(m_EegDataInfo == null)
				return;
			ProgressBar pb = sender as ProgressBar;
			toolTip1.SetToolTip(pb, "Slice #" + m_EegDataInfo.SliceIndex);
		}

		private void button_MouseHover(object sender, EventArgs e) {
			// The tooltip appears only after the exam reports errors.
			if(m_EegDataInfo != null && m_EegDataInfo.HasErrors()) {
				CustomButton btn = sender as CustomButton;
				toolTip1.SetToolTip(btn, "See log file for erros");
			}
		}

		private void EegToASCIIForm_Load(object sender, EventArgs e) {
			// Closes the form on the not-greeted and expired results; the other results leave it
			// open.
			TrialManager tm = new TrialManager(s_Caption, "SOFTWARE\\CLASSES\\CLSID\\{EB0A3C52-8483-4cc4-848D-65B22E840FFE}", 
				"SOFTWARE\\CLASSES\\CLSID\\{665DA1EF-8B5D-4517-8645-D6D2B4154BD6}", 37985d, 20);
			TrialManager.TrialStatus ts = tm.CheckTrialStatus();
			switch(ts) {
			case TrialManager.TrialStatus.NotGreeted: this.Close(); break;
			case TrialManager.TrialStatus.GreetedTrialStarted: break;
			case TrialManager.TrialStatus.GreetedTrialExpired: this.Close(); break;
			case TrialManager.TrialStatus.Registered: break;
			default: break;
			}
		}

	#endregion events


	#region support

		/// <summary>
		/// "00:01:30" gives 90 s, and at 256 Hz that is 23040 scans; text without a colon is read
		/// as seconds, as in "528.625".
		/// </summary>
		private long GetStartScan() {
			if(m_EegDataInfo == null)
				return 0;
			string sscan = textBoxStartTime.Text;
			double secStart = 0;
			int pos = sscan.IndexOf(':');
			if(pos != -1) {
				TimeSpan ss = TimeSpan.FromSeconds(0);
				try { ss = TimeSpan.Parse(sscan); }
				catch { }
				secStart = ss.TotalSeconds;
			}
			else {
				try { secStart = double.Parse(sscan); }
				catch { }
			}
			double smpRate = m_EegDataInfo.Rate;

			// Fractional scans are truncated; unparsable text or a missing exam gives 0.
			return (long)(secStart * smpRate);
		}


		void UpdateInfoPanelFile() {
			// Invoke is synchronous, so the worker waits until the status bar is updated.
			if(InvokeRequired) {
				UpdateInfoPanelFileHandler handler;
				handler = new UpdateInfoPanelFileHandler(UpdateInfoPanelFile);
				this.Invoke(handler);
			}
			else {
				statusBar.Text = "Converting: " + m_EegDataInfo.FilePath;
			}
		}

		/// <summary>
		/// Runs on the UI thread through a synchronous Invoke, so m_Cancel is set before the worker
		/// reads it.
		/// </summary>
		void ShowProgress(object sender, ShowProgressArgs e) {
			if(InvokeRequired) {
				ShowProgressHandler handler;
				handler = new ShowProgressHandler(ShowProgress);
				this.Invoke(handler, new object [] { sender, e });
			}
			else {
				progressBar.Visible = e.m_Visible;
				// Maximum is set before Value so Value stays within range.
				progressBar.Maximum = (int)e.m_Togo;
				progressBar.Value = (int)e.m_Done;

				EegDataInfo dataInfo = e.m_EegDataInfo;

				e.m_Cancel = m_ConversionState == ConversionState.Canceled;

				// End of data needs the bar full and an exam that is neither live nor growing.
				bool bEof = (e.m_Done == e.m_Togo && dataInfo != null && !dataInfo.IsLive() && !(dataInfo.IsGrowing()));
				// Cancel, end of data or a hidden bar ends the run: state back to Pending and the
				// button restored.
				if(e.m_Cancel || bEof || !progressBar.Visible) {
					m_ConversionState = ConversionState.Pending;
					buttonConvert.Text = "Convert";
					buttonConvert.Enabled = true;
					statusBar.Text = "";
				}
			}

		}

		/// <summary>
		/// Reads a filter box on the UI thread; any other name returns "", which callers treat as
		/// off.
		/// </summary>
		string GetFilterFreqStr(string fltr) {
			if(InvokeRequired) {
				GetFilterFreqStrHandler handler = new GetFilterFreqStrHandler(GetFilterFreqStr);
				return (string)this.Invoke(handler, new object[] { fltr });
			}
			else {
				switch(fltr) {
					case "Lo":
						return comboBoxLoFilter  .Text;
					case "Hi":
						return comboBoxHiFilter  .Text;
					case "Notch":
						return comboBoxNotchFilter.Text;
				}
				return "";
			}
		}		

		/// <summary>
		/// Unchecks the remontage box on the UI thread.
		/// </summary>
		void UpdateCheckBox(bool checkd) {
			if(InvokeRequired) {
				UpdateCheckBoxHandler handler = new UpdateCheckBoxHandler(UpdateCheckBox);
				this.Invoke(handler, new object[] { checkd });
			}
			else {
				checkBoxRemontaged.Checked = false;
			}
		}


	#endregion support
	}
}
