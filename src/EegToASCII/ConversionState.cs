/*
 * Lists the phases a conversion can be in: pending, converting or canceled.
 */
namespace EegToASCII
{
	public enum ConversionState
	{
		Pending,
		Converting,
		Canceled
	}
}
