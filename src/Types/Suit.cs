namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for Suit.
	/// </summary>
	public enum Suit
	{
		/// <summary>
		/// Nero and Rosso are colors, not suits; None is 6.
		/// </summary>
		Cuori = 0,
		Quadri = 1,
		Fiori = 2,
		Picche = 3,
		Nero = 4,
		Rosso = 5,
        None = 6,
	}
}
