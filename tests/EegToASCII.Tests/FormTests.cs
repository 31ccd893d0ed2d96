/*
 * Drives EegToASCIIForm end to end, as its user would. Controls are fetched from the form's
 * private fields through Exam.Get, paths and options are typed into them, and buttons are clicked
 * with PerformClick. The message loop is then pumped until the button reads Convert again. A
 * Dialogs instance must be alive around each window, because it answers the trial greeting,
 * message boxes and file dialogs that would otherwise block the test. Exams come from Exam.Make at
 * 4 scans a second with ramp samples, so each expected CSV line can be worked out by hand, and
 * tests that touch the trial save the stored start and put it back afterwards.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EegToASCII.Tests
{
	// The program's jobs, driven through EegToASCIIForm's own controls and handlers.
	public class FormTests
	{
		/// <summary>
		/// The HKEY_CURRENT_USER key under which the trial start is kept; the tests set or remove
		/// its TrialStart value to put the window into each trial state.
		/// </summary>
		private const string TrialKey = "SOFTWARE\\CLASSES\\CLSID\\{EB0A3C52-8483-4cc4-848D-65B22E840FFE}";

		// opens the window as its user does: a trial greeting, where there is one, is answered by the dialogs
		private static EegToASCIIForm Open()
		{
			EegToASCIIForm form = new EegToASCIIForm();
			form.Show();
			// Lets the new window handle its pending messages, including any greeting, before the
			// test reads its controls.
			Application.DoEvents();
			return form;
		}

		private static Control Get(EegToASCIIForm form, string name)
		{
			return (Control)Exam.Get(form, name);
		}

		private static void WaitFor(EegToASCIIForm form, string control, string text)
		{
			// Gives up after 3000 pumps of about 10 ms each, roughly 30 seconds, so a stuck
			// conversion shows up as a failed assert instead of a hang.
			for (int i = 0; i < 3000 && !Get(form, control).Text.StartsWith(text); i++) Pump(1);
		}

		private static void Pump(int times)
		{
			for (int i = 0; i < times; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		// fills the paths and clicks Convert, as the user does; returns once the button reads Convert again
		private static void Convert(EegToASCIIForm form, string input, string output)
		{
			Get(form, "textBoxInputFilePath").Text = input;
			Get(form, "textBoxOutputFilePath").Text = output;
			((Button)Get(form, "buttonConvert")).PerformClick();
			WaitFor(form, "buttonConvert", "Convert");
		}

		private static EegToASCIIForm ConvertOnce(string input, string output, bool split, bool remontaged)
		{
			EegToASCIIForm form = Open();
			((CheckBox)Get(form, "checkBoxSplitChannels")).Checked = split;
			((CheckBox)Get(form, "checkBoxRemontaged")).Checked = remontaged;
			Convert(form, input, output);
			// The closed form is still returned, because some tests check its controls afterwards.
			form.Close();
			return form;
		}

		// stores the trial start, or removes it where start is null; returns what was stored before
		private static string SetTrialStart(string start)
		{
			// CreateSubKey makes sure the key exists before it is read; with a null start the
			// whole key tree is deleted afterwards, so the next start finds no trial at all.
			RegistryKey key = Registry.CurrentUser.CreateSubKey(TrialKey);
			string before = key.GetValue("TrialStart") as string;
			if (start != null) key.SetValue("TrialStart", start);
			key.Close();
			if (start == null) Registry.CurrentUser.DeleteSubKeyTree(TrialKey);
			return before;
		}

		[Fact]
		public void StartGreetsOnceThenOpensWithinTheTrial()
		{
			// Removing the start makes the next window greet; the start saved here is restored at
			// the end, and a null one removes the key again.
			string before = SetTrialStart(null);
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = Open();
				Assert.Contains("20-day trial", dialogs.Messages);
				Assert.True(form.Visible);
				Assert.Equal("Browse...", Get(form, "buttonBrowseInput").Text);
				Assert.NotNull(form.Icon);
				form.Close();
				dialogs.Messages = "";
				// The trial now has a stored start, so a second window is expected to open with no
				// greeting.
				form = Open();
				Assert.Equal("", dialogs.Messages);
				Assert.True(form.Visible);
				form.Close();
			}
			SetTrialStart(before);
		}

		[Fact]
		public void DeclinedOrExpiredTrialClosesTheWindow()
		{
			string before = SetTrialStart(null);
			using (Dialogs dialogs = new Dialogs())
			{
				// Declining the greeting is expected to leave the window hidden and to store no
				// key.
				dialogs.Answer = "No";
				Assert.False(Open().Visible);
				Assert.Null(Registry.CurrentUser.OpenSubKey(TrialKey));
				// A trial started 20 days ago has run out under the 20-day limit, and the window
				// is expected to stay hidden without showing any message.
				SetTrialStart(DateTime.Today.AddDays(-20).ToString("yyyy-MM-dd"));
				dialogs.Messages = "";
				Assert.False(Open().Visible);
				Assert.Equal("", dialogs.Messages);
			}
			SetTrialStart(before);
		}

		[Fact]
		public void BrowseFillsThePathsFromTheDialogs()
		{
			string dir = Exam.Folder();
			string input = Exam.Make(dir, "exam", "Labels = A", Exam.Ramp(1, 4, 0));
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = Open();
				// FileName is set before each click, because Dialogs types it into the file dialog
				// that the click opens.
				dialogs.FileName = input;
				((Button)Get(form, "buttonBrowseInput")).PerformClick();
				Assert.Equal(input, Get(form, "textBoxInputFilePath").Text);
				dialogs.FileName = Path.Combine(dir, "out.csv");
				((Button)Get(form, "buttonBrowseOutput")).PerformClick();
				Assert.Equal(dialogs.FileName, Get(form, "textBoxOutputFilePath").Text);
				form.Close();
			}
		}

		[Fact]
		public void ConvertsToOneCsvHeadedByTheLabels()
		{
			string dir = Exam.Folder();
			string input = Exam.Make(dir, "exam", "Labels = A, B", Exam.Ramp(2, 3, 0));
			using (Dialogs dialogs = new Dialogs())
			using (new CommaLocale())
			{
				ConvertOnce(input, Path.Combine(dir, "out.csv"), false, false);
			}
			// Ramp(2, 3, 0) gives channel A the values 0, 1, 2 and channel B 100, 101, 102. The
			// header ends in a comma, and values keep a dot even under the comma locale.
			Assert.Equal(new string[] { "A,B,", "0.0,100.0", "1.0,101.0", "2.0,102.0" }, File.ReadAllLines(Path.Combine(dir, "out.csv")));
		}

		[Fact]
		public void SplitsToAFileAChannel()
		{
			string dir = Exam.Folder();
			string input = Exam.Make(dir, "exam", "Labels = A, B", Exam.Ramp(2, 2, 0));
			using (Dialogs dialogs = new Dialogs())
			{
				ConvertOnce(input, Path.Combine(dir, "out.csv"), true, false);
			}
			// Each channel goes to the output name with the channel's index appended, and its
			// header has no trailing comma.
			Assert.Equal(new string[] { "A", "0.0", "1.0" }, File.ReadAllLines(Path.Combine(dir, "out0.csv")));
			Assert.Equal(new string[] { "B", "100.0", "101.0" }, File.ReadAllLines(Path.Combine(dir, "out1.csv")));
		}

		[Fact]
		public void SavesRemontagedDataOrFallsBackToRawChannels()
		{
			string dir = Exam.Folder();
			// In each scan the ramp has A = i, B = 100 + i and C = 200 + i, so A-B is always -100
			// and C-A is always 200.
			string montaged = Exam.Make(dir, "montaged", "Labels = A, B, C\nMontage = A-B, C-A", Exam.Ramp(3, 2, 0));
			string plain = Exam.Make(dir, "plain", "Labels = A, B", Exam.Ramp(2, 1, 0));
			using (Dialogs dialogs = new Dialogs())
			{
				ConvertOnce(montaged, Path.Combine(dir, "montaged.csv"), false, true);
				EegToASCIIForm form = ConvertOnce(plain, Path.Combine(dir, "plain.csv"), false, true);
				// With no Montage in its header, the plain exam is expected to clear the
				// remontaged box and write its raw channels.
				Assert.False(((CheckBox)Get(form, "checkBoxRemontaged")).Checked);
			}
			Assert.Equal(new string[] { "A-B,C-A,", "-100.0,200.0", "-100.0,200.0" }, File.ReadAllLines(Path.Combine(dir, "montaged.csv")));
			Assert.Equal(new string[] { "A,B,", "0.0,100.0" }, File.ReadAllLines(Path.Combine(dir, "plain.csv")));
		}

		[Fact]
		public void StartsTheConversionAtTheGivenTime()
		{
			string dir = Exam.Folder();
			// The twelve scans at 4 a second hold the values 0 to 11, so a start of 00:00:02 is
			// scan 8, and 1.5 seconds is scan 6.
			string input = Exam.Make(dir, "exam", "Labels = A", Exam.Ramp(1, 12, 0));
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = Open();
				((CheckBox)Get(form, "checkBoxSplitChannels")).Checked = false;
				Get(form, "textBoxStartTime").Text = "00:00:02";
				Convert(form, input, Path.Combine(dir, "time.csv"));
				Get(form, "textBoxStartTime").Text = "1.5";
				Convert(form, input, Path.Combine(dir, "seconds.csv"));
				form.Close();
			}
			Assert.Equal(new string[] { "A,", "8.0", "9.0", "10.0", "11.0" }, File.ReadAllLines(Path.Combine(dir, "time.csv")));
			Assert.Equal("6.0", File.ReadAllLines(Path.Combine(dir, "seconds.csv"))[1]);
		}

		[Fact]
		public void FiltersFromTheComboBoxes()
		{
			string dir = Exam.Folder();
			// Three channels over 768 scans: a constant 1000, a 50 Hz sine of amplitude 1000, and
			// a step from 0 to 1000 at scan 512.
			short[] samples = new short[3 * 768];
			for (int i = 0; i < 768; i++)
			{
				samples[3 * i] = 1000;
				samples[3 * i + 1] = (short)Math.Round(1000 * Math.Sin(2 * Math.PI * 50 * i / 256));
				samples[3 * i + 2] = (short)(i < 512 ? 0 : 1000);
			}
			// Make writes Rate = 4 first, and this later Rate line is expected to replace it,
			// giving 256 scans a second.
			string input = Exam.Make(dir, "exam", "Rate = 256\nLabels = Offset, Mains, Step", samples);
			using (Dialogs dialogs = new Dialogs())
			using (new CommaLocale())
			{
				EegToASCIIForm form = Open();
				((CheckBox)Get(form, "checkBoxSplitChannels")).Checked = false;
				Get(form, "comboBoxLoFilter").Text = "3.0";
				Get(form, "comboBoxHiFilter").Text = "80";
				Get(form, "comboBoxNotchFilter").Text = "50";
				Convert(form, input, Path.Combine(dir, "out.csv"));
				form.Close();
			}
			string[] lines = File.ReadAllLines(Path.Combine(dir, "out.csv"));
			double mains = 0;
			// Line i holds scan i - 1, so these lines cover the second second, scans 256 to 511,
			// after the filters have settled.
			for (int i = 257; i <= 512; i++) mains = Math.Max(mains, Math.Abs(double.Parse(lines[i].Split(',')[1], CultureInfo.InvariantCulture)));
			// The 3 Hz low cut is expected to have removed the constant offset almost fully within
			// two seconds.
			Assert.InRange(double.Parse(lines[512].Split(',')[0], CultureInfo.InvariantCulture), -1, 1);
			Assert.InRange(mains, 0, 10);
			// The first scan after the step is expected to pass only partly through the filters,
			// at between 300 and 600.
			Assert.InRange(double.Parse(lines[513].Split(',')[2], CultureInfo.InvariantCulture), 300, 600);
		}

		[Fact]
		public void RefusesEmptyPathsUnsupportedInputAndExistingOutput()
		{
			string dir = Exam.Folder();
			string input = Exam.Make(dir, "exam", "Labels = A", Exam.Ramp(1, 2, 0));
			string existing = Path.Combine(dir, "out.csv");
			File.WriteAllText(existing, "kept");
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = Open();
				((CheckBox)Get(form, "checkBoxSplitChannels")).Checked = false;
				Convert(form, "", "");
				// DoConversion is called through reflection so that its refusals can be checked
				// without going through the button.
				Exam.Call(form, "DoConversion", dir + "/missing.eeg", dir + "/new.csv", false);
				Exam.Call(form, "DoConversion", input, existing, false);
				// The three refusals come in the order the calls were made, each as one message
				// box.
				Assert.Equal("Please, enter file paths first|Unsupported EEG file format|Output files exist. Please, choose another one.|", dialogs.Messages);
				Assert.Equal("Convert", Get(form, "buttonConvert").Text);
				// An output inside a folder that does not exist is expected to be reported with
				// its path, and to leave the button ready again.
				Convert(form, input, dir + "/none/out.csv");
				Assert.Contains("none/out.csv", dialogs.Messages);
				Assert.Equal("Convert", Get(form, "buttonConvert").Text);
				form.Close();
			}
			// The refusals must leave the existing output untouched and create no new one.
			Assert.Equal("kept", File.ReadAllText(existing));
			Assert.False(File.Exists(dir + "/new.csv"));
		}

		// a live recording that nothing adds to, being converted until the user stops it
		private static EegToASCIIForm StartLive(string dir, string header)
		{
			// Live = 1 with nothing appended keeps the conversion waiting for data, so it runs
			// until the test stops it.
			string input = Exam.Make(dir, "live", "Labels = A\nLive = 1\n" + header, Exam.Ramp(1, 4, 0));
			EegToASCIIForm form = Open();
			Get(form, "textBoxInputFilePath").Text = input;
			Get(form, "textBoxOutputFilePath").Text = Path.Combine(dir, "out.csv");
			((Button)Get(form, "buttonConvert")).PerformClick();
			WaitFor(form, "statusBar", "Converting: ");
			// Gives the conversion about half a second to write the four scans that already exist.
			Pump(50);
			return form;
		}

		[Fact]
		public void CancelAndCloseStopAConversion()
		{
			string dir = Exam.Folder();
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = StartLive(dir, "");
				Assert.Equal("Cancel", Get(form, "buttonConvert").Text);
				((Button)Get(form, "buttonConvert")).PerformClick();
				WaitFor(form, "buttonConvert", "Convert");
				// Cancelling is expected to keep what was written so far: the four ramp values 0
				// to 3.
				Assert.Equal(new string[] { "A,", "0.0", "1.0", "2.0", "3.0" }, File.ReadAllLines(Path.Combine(dir, "out.csv")));
				Get(form, "textBoxOutputFilePath").Text = Path.Combine(dir, "again.csv");
				((Button)Get(form, "buttonConvert")).PerformClick();
				WaitFor(form, "statusBar", "Converting: ");
				((Button)Get(form, "buttonClose")).PerformClick();
				Assert.True(form.IsDisposed);
			}
		}

		// goes on recording the live exam of FollowsSlices...: a second, a new slice, then the end
		private static void Record(object dir)
		{
			Thread.Sleep(1000);
			// Each append is one second apart: scans 2 and 3 go to the first slice, then 4 and 5
			// to a new slice exam_1.eeg.
			Exam.Append(Path.Combine((string)dir, "exam.eeg"), Exam.Ramp(1, 2, 2));
			Thread.Sleep(1000);
			Exam.Append(Path.Combine((string)dir, "exam_1.eeg"), Exam.Ramp(1, 2, 4));
			Thread.Sleep(1000);
			// Rewriting the header with Live = 0 ends the recording.
			File.WriteAllText(Path.Combine((string)dir, "exam.bni"), "Rate = 4\nLabels = A\nLive = 0");
		}

		[Fact]
		public void FollowsSlicesAndALiveRecordingUntilItEnds()
		{
			string dir = Exam.Folder();
			string input = Exam.Make(dir, "exam", "Labels = A\nLive = 1", Exam.Ramp(1, 2, 0));
			Thread recorder = new Thread(new ParameterizedThreadStart(Record));
			recorder.Start(dir);
			using (Dialogs dialogs = new Dialogs())
			{
				EegToASCIIForm form = Open();
				// Called directly, DoConversion is expected to return only after the recording
				// ends, so the recorder thread has finished by the time the next checks run.
				Exam.Call(form, "DoConversion", input, Path.Combine(dir, "out.csv"), false);
				form.Close();
			}
			Assert.False(recorder.IsAlive);
			// All six scans from both slices are expected in order in the one CSV.
			Assert.Equal(new string[] { "A,", "0.0", "1.0", "2.0", "3.0", "4.0", "5.0" }, File.ReadAllLines(Path.Combine(dir, "out.csv")));
		}

		[Fact]
		public void ShowsStatusProgressToolTipsAndItsBackground()
		{
			string dir = Exam.Folder();
			using (Dialogs dialogs = new Dialogs())
			{
				// The extra header line is not of the form key = value, which is expected to flag
				// errors and give the Convert button its log tooltip.
				EegToASCIIForm form = StartLive(dir, "not a header line");
				ToolTip toolTip = (ToolTip)Exam.Get(form, "toolTip1");
				Assert.Equal("Converting: " + Path.Combine(dir, "live.eeg"), Get(form, "statusBar").Text);
				Assert.True(Get(form, "progressBar").Visible);
				foreach (string name in new string[] { "progressBar", "buttonConvert", "textBoxOutputFilePath" })
					Exam.Call(Get(form, name), "OnMouseHover", EventArgs.Empty);
				Assert.Equal("Slice #0", toolTip.GetToolTip(Get(form, "progressBar")));
				Assert.Equal("See log file for erros", toolTip.GetToolTip(Get(form, "buttonConvert")));
				Assert.Equal(Path.Combine(dir, "out.csv"), toolTip.GetToolTip(Get(form, "textBoxOutputFilePath")));
				((Button)Get(form, "buttonConvert")).PerformClick();
				WaitFor(form, "buttonConvert", "Convert");
				Pump(50);
				// Once cancelled, the status text is expected to be cleared and the progress bar
				// hidden.
				Assert.Equal("", Get(form, "statusBar").Text);
				Assert.False(Get(form, "progressBar").Visible);
				Bitmap picture = new Bitmap(form.Width, form.Height);
				form.DrawToBitmap(picture, new Rectangle(0, 0, form.Width, form.Height));
				// A pixel near the top is expected to differ from one at the centre, showing a
				// background that is not one flat colour.
				Assert.NotEqual(picture.GetPixel(form.Width / 2, 5), picture.GetPixel(form.Width / 2, form.Height / 2));
				form.Close();
			}
		}
	}
}
