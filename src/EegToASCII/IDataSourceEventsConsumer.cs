/*
 * Receives updated lists of events and of time breaks as untyped ArrayLists.
 */
using System.Collections;

namespace EegToASCII
{
	public interface IDataSourceEventsConsumer
	{
		void EventsChanged(ArrayList events);
		void TimeBreaksChanged(ArrayList timeBreaks);
	}
}
