// One short example of the library: converts an exam to one CSV through DataReader and DataWriter,
// printing the events and time breaks that the reader posts.
// Usage: mono EegToASCIIExample.exe EXAM.eeg OUTPUT.csv [LO HI NOTCH]
using System;
using System.Collections;
using EegToASCII;

namespace EegToASCIIExample
{
	public class Program : IDataSourceEventsConsumer
	{
		public void EventsChanged(ArrayList events)
		{
			foreach (DataEvent ev in events)
			{
				Console.WriteLine(ev.type + " at " + ev.DateTime + ": " + ev.text);
			}
		}

		public void TimeBreaksChanged(ArrayList timeBreaks)
		{
			foreach (TimeBreak timeBreak in timeBreaks)
			{
				Console.WriteLine(timeBreak.CreateEvent().text);
			}
		}

		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: EegToASCIIExample EXAM.eeg OUTPUT.csv [LO HI NOTCH]");
				return 2;
			}
			DataReader reader = new DataReader("example");
			reader.AddDataSourceEventsConsumer(new Program());
			if (reader.Open(args[0], true, 0) == null)
			{
				Console.WriteLine(reader.ErrorMessage);
				return 1;
			}
			reader.SetupFilters(args.Length > 2 ? args[2] : "off", args.Length > 3 ? args[3] : "off", args.Length > 4 ? args[4] : "off");

			DataWriter writer = new DataWriter();
			IDataSupplier supplier = reader;
			ArrayList timeBreaks;
			int epochs = 0;
			for (double[] data = supplier.GetNextData(out timeBreaks); data != null; data = supplier.GetNextData(out timeBreaks))
			{
				if (epochs++ == 0 && !writer.Open(args[1], (uint)(data.Length / reader.ScansPerEpoch), false))
				{
					Console.WriteLine("Output file exists: " + args[1]);
					reader.Close();
					return 1;
				}
				writer.WriteEpochASCII(data);
			}
			if (epochs > 0) writer.Close();
			reader.Close();
			Console.WriteLine(epochs + " epochs written to " + args[1]);
			return 0;
		}
	}
}
