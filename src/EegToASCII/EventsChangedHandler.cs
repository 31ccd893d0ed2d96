/*
 * Callback signature that passes an untyped ArrayList of events to its subscribers.
 */
using System.Collections;

namespace EegToASCII
{
	public delegate void EventsChangedHandler(ArrayList events);
}
