/*
 * Client view of one table, bound to one ClientSession whose id and name become the match id and
 * name. Actions become command messages from the factory and are sent on the session; only
 * TakeACardFromStack blocks for a reply with a matching correlation id. Initialize subscribes to
 * the session: join and leave keep the players id list, and every message goes through
 * session_MessageReceived to the event, document or command handler, which update status or set
 * number and raise the IMatch events. UpdateMatch replaces the counters and seats in one call.
 * Destroy undoes the subscriptions and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.Client
{
	/// <summary>
	/// Client view of one table (a session of the room): its actions send the matching command
	/// over the session, the server's events on the session raise the IMatch events, and
	/// UpdateMatch takes the details the server gives (QueryMatchInfo).
	/// </summary>
	public class ClientMatch : BaseMatch
	{
		protected ClientSession session;
		private MatchStatus matchStatus;
		/// <summary>
		/// Seats keyed by player id; the whole list is replaced on each UpdateMatch, never edited
		/// in place.
		/// </summary>
		private SortedList<Guid, OnTablePosition> positions;
		private int torneoID;
		private int sfidaID;
		private int durataTurno;

		public ClientMatch(ClientSession session, ClientMatchChannel parentMatchChannel)
		{
			this.session = session;
			this.MatchId = session.SessionId;
			this.MatchName = session.SessionName;
			this.parentMatchChannel = parentMatchChannel;
			// A new table is Created until a MatchStarted or MatchFinished event, or UpdateMatch,
			// changes it; torneoID and sfidaID stay 0 until set.
			this.matchStatus = MatchStatus.Created;
			this.positions = new SortedList<Guid, OnTablePosition>();
			this.durataTurno = 120;
		}

		public MatchStatus MatchStatus { get { return this.matchStatus; } }
		public int TorneoID { get { return this.torneoID; } set { this.torneoID = value; } }
		public int SfidaID { get { return this.sfidaID; } set { this.sfidaID = value; } }
		public int DurataTurno { get { return this.durataTurno; } set { this.durataTurno = value; } }

		/// <summary>
		/// The MatchSetType setter in BaseMatch is protected, so this is the public way to change
		/// it from outside.
		/// </summary>
		public void SetMatchSetType(MatchSetType matchSetType)
		{
			this.MatchSetType = matchSetType;
		}

		/// <summary>
		/// Takes the server's details of the match; players holds the seat of each seated player.
		/// </summary>
		public void UpdateMatch(MatchType matchType, MatchSetType matchSetType, MatchStatus matchStatus, bool allowObservers, int numberOfSets, int currentSet, int numberOfPlayers, int numberOfObservers, SortedList<Guid, OnTablePosition> players)
		{
			this.MatchType = matchType;
			this.MatchSetType = matchSetType;
			this.matchStatus = matchStatus;
			this.AllowObservers = allowObservers;
			this.numberOfSets = numberOfSets;
			this.currentSet = currentSet;
			this.numOfPlayers = numberOfPlayers;
			this.numOfObservers = numberOfObservers;
			// The user count is derived, not sent: for example 2 players and 3 observers give 5.
			this.numOfUsers = numberOfPlayers + numberOfObservers;
			// The SortedList copy constructor takes its own entries, so later changes to the
			// caller's list do not reach this match; a null argument makes that constructor throw
			// ArgumentNullException.
			lock (this.positions)
				this.positions = new SortedList<Guid, OnTablePosition>(players);
		}

		/// <summary>
		/// The seat of the player as the last details told it; None when not seated.
		/// </summary>
		public OnTablePosition GetPlayerPosition(Guid playerId)
		{
			// An unknown id gives None instead of the KeyNotFoundException the indexer alone would
			// throw.
			lock (this.positions)
				return this.positions.ContainsKey(playerId) ? this.positions[playerId] : OnTablePosition.None;
		}

		#region IMatch

		public override void Initialize()
		{
			// All three message kinds share one handler, which dispatches by MessageType. Until
			// this runs, nothing from the session reaches the match.
			session.CommandMessageReceived += new MessageEventHandler(session_MessageReceived);
			session.DocumentMessageReceived += new MessageEventHandler(session_MessageReceived);
			session.EventMessageReceived += new MessageEventHandler(session_MessageReceived);
			session.UserJoinedSession += new UserEventHandler(session_UserJoinedSession);
			session.UserLeavedSession += new UserEventHandler(session_UserLeavedSession);
		}

		public override void Destroy()
		{
			// A new delegate for the same method and target compares equal to the one added in
			// Initialize, so each of these lines removes that subscription.
			session.CommandMessageReceived -= new MessageEventHandler(session_MessageReceived);
			session.DocumentMessageReceived -= new MessageEventHandler(session_MessageReceived);
			session.EventMessageReceived -= new MessageEventHandler(session_MessageReceived);
			session.UserJoinedSession -= new UserEventHandler(session_UserJoinedSession);
			session.UserLeavedSession -= new UserEventHandler(session_UserLeavedSession);
			// After this, IsPlayerInMatch is false for everyone and GetPlayers is built from no
			// ids.
			lock (this.players)
				this.players.Clear();
		}

		public override void JoinMatch(Guid playerId, string username) { session.JoinSession(playerId, username); }
		public override void LeaveMatch(Guid playerId) { session.LeaveSession(playerId); }
		public override void Shuffle(Guid playerId) { session.SendMessage(messageFactory.CreateCommandMessageShuffling(playerId)); }
		public override void DistributesCards(Guid playerId, int numOfCardsToDistribute) { session.SendMessage(messageFactory.CreateCommandMessageDistributeCards(playerId)); }
		public override void CreatesPozzetti(Guid playerId) { session.SendMessage(messageFactory.CreateCommandMessageMakePozzetti(playerId)); }
		public override void TakeDiscardCardSet(Guid playerId) { session.SendMessage(messageFactory.CreateCommandMessageTakeDiscardSet(playerId)); }
		public override void PullDownCardSet(Guid playerId, CardSet cardSet) { session.SendMessage(messageFactory.CreateCommandMessagePullDownCardSet(playerId, cardSet)); }
		public override void ReadyToPlay(Guid playerId) { session.SendMessage(messageFactory.CreateCommandMessageReadyToPlay(playerId)); }
		/// <summary>
		/// The status and seat enums travel as their int values.
		/// </summary>
		public override void ChangeStatus(Guid playerId, PlayerPersonalStatus status) { session.SendMessage(messageFactory.CreateCommandMessagePlayerChangeStatus(playerId, (int)status)); }
		public override void ObserveMatch(Guid playerId) { session.SendMessage(messageFactory.CreateCommandMessagePlayerObservingMatch(playerId)); }
		public override void SetPlayerPosition(Guid playerId, OnTablePosition position) { session.SendMessage(messageFactory.CreateCommandMessageSetPlayerPosition(playerId, (int)position)); }

		/// <summary>
		/// The server tells the cut to the table as an event and sends no cards back: null.
		/// </summary>
		public override Card[] CutCardStack(Guid playerId)
		{
			session.SendMessage(messageFactory.CreateCommandMessageCutCardStack(playerId));
			// The cut result is not returned; other clients learn of it through the
			// CardStackCutted event.
			return null;
		}

		/// <summary>
		/// Waits for the server's reply; null when none came.
		/// </summary>
		public override Card TakeACardFromStack(Guid playerId)
		{
			IMessage request = messageFactory.CreateCommandMessageTakeCardFromStack(playerId);
			session.SendMessage(request);
			// Blocks until the session returns a message whose correlation id is this request's
			// id. The card is the first match of Card.RegularExpression in the reply body. A null
			// reply is matched against an empty string, so it yields null rather than an
			// exception.
			IMessage reply = session.ReceiveMessageByCorrelationId(request.MessageId);
			Match m = Card.RegularExpression.Match(reply != null ? reply.Body : "");
			if (!m.Success)
				return null;
			Card card = new Card();
			card.Deserialize(m.Value);
			return card;
		}

		public override Card DiscardCard(Guid playerId, Card card)
		{
			session.SendMessage(messageFactory.CreateCommandMessageDiscardCard(playerId, card));
			// Returns the card passed in, not a server answer; the server's view comes back later
			// as a CardDiscarded event.
			return card;
		}

		/// <summary>
		/// The server hands the pozzetto over and turns by itself: no command asks for them.
		/// </summary>
		public override void TakePozzetto(Guid playerId) { throw new NotSupportedException("The server hands the pozzetto over."); }
		/// <summary>
		/// Calling any of these four methods on the client throws, so code that works with any
		/// IMatch must not call them on a ClientMatch.
		/// </summary>
		public override void TurnFor(Guid playerId) { throw new NotSupportedException("The server gives the turn."); }
		public override void SaveMatchModel() { throw new NotSupportedException("The server saves the match."); }
		public override void RetrieveMatchModel() { throw new NotSupportedException("The server restores the match."); }

		public override PlayersCollection GetPlayers() { return PlayersDirectory.GetPlayers(players); }
		/// <summary>
		/// Looks the id up in the global directory, so it can return a player who is not at this
		/// table; IsPlayerInMatch is the membership test.
		/// </summary>
		public override IPlayer GetPlayerById(Guid playerId) { return PlayersDirectory.GetPlayerById(playerId); }
		public override Guid GetPlayerId(string username) { return PlayersDirectory.GetPlayerId(username); }
		public override bool IsPlayerInMatch(Guid playerId) { lock (players) return players.Contains(playerId); }

		/// <summary>
		/// These read only matchStatus, which changes through the MatchStarted and MatchFinished
		/// events or UpdateMatch.
		/// </summary>
		public override bool HasStarted() { return matchStatus == MatchStatus.Started; }
		public override bool IsCompleted() { return matchStatus == MatchStatus.Completed; }
		public override bool IsAborted() { return matchStatus == MatchStatus.Aborted; }
		public override bool IsSuspended() { return matchStatus == MatchStatus.Suspended; }

		public override void SendChatMessage(string message)
		{
			// Chat goes out as a Document message with the ChatMessage code and the raw text as
			// body; its echo comes back through ProcessDocumentMessage.
			Message chatMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
			chatMessage.Body = message;
			session.SendMessage(chatMessage);
		}

		#endregion

		#region Events from the session

		private void session_UserJoinedSession(object sender, UserEventArgs e)
		{
			// A repeated join adds no duplicate id, but PlayerJoinedMatch is still raised each
			// time.
			lock (players)
				if (!players.Contains(e.UserId))
					players.Add(e.UserId);
			OnPlayerJoinedMatch(new PlayerEventArgs(e.UserId, e.Username));
		}

		private void session_UserLeavedSession(object sender, UserEventArgs e)
		{
			// Removing an absent id does nothing, but PlayerLeavedMatch is still raised.
			lock (players)
				players.Remove(e.UserId);
			OnPlayerLeavedMatch(new PlayerEventArgs(e.UserId, e.Username));
		}

		private void session_MessageReceived(object sender, MessageEventArgs e)
		{
			// Every type other than Event and Document, including unknown ones, goes to
			// ProcessCommandMessage, which ignores it.
			if (e.Message.MessageType == MessageTypes.Event)
				ProcessEventMessage(e.Message);
			else if (e.Message.MessageType == MessageTypes.Document)
				ProcessDocumentMessage(e.Message);
			else
				ProcessCommandMessage(e.Message);
		}

		protected override void ProcessEventMessage(IMessage eventMessage)
		{
			Guid playerId;
			// The player id is parsed before the switch for every event code. If the directory
			// does not know that player, the username is empty.
			GameProtocolMessageInterpreter.ParseEventMessagePlayer(eventMessage, out playerId);
			IPlayer player = GetPlayerById(playerId);
			string username = player != null ? player.Username : string.Empty;

			switch (eventMessage.Code)
			{
				case (int)GameProtocolMessageCodes.MatchStarted:
					matchStatus = MatchStatus.Started;
					OnMatchStarted(new MatchEventArgs(this));
					break;
				case (int)GameProtocolMessageCodes.MatchFinished:
					matchStatus = MatchStatus.Completed;
					OnMatchCompleted(new MatchEventArgs(this));
					break;
				case (int)GameProtocolMessageCodes.SetStarted:
					// Overwrites currentSet with the set number in the message; SetCompleted then
					// reports whatever number was last stored.
					GameProtocolMessageInterpreter.ParseEventMessageSetStarted(eventMessage, out currentSet);
					OnSetStarted(new SetEventArgs(MatchId, MatchName, MatchSetType, currentSet));
					break;
				case (int)GameProtocolMessageCodes.SetCompleted:
					OnSetCompleted(new SetEventArgs(MatchId, MatchName, MatchSetType, currentSet));
					break;
				case (int)GameProtocolMessageCodes.CardStackShuffled: OnCardStackShuffled(new CardStackEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.CardStackCutted: OnCardStackCutted(new CardStackEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.CardsDistributed: OnCardStackDistributed(new CardStackEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PozzettiMaked: OnPozzettiMaked(new CardStackEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.CardTakenFromStack: OnCardTakenFromStack(new CardStackEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.DiscardSetTaken: OnDiscardSetTaken(new CardSetEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PozzettoTaken: OnPozzettoTaken(new CardSetEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PlayerTurnedFor: OnPlayerTurnedFor(new PlayerEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PlayerReadyToPlay: OnPlayerReadyToPlay(new PlayerEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PlayerObservingMatch: OnPlayerObservingMatch(new PlayerEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PlayerChangedStatus: OnPlayerChangedStatus(new PlayerEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.PlayerPositionSet: OnPlayerSetPosition(new PlayerEventArgs(playerId, username)); break;
				case (int)GameProtocolMessageCodes.CardDiscarded:
				{
					Card card;
					// The discard is parsed with the command parser, which sets playerId again;
					// username still comes from the lookup made before the switch.
					GameProtocolMessageInterpreter.ParseCommandMessageDiscardCard(eventMessage, out playerId, out card);
					OnCardDiscarded(new CardEventArgs(playerId, username, card));
					break;
				}
			}
		}

		/// <summary>
		/// Commands arriving from the server are ignored on the client.
		/// </summary>
		protected override void ProcessCommandMessage(IMessage commandMessage)
		{
		}

		/// <summary>
		/// The table's chat and the card sets pulled down (the server sends them to the whole table).
		/// </summary>
		protected override void ProcessDocumentMessage(IMessage documentMessage)
		{
			// The sender lookup serves the chat case; an unknown sender gives an empty username.
			IPlayer player = GetPlayerById(documentMessage.SenderId);
			switch (documentMessage.Code)
			{
				case (int)GameProtocolMessageCodes.ChatMessage:
					OnChatMessageReceived(new ChatMessageEventArgs(documentMessage.SenderId, player != null ? player.Username : string.Empty, documentMessage.Body));
					break;
				case (int)GameProtocolMessageCodes.PullDownCardSet:
				{
					Guid playerId;
					CardSet cardSet;
					GameProtocolMessageInterpreter.ParseCommandMessagePullDownCardSet(documentMessage, out playerId, out cardSet);
					// For a pulled-down set, the player comes from the id inside the message, not
					// from the sender, so the lookup is repeated.
					player = GetPlayerById(playerId);
					OnCardSetPulledDown(new CardSetEventArgs(playerId, player != null ? player.Username : string.Empty, cardSet));
					break;
				}
			}
		}

		#endregion
	}
}
