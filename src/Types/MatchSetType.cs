namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for MatchSetType.
	/// </summary>
	public enum MatchSetType
	{
		NotSpecified = 0,
		UnSet = 1,
        DueSet = 2,
        TreSet = 3,
        QuattroSet = 4,
        CinqueSet = 5,
        /// <summary>
        /// Libera uses 2005 so it cannot be mistaken for a set count.
        /// </summary>
        Libera = 2005
	}
}
