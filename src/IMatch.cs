/*
 * Contract for one match. It exposes the match's identity, type and set counters, along with the
 * calls that drive play, each of which takes the acting player's id. The events it raises cover
 * match and set lifecycle, player joins, leaves, status, seats and turns, chat, and card movement.
 * Most card actions have a matching event, such as DiscardCard with CardDiscarded,
 * TakeACardFromStack with CardTakenFromStack and CutCardStack with CardStackCutted. Player lookups
 * work by id or username, and state checks report started, completed, aborted or suspended.
 * SaveMatchModel and RetrieveMatchModel form a save and restore pair for the match model.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for IMatch.
	/// </summary>
	public interface IMatch
	{
		Guid MatchId { get; }
		string MatchName { get; }
		/// <summary>
		/// MatchType's numeric value equals its player count, for example FourPlayer is 4, and
		/// NotSpecified is 0.
		/// </summary>
		MatchType MatchType { get; }
		MatchSetType MatchSetType { get; }
		int	NumberOfUsers { get; }
		int NumberOfPlayers { get; }
		int NumberOfObservers { get; }
		int NumberOfSets { get; }
		int CurrentSet { get; }

		event MatchEventHandler MatchStarted;
		event MatchEventHandler MatchCompleted;
		event SetEventHandler SetStarted;
		event SetEventHandler SetCompleted;

		event PlayerEventHandler PlayerJoinedMatch;
		event PlayerEventHandler PlayerLeavedMatch;
		event PlayerEventHandler PlayerChangedStatus;
		event PlayerEventHandler PlayerObservingMatch;
		event PlayerEventHandler PlayerSetPosition;
		event PlayerEventHandler PlayerTurnedFor;
		event PlayerEventHandler PlayerReadyToPlay;
		event ChatMessageHandler ChatMessageReceived;

		event CardStackEventHandler CardTakenFromStack;
		event CardEventHandler CardDiscarded;
		event CardSetEventHandler PozzettoTaken;
		event CardSetEventHandler CardSetPulledDown;
		event CardSetEventHandler DiscardSetTaken;

		event CardStackEventHandler CardStackCutted;
		event CardStackEventHandler CardStackShuffled;
		event CardStackEventHandler CardStackDistributed;
		event CardStackEventHandler PozzettiMaked;

		void Initialize();
		void Destroy();

		void JoinMatch(Guid playerId, string username);
		void LeaveMatch(Guid playerId);
		void Shuffle(Guid playerId);
        Card[] CutCardStack(Guid playerId);
		void DistributesCards(Guid playerId, int numOfCardsToDistribute);
		void CreatesPozzetti(Guid playerId);
		Card TakeACardFromStack(Guid playerId);
		Card DiscardCard(Guid playerId, Card card);
		void TakeDiscardCardSet(Guid playerId);
        void PullDownCardSet(Guid playerId, CardSet cardSet);
		void TakePozzetto(Guid playerId);
		void TurnFor(Guid playerId);
		void ReadyToPlay(Guid playerId);
		void ChangeStatus(Guid playerId, PlayerPersonalStatus status);
		void ObserveMatch(Guid playerId);
		void SetPlayerPosition(Guid playerId, OnTablePosition position);

		PlayersCollection GetPlayers();
		IPlayer GetPlayerById(Guid playerId);
		Guid GetPlayerId(string username);

		bool IsPlayerInMatch(Guid playerId);
		bool HasStarted();
		bool IsCompleted();
		bool IsAborted();
		bool IsSuspended();

		void SaveMatchModel();
		void RetrieveMatchModel();

		void SendChatMessage(string message);
	}
}
