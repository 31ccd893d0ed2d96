/*
 * Holds a list of DataEvent records and a name-keyed table of EventType display styles, serialized
 * to XML as an Events element with one Event element per record. Records come in through the Add
 * and Merge methods, which can reject duplicates by reference or by content through IsTheSameAs.
 * They go out through range queries over event DateTime. Unknown or missing type names resolve to
 * a shared Unspecified type drawn in dashed blue.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EegToASCII
{
	/// <summary>
	/// Summary description for DataEvents.
	/// </summary>
	
	[XmlRoot(ElementName="Events")]
	public class DataEvents : ICloneable
	{
		public event EventsChangedHandler OnEventsChanged;

		public long Count {get{return this.m_Events == null ? 0 : this.m_Events.Count;} set {}}
		[XmlElement(ElementName = "Event", Type = typeof(DataEvent))]
		public ArrayList EventsList 
		{ 
			get{return this.m_Events;}
			set{this.m_Events = value;}
		}

		[XmlIgnore]
		public DataEvent[] Events
		{
			get{return (DataEvent[])this.m_Events.ToArray(typeof(DataEvent));}
		}

		/// <summary>
		/// Static, so every constructor call replaces the one instance shared by all DataEvents
		/// objects, including clones.
		/// </summary>
		private static EventType s_UnspecifiedEventType;
		[XmlIgnore]
		public EventType UnspecifiedEventType { get{return DataEvents.s_UnspecifiedEventType;} }

		[XmlIgnore]
		public SortedList EventTypes
		{
			get{return this.m_EventTypes;} 
			set
			{
				// Merges by name into the existing table instead of replacing it; an incoming
				// entry with an existing name overwrites that entry.
				for(int i = 0; i < value.Count; i++) 
				{
					EventType et = (EventType)value.GetByIndex(i);
					this.m_EventTypes[et.Name] = et;
				}
			}
		}

		private ArrayList m_Events = new ArrayList();
		private SortedList m_EventTypes = new SortedList();

		public DataEvents() 
		{
			Pen pen = new Pen(Color.Blue); 
			pen.DashStyle = DashStyle.Dash; 
			float[] pattern = {5.0f, 5.0f}; 
			pen.DashPattern = pattern;
			DataEvents.s_UnspecifiedEventType 
				= new EventType(
					"Unspecified",
					new SolidBrush(Color.Blue), 
					pen);
		}


		public void AddEvent(DataEvent ev)
		{
			this.m_Events.Add(ev);
		}

		public bool AddEventIfUnique(DataEvent ev)
		{
			// Contains uses Equals, so this rejects the same instance but not an equal copy unless
			// DataEvent overrides Equals; AddEventIfUniqueByContent compares contents instead.
			if (!this.m_Events.Contains(ev))
			{
				this.AddEvent(ev);
				return true;
			}
			else return false;
		}

		// compares records based on their contents
		public bool AddEventIfUniqueByContent(DataEvent ev)
		{
			foreach(DataEvent oneEvent in this.Events)
			{
				if (ev.IsTheSameAs(oneEvent))
				{
					return false;
				}
			}

			this.AddEvent(ev);
			return true;
		}

		public void AddEventRange(DataEvent [] events)
		{
			this.m_Events.AddRange(events);
		}


		public ArrayList Merge(ArrayList events)
		{
			// Returns only the records actually added, or null when the input is null or nothing
			// new was added.
			if (events == null) return null;
			ArrayList newEvents = new ArrayList();
			foreach(DataEvent ev in events)
			{
				if (this.AddEventIfUniqueByContent(ev))
				{
					newEvents.Add(ev);
				}
			}
			if (newEvents.Count == 0) 
			{
				return null;
			}
			else 
			{
				return newEvents;
			}
		}


		public ArrayList MergeAfter(ArrayList events, DateTime dtAfter, bool ignoreTimeBreaks)
		{
				ArrayList newEvents = new ArrayList();
				foreach(DataEvent ev in events)
				{
					// exclude irrelevant events
					if ((ev.DateTime < dtAfter)) continue;
					// exclude timebreaks, since Clock will deal with them
					if (ignoreTimeBreaks && ev.type == "TimeBreak") continue;


					if (this.AddEventIfUniqueByContent(ev))
					{
						newEvents.Add(ev);
					}
				}
				if (newEvents.Count == 0) 
				{
					return null;
				}
				else 
				{
					return newEvents;
				}
		}

		public void Reset()
		{
			this.m_Events.Clear();
		}
		
		public EventType GetEventType(string typeName)
		{
			if ((typeName == null) || (typeName == "")) return s_UnspecifiedEventType;
			EventType et = (EventType)m_EventTypes[typeName];
			if (et == null) return s_UnspecifiedEventType;
			return et;
		}
		
		public void AddEventType(EventType et)
		{
			// SortedList.Add throws ArgumentException when the name is already present, so each
			// name can be added only once here.
			m_EventTypes.Add(et.Name, et);
		}

		public void AddEventType(string typeName, Color color)
		{
			EventType et = new EventType(typeName,color);
			m_EventTypes.Add(et.Name, et);
		}


		public DataEvent[] FindEventsOfTypeInRange(string eventType, string eventTextTarget, DateTime startDateTime, DateTime endDateTime)
		{
			ArrayList eventsList = new ArrayList();
			foreach(DataEvent ev in this.m_Events)
			{
				if (startDateTime <= ev.DateTime && ev.DateTime < endDateTime)
				{
					// Matches on a substring of the type or of the text, not on equality. Returns
					// an empty array rather than null when nothing falls in the half-open range.
					if(ev.type.IndexOf(eventType) != -1 
						|| (ev.text != null && ev.text.IndexOf(eventTextTarget) != -1))
					{
						eventsList.Add(ev);
					}
				}
			}
			return (DataEvent[])eventsList.ToArray(typeof(DataEvent));
		}




		public ArrayList EventListInRange(DateTime startDateTime, DateTime endDateTime)
		{
			return this.EventListOfTypeInRange(startDateTime, endDateTime, null, false);
		}

		public ArrayList EventListOfTypeInRange(DateTime startDateTime, DateTime endDateTime, string eventTypeName, bool ignoreTimeBreaks)
		{
			ArrayList eventsList = new ArrayList();
			foreach(DataEvent ev in this.m_Events)
			{
				if (ignoreTimeBreaks && ev.type == "TimeBreak") continue;

				if (startDateTime <= ev.DateTime && ev.DateTime < endDateTime)
				{
					// A null or empty type name selects every type; otherwise types must match
					// exactly. Null is returned when nothing matches.
					if(eventTypeName == null || eventTypeName =="" || ev.type == eventTypeName)
					{
						eventsList.Add(ev);
					}
				}
			}
			if (eventsList.Count == 0) return null;
			return eventsList;
		}

		public void EventsChanged()
		{
			if (OnEventsChanged != null)
			{
				OnEventsChanged(this.EventsList);
			}
		}

		// ICloneable 
		public object Clone()
		{
			DataEvents de = new DataEvents();
			// ArrayList and SortedList clones are shallow, so the copy shares the same DataEvent
			// and EventType objects; subscribers to OnEventsChanged are not copied.
			de.m_Events = (ArrayList)m_Events.Clone();
			de.m_EventTypes = (SortedList)m_EventTypes.Clone();
			return de;
		}
	}
}
