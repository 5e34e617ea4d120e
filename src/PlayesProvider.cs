/*
 * Declares per-user match statistics lookups (counts, score, abandon and suspension indices) and
 * per-match player membership queries and removal, all left for subclasses to implement.
 */
using System.Collections;

namespace VelveMex.GameManagement
{
	public abstract class PlayesProvider
	{
		public PlayesProvider()
		{
		}
		public abstract int GetMatchPlayedCount(string userName);
		public abstract int GetWonMatchCount(string userName);
		public abstract int GetLostMatchCount(string userName);
		public abstract long GetScore(string userName);
		public abstract int GetAbandonCount(string userName);
		public abstract int GetTecnichalAbandonCount(string userName);
		public abstract float  GetFidelityIndex(string userName);
		public abstract float GetSuspensionMatchIndex(string userName);
		public abstract bool IsPlayerInMatch(string userName,int matchID);
		public abstract bool DeletePlayerFromMatch(string userName,int matchID);
		/// <summary>
		/// Players come back as a non-generic ICollection, so callers must cast the elements.
		/// </summary>
		public abstract ICollection GetAllPlayersInMatch(int matchID);
	} 
}
