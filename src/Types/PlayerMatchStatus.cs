namespace VelveMex.GameManagement.Types
{
	/// <summary>
	/// Summary description for PlayerMatchStatus.
	/// </summary>
	public enum PlayerMatchStatus
	{
		/// <summary>
		/// ReadyToPlay is 0, the default, not NotSet.
		/// </summary>
		ReadyToPlay			= 0,
		IsPlaying,
		IsObserving,
		IsPlayingInTurn,
		NotSet,
		Abandoned,
        HasSetPosition
	}
}
