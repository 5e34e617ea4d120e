/*
 * Contract for a channel that groups matches. It creates matches, returning their id, and
 * destroys, lists and finds them by id or name. It also tracks and finds its players, relays chat,
 * and raises events when matches change or players join or leave.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for IMatchChannel.
	/// </summary>
	public interface IMatchChannel
	{
		Guid MatchChannelId { get; }
		string MatchChannelName { get; }
        /// <summary>
        /// TorneoID is the only settable member of the contract.
        /// </summary>
        int TorneoID { get; set; }

		event MatchEventHandler MatchCreated;
		event MatchEventHandler MatchDestroyed;
		event MatchEventHandler MatchStatusUpdated;
		event MatchEventHandler MatchStarted;

		event PlayerEventHandler PlayerJoinedChannel;
		event PlayerEventHandler PlayerLeavedChannel;
		event ChatMessageHandler ChatMessageReceived;

		void Initialize();
		void Destroy();

		void JoinMatchChannel(Guid playerId, string username);
		void LeaveMatchChannel(Guid playerId);

		Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers);
		void DestroyMatch(Guid matchId);

		MatchCollection GetMatches();
		IMatch GetMatchById(Guid matchId);
		Guid GetMatchId(string matchName);

		PlayersCollection GetPlayers();
		IPlayer GetPlayerById(Guid playerId);
		Guid GetPlayerId(string username);

		bool IsPlayerInMatchChannel(Guid playerId);

		void SendChatMessage(string message);
	}
}
