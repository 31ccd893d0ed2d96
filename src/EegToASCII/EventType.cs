/*
 * Names an event kind and records whether it is channel-scoped, with NonChannel as the default.
 * CreateCopy returns a separate instance with the same name and scope.
 */
using System.Xml.Serialization;
using System.Drawing;

namespace EegToASCII
{
	public class EventType
	{
		private EventScope m_Scope = EventScope.NonChannel;
		public EventScope Scope
		{
			get { return m_Scope; }
			set { m_Scope = value; }
		}

		private string m_Name = "";
		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}


		public EventType()
		{}

		public EventType(string name)
		{
			m_Name = name;
		}

		public EventType(string name, EventScope scope)
		{
			m_Name = name;
			m_Scope = scope;
		}

		/// <summary>
		/// The color, brush and pen arguments are not stored; these overloads set only the name and
		/// leave the scope at NonChannel.
		/// </summary>
		public EventType(string name, Color textColor)
		{
			m_Name = name;

		}

		public EventType(string name, Color textColor, Color lineColor)
		{
			m_Name = name;
		}

		public EventType(string name, Brush textBrush, Pen linePen)
		{
			m_Name = name;			
		}

		public EventType CreateCopy()
		{
			EventType type = new EventType();
			type.Name = Name;
			type.Scope = Scope;

			return type;
		}
	}
}
