/*
 * Card ranks numbered by their pip value, with Jack through Ace running 11 to 14, then Jolly and
 * Undefined.
 */
namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for CardValue.
	/// </summary>
	public enum CardValue
	{
		Two = 2,
		Three = 3,
		Four = 4,
		Five = 5,
		Six = 6,
		Seven = 7,
		Eight = 8,
		Nine = 9,
		Ten = 10,
		Jack = 11,
		Queen = 12,
		King = 13,
		Ace = 14,
        Jolly = 15,
        Undefined = 16
	}
}
