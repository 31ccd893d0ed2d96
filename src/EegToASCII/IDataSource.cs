/*
 * Exposes a data source's clock, its events and its scans per epoch.
 */
namespace EegToASCII
{
	public interface IDataSource
	{
		DataClock Clock
		{ get; }

		DataEvents Events
		{ get; }

		uint ScansPerEpoch
		{ get; }
	}
}
