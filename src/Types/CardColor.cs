namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for CardColor.
	/// </summary>
	public enum CardColor
	{
		/// <summary>
		/// Starts at 1, so a default 0 is not a valid color.
		/// </summary>
		Red = 1,
		Blue = 2
	}
}
