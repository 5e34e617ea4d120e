/*
 * Table seats numbered 1 to 4, where None, value 0, means no seat.
 */
namespace VelveMex.GameManagement
{
	public enum OnTablePosition
	{
		Nord = 1,
		Est	= 2,
		Sud	= 3,
		Ovest = 4,
		None = 0
	}
}
