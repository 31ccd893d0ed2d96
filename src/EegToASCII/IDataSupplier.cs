/*
 * Supplies successive data blocks with their time breaks, plus live status and position.
 */
using System.Collections;

namespace EegToASCII
{
	public interface IDataSupplier
	{
		double[] GetNextData(out ArrayList timeBreaks);
		bool Live
		{ get; }
		void GetPositionAndSize(out long position, out long length);

	}
}
