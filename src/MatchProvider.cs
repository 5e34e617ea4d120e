/*
 * Declares the abstract operations a concrete match store must supply. These are creating or
 * updating a match while reporting a status, deleting by game and match id, reading a status, and
 * listing all, suspended or finished matches.
 */
using System.Data.SqlClient;

namespace VelveMex.GameManagement
{
	public abstract class MatchProvider
	{
    public abstract IMatch CreateMatch(out VelveMex.GameManagement.Types.MatchCreateStatus status);

    public abstract bool DeleteMatch(int gameID, int matchID);

    public abstract bool GetMatchStatus(int matchID);

    public abstract bool UpdateMatch(out VelveMex.GameManagement.Types.MatchCreateStatus status);

    public abstract System.Collections.ICollection GetAllMatches();

    public abstract System.Collections.ICollection GetAllSuspendedMatches();

    public abstract System.Collections.ICollection GetAllFinischedMatches();
	}
}
