/*
 * Callback signature that passes an untyped ArrayList of time breaks to its subscribers.
 */
using System.Collections;

namespace EegToASCII
{
	public delegate void TimeBreaksChangedHandler(ArrayList timeBreaks);
}
