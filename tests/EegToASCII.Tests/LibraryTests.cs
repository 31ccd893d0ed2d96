/*
 * Tests drive DataReader and DataWriter against small exams built on disk by the Exam helpers. The
 * test class registers itself as the reader's events consumer, so anything the reader posts during
 * Open collects in the two lists below. Epochs are pulled by calling GetNextData until it returns
 * null. The assertions cover montage and raw reading, events and time breaks, filter setup under a
 * comma-decimal locale, and CSV output.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace EegToASCII.Tests
{
	// DataReader and DataWriter, joined as a caller of the library joins them.
	public class LibraryTests : IDataSourceEventsConsumer
	{
		/// <summary>
		/// Only the callbacks fill these lists; xUnit builds a fresh instance for each test, so
		/// they start empty each time.
		/// </summary>
		private ArrayList m_Events = new ArrayList();
		private ArrayList m_TimeBreaks = new ArrayList();

		public void EventsChanged(ArrayList events)
		{
			m_Events.AddRange(events);
		}

		public void TimeBreaksChanged(ArrayList timeBreaks)
		{
			m_TimeBreaks.AddRange(timeBreaks);
		}

		private static ArrayList ReadAll(DataReader reader, ArrayList timeBreaks)
		{
			ArrayList epochs = new ArrayList();
			ArrayList epochBreaks;
			// Stores a copy of each epoch, and stores that epoch's time breaks at the same index
			// in timeBreaks, null when it has none.
			for (double[] data = ((IDataSupplier)reader).GetNextData(out epochBreaks); data != null; data = ((IDataSupplier)reader).GetNextData(out epochBreaks))
			{
				epochs.Add(data.Clone());
				timeBreaks.Add(epochBreaks);
			}
			return epochs;
		}

		[Fact]
		public void ReaderReadsEveryEpochWithItsTimeBreaksAndPostsSeizures()
		{
			string dir = Exam.Folder();
			string path = Exam.Make(dir, "exam", "Labels = A, B, C, D\nMontage = A-B, D-C", Exam.Ramp(4, 12, 0));
			DateTime start = new DateTime(2020, 1, 1, 10, 0, 0);
			DataEvents events = new DataEvents();
			// Of these entries only the Seizure event is expected to reach EventsChanged, and the
			// time break arrives through TimeBreaksChanged.
			events.AddEvent(new DataEvent(start.AddSeconds(1), "Seizure", null, "EEG", "Seizure onset"));
			events.AddEvent(new DataEvent(start.AddSeconds(1), "Note", null, "EEG", "note"));
			events.AddEvent(new DataEvent(start.AddSeconds(2), "Note"));
			events.AddEvent(new TimeBreak(null, start.AddSeconds(7), 5).CreateEvent());
			using (FileStream xml = File.Create(Path.Combine(dir, "exam.xml")))
			{
				new XmlSerializer(typeof(DataEvents)).Serialize(xml, events);
			}

			DataReader reader = new DataReader("exam");
			reader.AddDataSourceEventsConsumer(this);
			// Passing true applies the montage, so epoch 2 holds 8 values here against 16 when
			// reopened with false below: two derived channels instead of four labels.
			Assert.NotNull(reader.Open(path, true, 0));
			Assert.Equal("Seizure onset", ((DataEvent)m_Events[0]).text);
			Assert.Single(m_Events);
			Assert.Equal(5.0, ((TimeBreak)m_TimeBreaks[0]).GapSeconds);
			ArrayList timeBreaks = new ArrayList();
			ArrayList epochs = ReadAll(reader, timeBreaks);
			Assert.Equal(3, epochs.Count);
			Assert.Equal(new double[] { -100, 100, -100, 100, -100, 100, -100, 100 }, (double[])epochs[2]);
			Assert.Null(timeBreaks[1]);
			Assert.Equal(start.AddSeconds(7), ((TimeBreak)((ArrayList)timeBreaks[2])[0]).DateTime);
			Assert.False(reader.Live);
			long position, length;
			reader.GetPositionAndSize(out position, out length);
			// After the last epoch, position equals length, since the whole file has been
			// consumed.
			Assert.Equal(96, position);
			Assert.Equal(96, length);

			Assert.NotNull(reader.Open(path, false, 0));
			epochs = ReadAll(reader, timeBreaks);
			double[] raw = (double[])epochs[2];
			Assert.Equal(16, raw.Length);
			Assert.Equal(8.0, raw[0]);
			Assert.Equal(311.0, raw[15]);
			reader.Close();
			Assert.False(reader.Opened);
		}

		[Fact]
		public void ReaderRefusesAnExamItCannotRead()
		{
			string dir = Exam.Folder();
			string noLabels = Exam.Make(dir, "exam", "", Exam.Ramp(1, 4, 0));
			DataReader reader = new DataReader();
			// Both a missing file and an exam with an empty header make Open return null.
			Assert.Null(reader.Open(Path.Combine(dir, "none.eeg"), false, 0));
			Assert.Contains("none.eeg'\nis not of supported format.", reader.ErrorMessage);
			Assert.Null(reader.Open(noLabels, false, 0));
		}

		[Fact]
		public void ReaderFallsBackToRawChannelsAndFiltersThem()
		{
			// Two channels at rate 256 give a 512-value epoch, every value 1000.
			short[] samples = new short[2 * 512];
			for (int i = 0; i < samples.Length; i++) samples[i] = 1000;
			DataReader reader = new DataReader();
			reader.Open(Exam.Make(Exam.Folder(), "exam", "Rate = 256\nLabels = A, B", samples), true, 0);
			// With filtering off, values pass through unchanged.
			reader.SetupFilters("off", "", "off");
			ArrayList timeBreaks;
			double[] data = ((IDataSupplier)reader).GetNextData(out timeBreaks);
			Assert.Equal(512, data.Length);
			Assert.Equal(1000.0, data[511]);
			// "3.0" must still parse under a comma locale; the resulting filter drives the
			// constant 1000 level close to zero by the end of the epoch.
			using (new CommaLocale())
				reader.SetupFilters("3.0", "off", "none");
			data = ((IDataSupplier)reader).GetNextData(out timeBreaks);
			Assert.InRange(data[0], 900, 1000);
			Assert.InRange(data[511], -1, 1);
			reader.Close();
		}

		[Fact]
		public void WriterWritesOneCsvOrAFileAChannelAndRefusesExistingOutput()
		{
			string dir = Exam.Folder();
			DataWriter writer = new DataWriter();
			Assert.True(writer.Open(Path.Combine(dir, "one.csv"), 2, false));
			using (new CommaLocale())
				writer.WriteEpochASCII(new double[] { 1, 2, 3.5, -4 });
			writer.Close();
			// Two values per line, one line per sample row, with a dot decimal point even under
			// the comma locale.
			Assert.Equal("1.0,2.0\n3.5,-4.0\n", File.ReadAllText(Path.Combine(dir, "one.csv")));
			// Passing true writes each channel to its own file, named with the channel index
			// placed before the extension.
			Assert.True(writer.Open(Path.Combine(dir, "split.csv"), 2, true));
			writer.WriteEpochASCII(new double[] { 1, 2, 3.5, -4 });
			writer.Close();
			Assert.Equal("1.0\n3.5\n", File.ReadAllText(Path.Combine(dir, "split0.csv")));
			Assert.Equal("2.0\n-4.0\n", File.ReadAllText(Path.Combine(dir, "split1.csv")));
			// Open refuses a path that already exists.
			Assert.False(new DataWriter().Open(Path.Combine(dir, "one.csv"), 2, false));
		}
	}
}
