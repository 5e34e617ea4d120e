namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for MatchStatus.
	/// </summary>
	public enum MatchStatus
	{
		/// <summary>
		/// Values follow a match's lifecycle in order.
		/// </summary>
		Created				= 0,
		WaitForStart,
		Started,
		Completed,
		Suspended,
		Aborted,
		ArbitrationRequired
	}
}
