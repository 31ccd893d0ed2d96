using System;
using System.Xml.Serialization;

namespace EegToASCII
{
	/// <summary>
	/// Summary description for TimeBreak.
	/// </summary>
	public class TimeBreak
	{
		// ====== Attributes ======
		
		private DataClock m_Clock;
		/// <summary>
		/// Shared by all breaks. Changing it affects only the text of events created afterwards.
		/// </summary>
		private static string s_TimeBreakTimeFormatString = "hh:mm:ss.fff"; // only for display

		// time break date and time 
		private DateTime m_DateTime;
		// time break duration
		private double m_GapSeconds;
		
		// ====== Properties ======

		public static string TimeBreakTimeFormatString
		{
			get{return TimeBreak.s_TimeBreakTimeFormatString;} 
			set{TimeBreak.s_TimeBreakTimeFormatString = value;}
		}
		
		// duration of a time break, in seconds
		public double GapSeconds
		{
			get{return m_GapSeconds;} 
			set{m_GapSeconds = value;}
		}
		
		// date and time of a time break
		public DateTime DateTime
		{
			// The time data resumes. DataClock treats the break as spanning DateTime - GapSeconds
			// to here.
			get{return m_DateTime;}
		}

		// ====== constructors ======
		public TimeBreak(DataClock clock, DateTime dateTime, double gapSeconds)
		{
			m_Clock = clock;
			m_DateTime = dateTime;
			m_GapSeconds = gapSeconds;

		}

		// ====== methods ======

		public DataEvent CreateEvent()
		{
			DataEvent ev = new DataEvent(this.DateTime, "TimeBreak");
			
			// Written with the current culture; DataReader.UpdateTimeBreaks parses it back with
			// Double.Parse.
			ev.body = this.m_GapSeconds.ToString();
			ev.text = "TimeBreak ";
			ev.text += ev.body + " sec";
			ev.text += " before " + this.DateTime.ToString(TimeBreak.s_TimeBreakTimeFormatString);
			
			return ev;
		}
	}
}
