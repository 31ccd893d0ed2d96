using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EegToASCII.Tests
{
	// Makes the exams that the tests read, in the layout that the README documents, in a temporary folder.
	public static class Exam
	{
		/// <summary>
		/// Each call makes a new folder under a Guid name, so no two tests share files.
		/// </summary>
		public static string Folder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "eegtest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// NAME.bni with the header lines after Rate and BeginDateTime, NAME.eeg with the samples; returns NAME.eeg
		public static string Make(string dir, string name, string header, short[] samples)
		{
			// Rate 4 and the start come first. A header that names Rate again wins, since
			// ReadHeader keeps a key's last value.
			File.WriteAllText(Path.Combine(dir, name + ".bni"), "Rate = 4\nBeginDateTime = 2020-01-01 10:00:00\n" + header);
			string path = Path.Combine(dir, name + ".eeg");
			Append(path, samples);
			return path;
		}

		public static void Append(string path, short[] samples)
		{
			// FileMode.Append creates the file or adds to its end, which is how a live exam grows.
			using (BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Append)))
			{
				foreach (short sample in samples) writer.Write(sample);
			}
		}

		// scan after scan, channel c of scan i being 100 * c + first + i
		public static short[] Ramp(int nchan, int scans, int first)
		{
			short[] samples = new short[nchan * scans];
			// For example, nchan 2, scans 3, first 0 gives 0, 100, 1, 101, 2, 102.
			for (int i = 0; i < samples.Length; i++) samples[i] = (short)(100 * (i % nchan) + first + i / nchan);
			return samples;
		}

		public static object Get(object owner, string name)
		{
			// Only non-public instance fields are found. A wrong name gives null and so a
			// NullReferenceException.
			return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		public static object Call(object owner, string name, params object[] args)
		{
			return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
		}
	}

	// Runs what comes before Dispose under a locale whose decimal separator is a comma, on this thread and on new ones.
	public class CommaLocale : IDisposable
	{
		/// <summary>
		/// The culture is taken when the object is made, before the constructor changes it.
		/// </summary>
		private CultureInfo m_Before = CultureInfo.CurrentCulture;

		public CommaLocale()
		{
			// The default culture for new threads is process-wide; the assembly runs its tests one
			// at a time, so no other test sees it.
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		}

		public void Dispose()
		{
			// The default for new threads goes back to none, not to whatever it was before.
			CultureInfo.DefaultThreadCurrentCulture = null;
			CultureInfo.CurrentCulture = m_Before;
		}
	}

	// Answers the modal dialogs opened on this thread as their user would: a message box is noted in
	// Messages and answered with Answer (or its one button); a file dialog is given FileName and accepted.
	public class Dialogs : IDisposable
	{
		public string Messages = "";
		public string Answer = "Yes";
		public string FileName;
		/// <summary>
		/// A Windows Forms timer ticks on this thread's message loop, which a modal dialog keeps
		/// running, so it can answer that dialog.
		/// </summary>
		private Timer m_Timer = new Timer();

		public Dialogs()
		{
			m_Timer.Interval = 50;
			m_Timer.Tick += new EventHandler(this.Tick);
			m_Timer.Start();
		}

		private void Tick(object sender, EventArgs e)
		{
			foreach (Form dialog in Application.OpenForms)
			{
				if (!dialog.Modal) continue;
				// Each message ends with a bar, so a test can compare the whole sequence at once.
				if (dialog.GetType().Name == "MessageBoxForm") this.Messages += Exam.Get(dialog, "msgbox_text") + "|";
				else if (FileName != null) ((ComboBox)dialog.Controls[7]).Text = FileName;	// Mono's file dialog: its file name box
				foreach (Control button in dialog.Controls)
				{
					// One button is clicked per tick, so dialogs stacked on each other are
					// answered one by one.
					if (button is Button && (button.Text == Answer || button.Text == "OK" || button.Text == "Open" || button.Text == "Save"))
					{
						((Button)button).PerformClick();
						return;
					}
				}
			}
		}

		public void Dispose()
		{
			m_Timer.Dispose();
		}
	}
}
