namespace VelveMex.GameManagement
{
	/// <summary>
	/// Risposte ai sondaggi di un match; i valori sono le costanti di PollManager, che sono anche
	/// le chiavi delle risposte offerte da ServerMatch.
	/// </summary>
	public enum ResponseTypes
	{
		AbandonRequest = PollManager.POLL_WAITRETURN,
		WaitAnother = PollManager.POLL_ALLOWANOTHER,
		SuspendRequest = PollManager.POLL_WAITANOTHER,
		ShutdownMatch = PollManager.POLL_CLOSEMATCH,
		AbandonConfirmedRequest = PollManager.POLL_ALLOWABANDON,
		AbandonRequestRefused = PollManager.POLL_REFUSEABANDON,
		SuspensionConfirmedRequest = PollManager.POLL_ALLOWSUSPENSION,
		SuspensionRequestRefused = PollManager.POLL_REFUSESUSPENSION
	}
}
