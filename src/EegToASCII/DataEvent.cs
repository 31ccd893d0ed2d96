/*
 * Holds one timestamped event (type, channel names, source, text, color name and body) in a shape
 * XmlSerializer can read and write. The time and type become XML attributes and the other public
 * string properties become elements, while the DateTime, TextColor and Tag views are excluded.
 * Events sort by time alone, compare through IsTheSameAs or Equals, and can be deep-copied through
 * the copy constructor.
 */
using System;
using System.Xml.Serialization;
using System.Drawing;


namespace EegToASCII
{
	public class DataEvent: IComparable
	{
		private DateTime m_dateTime;
		private string m_typeName;
		
		private string[] m_channelNames;
		private string m_source;
		
		private string m_text;
		private string m_textColorName;
		
		private string m_body;
		
		/// <summary>
		/// Caller-attached object that is kept out of XML through Tag and is not carried over by
		/// the copy constructor.
		/// </summary>
		[NonSerialized] private object m_Tag;

		[XmlAttribute("time")]
		public string time
		{ 
			get 
			{
				// Seven fractional digits keep the full tick precision of the stored DateTime in
				// the attribute text.
				return m_dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"); 
			}
			set 
			{
				m_dateTime = DateTime.Parse(value); 
			}
		}

		[XmlAttribute("type")]
		public string type
		{ 
			get {return m_typeName; }
			set {m_typeName = value; }
		}

		public string[] channels
		{
			get { return m_channelNames; }
			set { m_channelNames = value; }
		}

		public string source
		{
			get { return m_source; }
			set { m_source = value; }
		}

		public string body
		{
			get { return m_body; }
			set { m_body = value; }
		}

		public string text
		{
			get { return m_text; }
			set { m_text = value; }
		}

		public string textColorName
		{
			get { return m_textColorName; }
			set { m_textColorName = value; }
		}

		[XmlIgnore]
		public object Tag
		{
			get { return m_Tag; }
			set { m_Tag = value; }
		}

		[XmlIgnore]
		public DateTime DateTime
		{
			get { return m_dateTime; }
			// Assignments are discarded, so the moment changes only through time or a constructor.
			set {}
		}

		[XmlIgnore]
		public Color TextColor
		{
			// Only the name is stored, so each read rebuilds the Color through Color.FromName.
			get { return Color.FromName(m_textColorName); }
			set { m_textColorName = value.Name; }
		}

		public DataEvent()
		{
		}

		public DataEvent(DateTime dateTime, string typeName)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
		}

		public DataEvent(DateTime dateTime, string typeName, string[] channelNames)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
			m_channelNames = channelNames;
		}

		public DataEvent(DateTime dateTime, string typeName, string[] channelNames, string source)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
			m_channelNames = channelNames;
			m_source = source;			
		}

		public DataEvent(DateTime dateTime, string typeName, string[] channelNames, string source, string text)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
			m_channelNames = channelNames;
			m_source = source;			
			m_text = text;
		}

		public DataEvent(DateTime dateTime, string typeName, string[] channelNames, string source, string text, string textColorName)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
			m_channelNames = channelNames;
			m_source = source;			
			m_text = text;
			m_textColorName = textColorName;
		}
		/// <summary>
		/// Keeps only the Color's name, the same as the textColorName overload.
		/// </summary>
		public DataEvent(DateTime dateTime, string typeName, string[] channelNames, string source, string text, Color textColor)
		{
			m_dateTime = dateTime;
			m_typeName = typeName;
			m_channelNames = channelNames;
			m_source = source;			
			m_text = text;
			m_textColorName = textColor.Name;
		}

		public DataEvent(DataEvent ev)
		{
			// The channel array is copied element by element so the two events never share one
			// list; the strings themselves are shared.
			m_dateTime = ev.DateTime;
			m_typeName = ev.m_typeName;
			m_channelNames = null;
			if(ev.m_channelNames != null)
			{
				m_channelNames = new string[ev.m_channelNames.Length];
				ev.m_channelNames.CopyTo(m_channelNames, 0);
			}
			m_source = ev.m_source;			
			m_text = ev.m_text;
			m_body = ev.m_body;
			m_textColorName = ev.m_textColorName;
		}

		public bool IsTheSameAs(DataEvent ev)
		{
			// Matches on time, body and type only; unlike Equals, channel lists are not compared.
			return (DateTime == ev.DateTime && body == ev.body && type == ev.type);
		}

		
		public override bool Equals(object obj)
		{
			DataEvent ev = obj as DataEvent;
			// Channels match only when both events hold the same array instance or both are null,
			// because == on arrays compares references.
			return ( ev.DateTime.CompareTo(this.DateTime) == 0 && ev.type == this.type && ev.body == this.body && ev.channels == this.channels);
		}

		public int CompareTo(object obj)
		{
			DataEvent ev = obj as DataEvent;
			// Orders events by DateTime alone, so two events at the same moment compare as equal
			// whatever their type or body.
			return this.DateTime.CompareTo(ev.DateTime);
		}

	}

}
