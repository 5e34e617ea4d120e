/*
 * Holds the data shared by the server-side and client-side views of one room: its id, name and
 * tournament number, its matches, and the ids of the players present. Declares the IMatchChannel
 * events with protected OnX raisers, so only subclasses can raise them. Leaves joining, leaving,
 * match creation and every lookup abstract. In the example client, the events raised here are what
 * the main thread waits on after joining, creating a table or chatting.
 */
using System;
using System.Collections.Generic;

using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Base di un canale (stanza), lato server e lato client: dati comuni, raccolta dei match,
	/// id dei giocatori presenti (risolti con PlayersDirectory), eventi di IMatchChannel e i
	/// metodi OnX che li sollevano.
	/// </summary>
	public abstract class BaseMatchChannel : IMatchChannel
	{
		#region Protected Members
		/// <summary>
		/// Id and name have no public setter, so they only change through subclass code; both start
		/// empty.
		/// </summary>
		protected Guid matchChannelId;
		protected string matchChannelName;
		/// <summary>
		/// Starts at 0 and is publicly settable.
		/// </summary>
		protected int torneoID;
		protected IMatchChannelContainer parentMatchChannelContainer;
		protected MatchCollection matches;
		/// <summary>
		/// Present players as ids only; the player count locks this same list object, so subclasses
		/// changing it should lock it too.
		/// </summary>
		protected List<Guid> players;
		protected GameProtocolMessageFactory messageFactory;
		#endregion

		#region Constructors
		protected BaseMatchChannel()
		{
			this.matchChannelId = Guid.Empty;
			this.matchChannelName = string.Empty;
			this.torneoID = 0;
			this.matches = new MatchCollection();
			this.players = new List<Guid>();
			this.messageFactory = new GameProtocolMessageFactory();
		}
		#endregion

		#region Properties
		public Guid MatchChannelId
		{
			get { return this.matchChannelId; }
		}

		public string MatchChannelName
		{
			get { return this.matchChannelName; }
		}

		public int TorneoID
		{
			get { return this.torneoID; }
			set { this.torneoID = value; }
		}

		/// <summary>
		/// Numero dei match (tavoli) del canale.
		/// </summary>
		public int MatchChannelMatchCount
		{
			get { return this.matches.Count; }
		}

		/// <summary>
		/// Numero dei giocatori presenti nel canale.
		/// </summary>
		public int MatchChannelPlayerCount
		{
			// Taking the lock keeps the count consistent with writers that add or remove ids under
			// the same lock.
			get { lock (this.players) { return this.players.Count; } }
		}
		#endregion

		#region Events
		/// <summary>
		/// MatchStarted here is a room-level event, separate from the MatchStarted event each
		/// BaseMatch declares.
		/// </summary>
		public event MatchEventHandler MatchCreated;
		public event MatchEventHandler MatchDestroyed;
		public event MatchEventHandler MatchStatusUpdated;
		public event MatchEventHandler MatchStarted;

		public event PlayerEventHandler PlayerJoinedChannel;
		public event PlayerEventHandler PlayerLeavedChannel;
		public event ChatMessageHandler ChatMessageReceived;
		#endregion

		#region Event Raisers
		/// <summary>
		/// The raisers call handlers synchronously, with this room as sender; a handler that throws
		/// stops the remaining handlers and reaches the caller.
		/// </summary>
		protected virtual void OnMatchCreated(MatchEventArgs e)
		{
			if (MatchCreated != null)
				MatchCreated(this, e);
		}

		protected virtual void OnMatchDestroyed(MatchEventArgs e)
		{
			if (MatchDestroyed != null)
				MatchDestroyed(this, e);
		}

		protected virtual void OnMatchStatusUpdated(MatchEventArgs e)
		{
			if (MatchStatusUpdated != null)
				MatchStatusUpdated(this, e);
		}

		protected virtual void OnPlayerJoinedChannel(PlayerEventArgs e)
		{
			if (PlayerJoinedChannel != null)
				PlayerJoinedChannel(this, e);
		}

		protected virtual void OnPlayerLeavedChannel(PlayerEventArgs e)
		{
			if (PlayerLeavedChannel != null)
				PlayerLeavedChannel(this, e);
		}

		protected virtual void OnChatMessageReceived(ChatMessageEventArgs e)
		{
			if (ChatMessageReceived != null)
				ChatMessageReceived(this, e);
		}
		#endregion

		#region Message Processing
		protected abstract void ProcessEventMessage(IMessage eventMessage);
		protected abstract void ProcessCommandMessage(IMessage commandMessage);
		protected abstract void ProcessDocumentMessage(IMessage documentMessage);
		#endregion

		#region IMatchChannel
		public abstract void Initialize();
		public abstract void Destroy();

		public abstract void JoinMatchChannel(Guid playerId, string username);
		public abstract void LeaveMatchChannel(Guid playerId);

		/// <summary>
		/// Returns the new match's id; the example uses that id with GetMatchById to recognise its
		/// own table among MatchCreated events.
		/// </summary>
		public abstract Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers);
		/// <summary>
		/// Crea un match di torneo: torneo, sfida e durata del turno viaggiano nei metadati.
		/// </summary>
		public abstract Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers, int torneoID, int sfidaID, int durataTurno);
		/// <summary>
		/// The example calls this before LeaveMatchChannel, so the table is removed while the
		/// client is still in the room.
		/// </summary>
		public abstract void DestroyMatch(Guid matchId);

		public abstract MatchCollection GetMatches();
		public abstract IMatch GetMatchById(Guid matchId);
		public abstract Guid GetMatchId(string matchName);

		public abstract PlayersCollection GetPlayers();
		public abstract IPlayer GetPlayerById(Guid playerId);
		public abstract Guid GetPlayerId(string username);

		public abstract bool IsPlayerInMatchChannel(Guid playerId);

		public abstract void SendChatMessage(string message);
		#endregion
	}
}
