namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for MatchType.
	/// </summary>
	public enum MatchType
	{
		NotSpecified	= 0,
		/// <summary>
		/// Each value equals the number of players at the table.
		/// </summary>
		TwoPlayer		= 2,
		ThreePlayer		= 3,
		FourPlayer		= 4
	}
}
