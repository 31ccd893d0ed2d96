/*
 * Converts between scan indices, elapsed exam seconds and wall-clock times for a recording sampled
 * at MasterSampleRate. It accounts for time breaks: gaps where time passed but no scans were
 * recorded. Each TimeBreak stores the moment recording resumed and the gap length, so a gap runs
 * from DateTime minus GapSeconds up to DateTime. The conversions walk the breaks in list order and
 * count the scans between gaps, so they rely on the list being in ascending time order, which
 * MergeTimeBreaks keeps. CurrentScan is the reading position that the Exam properties and
 * AddTimeBreakIfNeeded evaluate.
 */
using System;
using System.Collections;

namespace EegToASCII
{
	/// <summary>
	/// Summary description for DataClock.
	/// </summary>
	public class DataClock
	{
		// ===== member variables =====
		private double m_MasterSampleRate;
		/// <summary>
		/// Number of scans read so far; the Exam properties and AddTimeBreakIfNeeded measure from
		/// it.
		/// </summary>
		private ulong m_CurrentScan;
		/// <summary>
		/// TimeBreaks exposes this list as a fresh array copy on each access, while TimeBreaksList
		/// exposes the live list itself.
		/// </summary>
		private ArrayList m_TimeBreaks;
		
		public DateTime StartDateTime 
		{ 
			get{return m_StartDateTime;} 
			set{m_StartDateTime = value;}
		}
		public double MasterSampleRate 
		{ 
			get{return m_MasterSampleRate;}
			set{m_MasterSampleRate = value;}
		}
		public ulong CurrentScan 
		{ 
			get{return this.m_CurrentScan;} 
			set
			{
				this.m_CurrentScan = value;
			}
		}
		public TimeBreak[] TimeBreaks 
		{
			get{return (TimeBreak[])m_TimeBreaks.ToArray(typeof(TimeBreak));}
		}
		public ArrayList TimeBreaksList 
		{
			get{return m_TimeBreaks;}
		}
		
		public TimeBreak LastTimeBreak 
		{
			get
			{
				if (m_TimeBreaks.Count == 0) return null;
				return (TimeBreak)m_TimeBreaks[m_TimeBreaks.Count - 1];
			}
		}
		
		public double ExamElapsedSecondsWithBreaks{get{return this.GetElapsedSecondsWithBreaks(this.m_CurrentScan);}}
		public double ExamElapsedSecondsWithNoBreaks{get{return this.GetElapsedSecondsWithNoBreaks(this.m_CurrentScan);}}
		public System.DateTime ExamDateTime{get{return this.GetDateTime(this.m_CurrentScan);}}

		// ===== Constructors =====

		private DateTime m_StartDateTime = DateTime.MinValue;

		public DataClock() 
		{
			m_StartDateTime = DateTime.MinValue;
			m_MasterSampleRate = 0.0;
			m_CurrentScan = 0;
			m_TimeBreaks = new ArrayList();
		}

		public DataClock(DateTime startDateTime, double masterSampleRate)
		{
			m_StartDateTime = startDateTime;
			m_MasterSampleRate = masterSampleRate;
			m_CurrentScan = 0;
			m_TimeBreaks = new ArrayList();
		}

		public void Reset()
		{
			m_CurrentScan = 0;
			m_TimeBreaks.Clear();
		}
		
		public void AddTimeBreak(TimeBreak timeBreak)
		{
			m_TimeBreaks.Add(timeBreak);
		}

		public void AddTimeBreak(DateTime dateTime, double gapSeconds)
		{
			TimeBreak newTimeBreak = new TimeBreak(this, dateTime, gapSeconds);
			m_TimeBreaks.Add(newTimeBreak);
		}

		public void AddTimeBreak(ulong scan, double elapsedTimeWithBreaks)
		{
			DateTime dateTimeWithBreaks = StartDateTime.AddSeconds(elapsedTimeWithBreaks);
			// The gap is how far the supplied elapsed time runs ahead of the elapsed time the
			// clock already gives for this scan.
			double gapSeconds = elapsedTimeWithBreaks - this.GetElapsedSecondsWithBreaks(scan);
			TimeBreak newTimeBreak = new TimeBreak(this, dateTimeWithBreaks, gapSeconds);
			m_TimeBreaks.Add(newTimeBreak);
		}

		public ArrayList MergeTimeBreaks(ArrayList timeBreaks)
		{
			ArrayList newTimeBreaks = new ArrayList();
			foreach(TimeBreak timeBreak in timeBreaks)
			{
				// Recomputed on each pass, so a break accepted earlier in the loop raises the bar.
				// Only breaks strictly later than the latest one are added, which keeps the list
				// ascending, and the accepted ones are returned.
				DateTime lastDateTime = LastTimeBreak != null ? this.LastTimeBreak.DateTime : this.StartDateTime;
				if (timeBreak.DateTime <= lastDateTime)	continue;
				AddTimeBreak(timeBreak);
				newTimeBreaks.Add(timeBreak);
			}
			return newTimeBreaks;
		}

		public bool IsItTimeBreak(ulong scan, double examTimeSecWithBreaks)
		{
			// Example: at 250 Hz the interval is 4 ms, so the scan counts as a break only when the
			// given time runs more than 4 ms ahead of the clock's own time for it.
			double samplingIntervalMs = 1000.0 / this.m_MasterSampleRate;
			double examScanElapsedWithBreaks = this.GetElapsedSecondsWithBreaks(scan);

			return (examTimeSecWithBreaks - examScanElapsedWithBreaks) * 1000.0
				> samplingIntervalMs ? true : false;
		}

		// returns datetime which corresponds to a particular scan, 
		// that might be in the middle of a time break
		public DateTime ScanToDateTime(ulong scan)
		{
			ulong totalScans = 0;
			DateTime beforeBreakDateTime = StartDateTime;
			// Example at 100 Hz from 10:00:00 with one break resuming at 10:01:30 after 30 s: the
			// break begins at 10:01:00 and 6000 scans precede it. So scan 5000 maps to 10:00:50,
			// and scan 7000 maps to 10:01:30 plus 10 s, which is 10:01:40.
			for (int i = 0; i < TimeBreaks.Length; i++)
			{
				TimeBreak timeBreak = TimeBreaks[i];
				DateTime breakBeginingDateTime = timeBreak.DateTime.AddSeconds(-timeBreak.GapSeconds);
				TimeSpan scansTimeSpan = breakBeginingDateTime - beforeBreakDateTime;
				ulong numScans = (ulong)(scansTimeSpan.TotalSeconds * MasterSampleRate);
				// Stops at the stretch that contains the scan; a scan exactly at the end of a
				// stretch is placed after the break.
				if ((totalScans + numScans) > scan) break;
				beforeBreakDateTime = timeBreak.DateTime;
				totalScans += numScans;
			}

			return beforeBreakDateTime.AddSeconds((scan-totalScans)/MasterSampleRate);
		}

		// computed corresponding exam scan
		public ulong DateTimeToScan(DateTime dateTime)
		{
			ulong totalScans = 0;
			DateTime beforeBreakDateTime = StartDateTime;
			for (int i = 0; i < TimeBreaks.Length; i++)
			{
				TimeBreak timeBreak = TimeBreaks[i];
				DateTime afterBreakDateTime = timeBreak.DateTime;
				DateTime breakBeginingDateTime = timeBreak.DateTime.AddSeconds(-timeBreak.GapSeconds);

				// A time inside a gap is clamped to the gap's start, so with the break above,
				// 10:01:10 yields scan 6000, the same as 10:01:00.
				if (dateTime < afterBreakDateTime)
				{
					if (dateTime > breakBeginingDateTime)
					{
						dateTime = breakBeginingDateTime;
					}
					break;
				}
				
				TimeSpan scansTimeSpan = breakBeginingDateTime - beforeBreakDateTime;
				totalScans += (ulong)(scansTimeSpan.TotalSeconds * MasterSampleRate);
				beforeBreakDateTime = timeBreak.DateTime;
			}
			
			totalScans += (ulong)((dateTime - beforeBreakDateTime).TotalSeconds * MasterSampleRate);

			return totalScans;
		}

		// computes corresponding exam scan
		public ulong ElapsedSecondsToScan(double examTimeSecWithBreaks)
		{
			// double.MaxValue is passed through as the ulong.MaxValue sentinel instead of being
			// converted to a date.
			if (examTimeSecWithBreaks == double.MaxValue) return ulong.MaxValue;
			DateTime dt = StartDateTime.AddSeconds(examTimeSecWithBreaks);
			return DateTimeToScan(dt);
		}

		// elapsed seconds of the given scan, not counting time breaks
		public double GetElapsedSecondsWithNoBreaks(ulong scan)
		{
			return scan/MasterSampleRate;
		}

		// elapsed seconds of the current scan, not counting time breaks
		public double GetElapsedSecondsWithNoBreaks()
		{
			return this.CurrentScan/MasterSampleRate;
		}

		public double GetElapsedSecondsWithBreaks(ulong scan)
		{
			return (this.ScanToDateTime(scan) - this.StartDateTime).TotalSeconds; 
		}

		public double GetElapsedSecondsWithBreaks()
		{
			return this.GetElapsedSecondsWithBreaks(this.m_CurrentScan);
		}

		public ulong SecondsToScans(double sec) 
		{
			if (sec == double.MaxValue) return ulong.MaxValue;
			return (ulong)(sec*this.m_MasterSampleRate);
		}
		public double ScansToSeconds(ulong scans)
		{
			return ScansToSeconds(scans, this.m_MasterSampleRate);
		}

		public double ScansToSeconds(ulong scans, double sampleRate)
		{
			return scans/sampleRate;
		}

		public double ScansToSeconds(long scans)
		{
			return scans/this.m_MasterSampleRate;
		}


		
		/// <summary>
		/// Goes through a scan, so a time inside a gap comes back as the gap's start.
		/// </summary>
		public DateTime GetDateTime(double examTimeSecWithBreaks)
		{
			return this.GetDateTime(this.ElapsedSecondsToScan(examTimeSecWithBreaks));
		}


		// get the timestamp of a given scan, including the time breaks
		public DateTime GetDateTime(ulong scan)
		{
			return this.m_StartDateTime.AddSeconds(this.GetElapsedSecondsWithBreaks(scan));
		}

		// get the timestamp if negative value
		public DateTime GetDateTime(long scan)
		{
			// Only negative scans, meaning times before StartDateTime with no breaks counted, are
			// accepted; others throw.
			if (scan >= 0) throw new Exception("scan is not negative");
			return this.m_StartDateTime.AddSeconds(this.ScansToSeconds(scan));
		}

		public TimeBreak AddTimeBreakIfNeeded(DateTime timeStamp)
		{
			// The first timestamp seen on an unset clock becomes its start, so with CurrentScan at
			// zero that call finds no break.
			if (this.StartDateTime == DateTime.MinValue) this.StartDateTime = timeStamp;

			DateTime dt = this.ExamDateTime;
			// A timestamp that differs from the time the clock predicts for CurrentScan records a
			// break at the timestamp, with the difference in seconds as its gap. It is appended
			// without the ordering check of MergeTimeBreaks.
			if (timeStamp != dt)
			{

				// Save as clock start and time break
				double seconds = (timeStamp - dt).TotalSeconds;
				TimeBreak timeBreak = new TimeBreak(this, timeStamp, seconds);

				this.AddTimeBreak(timeBreak);

				return timeBreak;
			}
			else return null;
		}

		public ArrayList TimeBreaksInRange(DateTime startDateTime, DateTime endDateTime)
		{
			ArrayList timeBreaksList = new ArrayList();
			foreach ( TimeBreak timeBreak in this.TimeBreaksList)
			{
				// Half-open range: a break at startDateTime is included, one at endDateTime is
				// not. Null is returned rather than an empty list.
				if (startDateTime <= timeBreak.DateTime && timeBreak.DateTime < endDateTime )
				{
					timeBreaksList.Add(timeBreak);
				}
			}
			if (timeBreaksList.Count == 0) return null;
			return timeBreaksList;
		}
	}
}
