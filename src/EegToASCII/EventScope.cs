/*
 * Tells events tied to specific channels apart from events that are not.
 */
namespace EegToASCII
{
	public enum EventScope
	{
		Channel,
		NonChannel
	}
}
