/*
 * Reads an EEG exam file epoch by epoch and hands the samples out as doubles, with channels
 * interleaved within each scan. Open loads the file description, sizes the buffers, resets the
 * clock and events, imports seizure events and time breaks, and opens the data stream.
 * SetupFilters may then install per-channel filters. After that, GetNextData reads an epoch,
 * advances the clock by one epoch and reports the breaks crossed. Consumers registered through
 * AddDataSourceEventsConsumer receive the event and time-break notifications.
 */
using System;
using System.IO;
using System.Collections;
using EegAnalyzersB;

namespace EegToASCII
{
	/// <summary>
	/// Summary description for DataReader.
	/// </summary>
	public class DataReader : IDataSource, IDataSupplier
	{

		public event EventsChangedHandler OnEventsChanged;
		public event TimeBreaksChangedHandler OnTimeBreaksChanged;
		// The calling program can add IDataSourceEventsConsumers via the AddDataSourceEventsConsumer method
		// The DataReader will post its events via the EventsChanged and TimeBreaksChanged methods.

		public string Name { get{return m_Name;} set{m_Name = value;} }
		public string FilePath { get{return m_FilePath;} }
		public string ErrorMessage { get{return m_ErrorMessage;} }
		public int NumberOfChannels { get{return (int)m_EegDataInfo.NChan;} }
		public bool Opened { get{return m_dataFileStream != null;} }
		public EegDataInfo EegDataInfo { get{return this.m_EegDataInfo;} }
		

		public DataReader() 
		{
			m_Clock = new DataClock();
		}

		public DataReader(string name)
		{
			m_Name = name;
			m_Clock = new DataClock();
		}

		public DataReader(string name, double buffLenInSec)
		{
			m_BufferLengthInSeconds = buffLenInSec;
			m_Name = name;
			m_Clock = new DataClock();
		}

		public EegDataInfo Open(string filePath, bool bRemontaged, ulong currentExamScan)
		{
			bool succeeded = false;

			this.m_FilePath = filePath;
			this.m_Remontaged = bRemontaged;

			// Order matters: ReadInfo reads m_FilePath, set just above, and InitializeFromInfo
			// needs the info it loads. Open returns null on failure, with ErrorMessage set only
			// when the info could not be read.
			succeeded = this.ReadInfo(this.m_FilePath);
			if (!succeeded) return null;
			if (this.m_EegDataInfo.NChanRemontaged == 0) this.m_Remontaged = false;

			this.InitializeFromInfo();
		
		
			succeeded = this.ReadEvents(this.m_FilePath, currentExamScan);
			if (!succeeded) return null;

			// FileShare.ReadWrite lets other handles keep reading and writing the file while this
			// reader has it open.
			this.m_dataFileStream = new FileStream(m_EegDataInfo.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			this.m_EegDataInfo.DataReader = new BinaryReader(m_dataFileStream);
		
			this.m_sampleRaw = new ushort[this.m_EegDataInfo.NChan];
			uint n_chan_remontaged = this.m_Remontaged? this.m_EegDataInfo.NChanRemontaged : this.m_EegDataInfo.NChan;
			// Output sample buffer, sized to the channels actually produced: the remontaged count,
			// or the recorded count when not remontaged.
			this.m_sampleRemontaged = new double[n_chan_remontaged];

			return this.m_EegDataInfo;
		}

		public void Close()
		{
			if (this.m_dataFileStream != null) 
			{
				this.m_dataFileStream.Close();
				this.m_dataFileStream = null;
			}
		}

		public void SetupFilters(string loFilterFreqStr, string hiFilterFreqStr, string notchFilterFreqStr)
		{
			// Call after Open. Each filter kind gets one instance per output channel, and an
			// empty, "off", unparseable or non-positive setting leaves that kind null.
			uint n_chan_remontaged = m_Remontaged? this.m_EegDataInfo.NChanRemontaged : this.m_EegDataInfo.NChan;


			// LoCut
			double lofreq = 0.0;
			if ((loFilterFreqStr != "") && (loFilterFreqStr != "off")) 
			{
				try 
				{
					lofreq = Double.Parse(loFilterFreqStr, System.Globalization.CultureInfo.InvariantCulture);
				}
				catch {}
			}

			if (lofreq > 0.0) 
			{
				LoFilter[] loFilters = new LoFilter[n_chan_remontaged];
				for (uint ichan = 0; ichan < loFilters.Length; ichan++) 
				{
					loFilters[ichan] = new LoFilter(m_EegDataInfo.Rate, lofreq);
				}
				this.m_LoFilters = loFilters;
			}
			else 
			{
				this.m_LoFilters = null;
			}

			// HiCut
			double hifreq = 0.0;
			if ((hiFilterFreqStr != "") && (hiFilterFreqStr != "off")) 
			{
				try 
				{
					hifreq = Double.Parse(hiFilterFreqStr);
				}
				catch {}
			} 

			if (hifreq > 0.0) 
			{
				Butter2Pole[] hiFilters = new Butter2Pole[n_chan_remontaged];
				for (uint ichan = 0; ichan < hiFilters.Length; ichan++) 
				{
					hiFilters[ichan] = new Butter2Pole(m_EegDataInfo.Rate, hifreq);
				}
				this.m_HiFilters = hiFilters;
			}
			else 
			{
				this.m_HiFilters = null;
			}

			// Notch
			int notchfreq = 0;
			if ((notchFilterFreqStr != "") && (notchFilterFreqStr != "off"))
			{
				try 
				{
					// Parsed as an integer, so a value such as "50.0" fails and turns the notch
					// filter off.
					notchfreq = Int32.Parse(notchFilterFreqStr);
				}
				catch {}
			}

			if (notchfreq > 0) 
			{
				NotchFilter[] notchFilters = new NotchFilter[n_chan_remontaged];
				for (int ichan = 0; ichan < notchFilters.Length; ichan++) 
				{
					notchFilters[ichan] = new NotchFilter((int)m_EegDataInfo.Rate, notchfreq);
				}
				this.m_NotchFilters = notchFilters;
			}
			else 
			{
				this.m_NotchFilters = null;
			}
		}

		public void AddDataSourceEventsConsumer(IDataSourceEventsConsumer iConsumer)
		{
			this.OnEventsChanged += new EventsChangedHandler(iConsumer.EventsChanged);
			this.OnTimeBreaksChanged += new TimeBreaksChangedHandler(iConsumer.TimeBreaksChanged);
		}

		private bool ReadEvents(string filePath, ulong currentExamScan)
		{
			// currentExamScan is passed as a double, which picks the GetDateTime overload that
			// takes elapsed seconds with breaks, on the clock of the file description.
			DateTime curDateTimeInclTimeBreaks = m_EegDataInfo.Clock.GetDateTime((double)currentExamScan);

			// Selects records from that time onward whose type or text contains "Seizure" and
			// merges them into this reader's own event list; only newly added ones are announced.
			DataEvent[] evs = m_EegDataInfo.Events.FindEventsOfTypeInRange("Seizure","Seizure", curDateTimeInclTimeBreaks, DateTime.MaxValue);

			ArrayList OutEvents = m_Events.Merge(new ArrayList(evs));
			if (OutEvents != null && this.OnEventsChanged != null)
			{
				this.OnEventsChanged(OutEvents);
			}

			bool timeBreaksAdded = this.UpdateTimeBreaks();
			if (timeBreaksAdded && this.OnTimeBreaksChanged != null)
			{
				this.OnTimeBreaksChanged(this.Clock.TimeBreaksList);
			}

			return true;
		}


		private bool UpdateTimeBreaks()
		{
			bool added = false;
			// Copies TimeBreak records from the file description into this reader's clock. Only
			// records later than the last recorded break are kept, so the clock's list stays
			// ascending.
			foreach(DataEvent ev in this.m_EegDataInfo.Events.Events)
			{
				if (ev.type == "TimeBreak")
				{
					if (Clock.LastTimeBreak == null || ev.DateTime > this.Clock.LastTimeBreak.DateTime)
					{
						double gap = 0.0;
						try
						{
							// The gap comes from the body, which TimeBreak.CreateEvent writes as
							// the gap in seconds. If that fails, the number after "Sample: " in
							// the text is used, and the gap stays 0 when that marker is absent.
							gap = Double.Parse(ev.body);
						}
						catch 
						{
							int index = ev.text.IndexOf("Sample: ");
							if (index != -1) 
							{
								gap = Double.Parse(ev.text.Substring(index + "Sample: ".Length));
							}
						}

						this.Clock.AddTimeBreak(new TimeBreak(Clock, ev.DateTime, gap));
						added = true;
					}
				}
			}

			return added;
		}

		private bool ReadInfo(string filePath)
		{
			// release old info
			if (this.m_EegDataInfo != null)
			{
				this.m_EegDataInfo = null;
				GC.Collect();
			}

			Exception ex = null;

			this.m_EegDataInfo = EegDataInfo.GetEegDataInfoFromExamFile(this.m_FilePath, out ex);
			if (this.m_EegDataInfo == null)
			{
				this.m_ErrorMessage = "File:\n'" + this.m_FilePath + "'\nis not of supported format.";
				return false;
			}

			return true;
		}

		private void InitializeFromInfo()
		{
			// The epoch buffer holds ScansPerEpoch times the output channel count values, in the
			// layout GetNextData returns.
			int nchan = (int)(m_Remontaged ? m_EegDataInfo.NChanRemontaged : m_EegDataInfo.NChan);
			uint scansPerEpoch = (uint)m_EegDataInfo.ScansPerEpoch;

			
			this.m_EpochBuffer = new double[scansPerEpoch * nchan];

			uint sampleLength = (uint)m_EegDataInfo.SampleLength;

			// calculate number of bytes for the epoch
			m_byteEpochBufferSize = scansPerEpoch * sampleLength;
			// the byte copy buffer
			m_byteEpochBuffer = new byte[m_byteEpochBufferSize];

			// Clears breaks and the scan position before the new start time and rate are set, so
			// nothing from a previous file carries over; the event list is cleared too.
			Clock.Reset();
			this.m_Clock.StartDateTime = this.m_EegDataInfo.BeginDateTime;
			this.m_Clock.MasterSampleRate = this.m_EegDataInfo.Rate;
			this.Events.Reset();
		}




		public bool ReadData(double[] dataArray, uint epochSizeInScans)
		{
			int dataIndex = 0;

			// dataArray must hold epochSizeInScans times the output channel count. Returns false
			// as soon as a raw point can't be read, leaving values already written in place.
			for (int scan = 0; scan < epochSizeInScans; scan++)
			{
				for (int chan = 0; chan < m_EegDataInfo.NChan; chan++)
				{
					try 
					{
						this.m_sampleRaw[chan] = this.m_EegDataInfo.ReadDataPoint();
					}
					catch (Exception)
					{
						return false;
					}
				}

				string [] remontageInfo = null;

				bool montageApplied;
				// Runs at most twice. If remontaging is requested but ApplyMontage reports
				// failure, remontaging is switched off for this and all later scans, and the scan
				// is mapped again with the recorded montage.
				while(true)
				{
					montageApplied = this.m_EegDataInfo.ApplyMontage(this.m_sampleRaw
						, !this.m_Remontaged
						, this.m_LoFilters, this.m_HiFilters, this.m_NotchFilters
						, ref this.m_sampleRemontaged
						, ref remontageInfo);
					if (!this.m_Remontaged || montageApplied) break;
					this.m_Remontaged = false;
				} ;

				// Values are appended channel by channel, so scan s, channel c lands at s times
				// channel count plus c.
				for (int chan = 0; chan < this.m_sampleRemontaged.Length; chan++)
				{
					dataArray[dataIndex++] = this.m_sampleRemontaged[chan];
				}

			}

			return true;
		}


	
		public DataClock Clock { get{return m_Clock;} }
		public DataEvents Events { get{return m_Events;} }
		public uint ScansPerEpoch { get{return this.m_EegDataInfo.ScansPerEpoch;} }
		double[] IDataSupplier.GetNextData(out ArrayList timeBreaksList)
		{
			timeBreaksList = null;
			// The returned array is the reused m_EpochBuffer, so its contents change on the next
			// call.
			if (this.ReadData(this.m_EpochBuffer, this.m_EegDataInfo.ScansPerEpoch))
			{
				// compute time breaks
				DateTime lastDateTime = this.Clock.ExamDateTime;
				// Times are taken before and after advancing by one epoch, so the breaks reported
				// are those whose resume time falls in that span, or null if none. A failed read
				// leaves the clock where it was.
				this.Clock.CurrentScan += this.m_EegDataInfo.ScansPerEpoch;
				DateTime curDateTime = this.Clock.ExamDateTime;
				
				timeBreaksList = this.Clock.TimeBreaksInRange(lastDateTime, curDateTime);

				return this.m_EpochBuffer;
			}
			else 
			{
				return null;
			}

		}

		public bool Live { get{return this.m_EegDataInfo.IsLive();} }

		public void GetPositionAndSize(out long position, out long length)
		{
			position = this.m_EegDataInfo.DataReader.BaseStream.Position;
			length = this.m_EegDataInfo.DataReader.BaseStream.Length;
		}
		

		// ====== member variables ======

		private EegDataInfo m_EegDataInfo;
		private string m_Name;
		private string m_ErrorMessage;
		private string m_FilePath;
		private bool m_Remontaged;

		private FileStream m_dataFileStream = null;

		// ===== Read/Write ====
		// epoch buffer size, in bytes
		private long m_byteEpochBufferSize;
		// epoch buffer
		private byte [] m_byteEpochBuffer;

		// raw sample buffer
		private ushort [] m_sampleRaw;
		// remontaged sample buffer
		private double [] m_sampleRemontaged;
		double m_BufferLengthInSeconds;
		double[] m_EpochBuffer;
		private DataEvents m_Events = new DataEvents();


		DataClock m_Clock;

		LoFilter[] m_LoFilters;
		Butter2Pole[] m_HiFilters;
		NotchFilter[] m_NotchFilters;

	}
}
