/*
 * Holds the data shared by the server-side and client-side views of one match. Declares every
 * IMatch event with a protected virtual OnX raiser, and leaves every action, query and message
 * handler abstract. Subclasses fill the protected counters and the player id list, and call the
 * OnX methods when their transport reports something. ClientMatch, for example, routes each
 * session message by kind into one of the three Process methods, and those methods raise the
 * events. Only player ids are stored here, never player objects.
 */
using System;
using System.Collections.Generic;

using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Base di un match (tavolo), lato server e lato client: dati comuni, eventi di IMatch e i
	/// metodi OnX che li sollevano. I giocatori del match sono tenuti come id in players e risolti
	/// con PlayersDirectory; chi modifica players lo blocca con Monitor.
	/// </summary>
	public abstract class BaseMatch : IMatch
	{
		#region Protected Members
		/// <summary>
		/// Subclasses lock on this list object itself (ClientMatch does so in IsPlayerInMatch,
		/// Destroy and the session join and leave handlers). The reference must therefore stay the
		/// same for readers and writers to share one lock.
		/// </summary>
		protected List<Guid> players;
		/// <summary>
		/// The base class never computes these counters; they stay 0 until a subclass sets them.
		/// ClientMatch sets numOfUsers to players plus observers, for example 4 + 2 = 6.
		/// </summary>
		protected int numOfUsers;
		protected int numOfPlayers;
		protected int numOfObservers;
		/// <summary>
		/// Also left to subclasses: ClientMatch overwrites currentSet with the number parsed from
		/// each SetStarted event.
		/// </summary>
		protected int numberOfSets;
		protected int currentSet;
		/// <summary>
		/// Stays null in the base constructor; the subclass constructor must set it (ClientMatch
		/// sets it to its room).
		/// </summary>
		protected IMatchChannel parentMatchChannel;
		/// <summary>
		/// One factory per match instance; subclasses use it to build the command messages they
		/// send.
		/// </summary>
		protected GameProtocolMessageFactory messageFactory;
		#endregion

		#region Private Members
		private Guid matchId;
		private string matchName;
		private MatchType matchType;
		private MatchSetType matchSetType;
		private bool allowObservers;
		#endregion

		#region Constructors
		/// <summary>
		/// Defaults for a match not yet described by its transport: empty id and name, both type
		/// fields NotSpecified, observers allowed. The counters stay 0 and the parent stays null
		/// until a subclass fills them.
		/// </summary>
		protected BaseMatch()
		{
			this.players = new List<Guid>();
			this.matchId = Guid.Empty;
			this.matchName = string.Empty;
			this.matchType = MatchType.NotSpecified;
			this.matchSetType = MatchSetType.NotSpecified;
			this.allowObservers = true;
			this.messageFactory = new GameProtocolMessageFactory();
		}
		#endregion

		#region Properties
		/// <summary>
		/// MatchId, MatchName and MatchSetType have protected setters, so only subclasses can
		/// change them. MatchType and AllowObservers can be set by any caller.
		/// </summary>
		public Guid MatchId
		{
			get { return this.matchId; }
			protected set { this.matchId = value; }
		}

		public string MatchName
		{
			get { return this.matchName; }
			protected set { this.matchName = value; }
		}

		public MatchType MatchType
		{
			get { return this.matchType; }
			set { this.matchType = value; }
		}

		public MatchSetType MatchSetType
		{
			get { return this.matchSetType; }
			protected set { this.matchSetType = value; }
		}

		public bool AllowObservers
		{
			get { return this.allowObservers; }
			set { this.allowObservers = value; }
		}

		public int NumberOfUsers
		{
			get { return this.numOfUsers; }
		}

		/// <summary>
		/// Virtual so that a subclass can compute the player count; the base simply returns the
		/// stored counter.
		/// </summary>
		public virtual int NumberOfPlayers
		{
			get { return this.numOfPlayers; }
		}

		public int NumberOfObservers
		{
			get { return this.numOfObservers; }
		}

		public int NumberOfSets
		{
			get { return this.numberOfSets; }
		}

		public int CurrentSet
		{
			get { return this.currentSet; }
		}
		#endregion

		#region Events
		public event MatchEventHandler MatchStarted;
		public event MatchEventHandler MatchCompleted;
		public event SetEventHandler SetStarted;
		public event SetEventHandler SetCompleted;

		public event PlayerEventHandler PlayerJoinedMatch;
		public event PlayerEventHandler PlayerLeavedMatch;
		public event PlayerEventHandler PlayerChangedStatus;
		public event PlayerEventHandler PlayerObservingMatch;
		public event PlayerEventHandler PlayerSetPosition;
		public event PlayerEventHandler PlayerTurnedFor;
		public event PlayerEventHandler PlayerReadyToPlay;
		public event ChatMessageHandler ChatMessageReceived;

		public event CardStackEventHandler CardTakenFromStack;
		public event CardEventHandler CardDiscarded;
		public event CardSetEventHandler PozzettoTaken;
		public event CardSetEventHandler CardSetPulledDown;
		public event CardSetEventHandler DiscardSetTaken;

		public event CardStackEventHandler CardStackCutted;
		public event CardStackEventHandler CardStackShuffled;
		public event CardStackEventHandler CardStackDistributed;
		public event CardStackEventHandler PozzettiMaked;
		#endregion

		#region Event Raisers
		/// <summary>
		/// Every raiser follows the same pattern: skip when nobody is subscribed, else call the
		/// handlers synchronously on the current thread with this match as sender. An exception
		/// from a handler reaches whoever called OnX, for example ProcessEventMessage.
		/// </summary>
		protected virtual void OnMatchStarted(MatchEventArgs e)
		{
			if (MatchStarted != null)
				MatchStarted(this, e);
		}

		protected virtual void OnMatchCompleted(MatchEventArgs e)
		{
			if (MatchCompleted != null)
				MatchCompleted(this, e);
		}

		protected virtual void OnSetStarted(SetEventArgs e)
		{
			if (SetStarted != null)
				SetStarted(this, e);
		}

		protected virtual void OnSetCompleted(SetEventArgs e)
		{
			if (SetCompleted != null)
				SetCompleted(this, e);
		}

		protected virtual void OnPlayerJoinedMatch(PlayerEventArgs e)
		{
			if (PlayerJoinedMatch != null)
				PlayerJoinedMatch(this, e);
		}

		protected virtual void OnPlayerLeavedMatch(PlayerEventArgs e)
		{
			if (PlayerLeavedMatch != null)
				PlayerLeavedMatch(this, e);
		}

		protected virtual void OnPlayerChangedStatus(PlayerEventArgs e)
		{
			if (PlayerChangedStatus != null)
				PlayerChangedStatus(this, e);
		}

		protected virtual void OnPlayerObservingMatch(PlayerEventArgs e)
		{
			if (PlayerObservingMatch != null)
				PlayerObservingMatch(this, e);
		}

		protected virtual void OnPlayerSetPosition(PlayerEventArgs e)
		{
			if (PlayerSetPosition != null)
				PlayerSetPosition(this, e);
		}

		protected virtual void OnPlayerTurnedFor(PlayerEventArgs e)
		{
			if (PlayerTurnedFor != null)
				PlayerTurnedFor(this, e);
		}

		protected virtual void OnPlayerReadyToPlay(PlayerEventArgs e)
		{
			if (PlayerReadyToPlay != null)
				PlayerReadyToPlay(this, e);
		}

		protected virtual void OnChatMessageReceived(ChatMessageEventArgs e)
		{
			if (ChatMessageReceived != null)
				ChatMessageReceived(this, e);
		}

		protected virtual void OnCardTakenFromStack(CardStackEventArgs e)
		{
			if (CardTakenFromStack != null)
				CardTakenFromStack(this, e);
		}

		protected virtual void OnCardDiscarded(CardEventArgs e)
		{
			if (CardDiscarded != null)
				CardDiscarded(this, e);
		}

		protected virtual void OnPozzettoTaken(CardSetEventArgs e)
		{
			if (PozzettoTaken != null)
				PozzettoTaken(this, e);
		}

		protected virtual void OnCardSetPulledDown(CardSetEventArgs e)
		{
			if (CardSetPulledDown != null)
				CardSetPulledDown(this, e);
		}

		protected virtual void OnDiscardSetTaken(CardSetEventArgs e)
		{
			if (DiscardSetTaken != null)
				DiscardSetTaken(this, e);
		}

		protected virtual void OnCardStackCutted(CardStackEventArgs e)
		{
			if (CardStackCutted != null)
				CardStackCutted(this, e);
		}

		protected virtual void OnCardStackShuffled(CardStackEventArgs e)
		{
			if (CardStackShuffled != null)
				CardStackShuffled(this, e);
		}

		protected virtual void OnCardStackDistributed(CardStackEventArgs e)
		{
			if (CardStackDistributed != null)
				CardStackDistributed(this, e);
		}

		protected virtual void OnPozzettiMaked(CardStackEventArgs e)
		{
			if (PozzettiMaked != null)
				PozzettiMaked(this, e);
		}
		#endregion

		#region Message Processing
		/// <summary>
		/// One handler per message kind: event, command and document. The base class does no
		/// routing; in ClientMatch, session_MessageReceived picks the handler from the message
		/// type.
		/// </summary>
		protected abstract void ProcessEventMessage(IMessage eventMessage);
		protected abstract void ProcessCommandMessage(IMessage commandMessage);
		protected abstract void ProcessDocumentMessage(IMessage documentMessage);
		#endregion

		#region IMatch
		/// <summary>
		/// In ClientMatch, Initialize is what subscribes to the session, so no events are raised
		/// before it runs. Destroy unsubscribes and clears the player list.
		/// </summary>
		public abstract void Initialize();
		public abstract void Destroy();

		public abstract void JoinMatch(Guid playerId, string username);
		public abstract void LeaveMatch(Guid playerId);
		public abstract void Shuffle(Guid playerId);
		/// <summary>
		/// The card-returning actions may return null on the client: CutCardStack always does, and
		/// TakeACardFromStack does when no valid reply comes.
		/// </summary>
		public abstract Card[] CutCardStack(Guid playerId);
		public abstract void DistributesCards(Guid playerId, int numOfCardsToDistribute);
		public abstract void CreatesPozzetti(Guid playerId);
		public abstract Card TakeACardFromStack(Guid playerId);
		public abstract Card DiscardCard(Guid playerId, Card card);
		public abstract void TakeDiscardCardSet(Guid playerId);
		public abstract void PullDownCardSet(Guid playerId, CardSet cardSet);
		public abstract void TakePozzetto(Guid playerId);
		public abstract void TurnFor(Guid playerId);
		public abstract void ReadyToPlay(Guid playerId);
		public abstract void ChangeStatus(Guid playerId, PlayerPersonalStatus status);
		public abstract void ObserveMatch(Guid playerId);
		public abstract void SetPlayerPosition(Guid playerId, OnTablePosition position);

		/// <summary>
		/// Lookups go through the stored ids; GetPlayerById in ClientMatch does not check
		/// membership of this match.
		/// </summary>
		public abstract PlayersCollection GetPlayers();
		public abstract IPlayer GetPlayerById(Guid playerId);
		public abstract Guid GetPlayerId(string username);

		public abstract bool IsPlayerInMatch(Guid playerId);
		public abstract bool HasStarted();
		public abstract bool IsCompleted();
		public abstract bool IsAborted();
		public abstract bool IsSuspended();

		public abstract void SaveMatchModel();
		public abstract void RetrieveMatchModel();

		public abstract void SendChatMessage(string message);
		#endregion
	}
}
