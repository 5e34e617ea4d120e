/*
 * Holds what the server-side and client-side player objects share: identity, seat, pozzetto flag,
 * profile, admin, hidden-observer and role flags. Declares the IPlayer events, and raisers exist
 * only for chat and trill messages. Every card action, status change and message send is abstract.
 * PlayerId names the player, while ObjectId is fresh for every instance, so two objects for the
 * same player differ only in ObjectId.
 */
using System;

using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Base di un giocatore, lato server e lato client: identita', posto al tavolo, profilo,
	/// ruolo, eventi di IPlayer e i metodi OnX che li sollevano.
	/// </summary>
	public abstract class BasePlayer : IPlayer
	{
		#region Protected Members
		/// <summary>
		/// Protected so subclasses can move the player between seats directly; it is None until a
		/// seat is set.
		/// </summary>
		protected OnTablePosition tablePosition;
		protected GameProtocolMessageFactory messageFactory;
		#endregion

		#region Private Members
		private Guid playerId;
		private string username;
		private Guid objectId;
		private bool hasPozzetto;
		/// <summary>
		/// Null until assigned; code reading Profile must allow for a player without one.
		/// </summary>
		private IPlayerProfile profile;
		private bool isAdmin;
		private bool isHiddenObserver;
		/// <summary>
		/// No constructor assigns isAdmin, isHiddenObserver or role, so they keep their type
		/// defaults (false, false and the default UserRole value) until set.
		/// </summary>
		private UserRole role;
		#endregion

		#region Constructors
		/// <summary>
		/// Chains to the main constructor with an empty id and name, which a subclass or caller
		/// fills in later through the public setters.
		/// </summary>
		protected BasePlayer()
			: this(Guid.Empty, string.Empty)
		{
		}

		/// <summary>
		/// Identity comes from the arguments, while the seat, pozzetto flag and profile always
		/// start empty.
		/// </summary>
		protected BasePlayer(Guid playerId, string username)
		{
			this.playerId = playerId;
			this.username = username;
			// ObjectId identifica questa istanza, non il giocatore.
			this.objectId = Guid.NewGuid();
			this.tablePosition = OnTablePosition.None;
			this.hasPozzetto = false;
			this.profile = null;
			this.messageFactory = new GameProtocolMessageFactory();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Publicly settable, unlike ObjectId; changing it does not change ObjectId.
		/// </summary>
		public Guid PlayerId
		{
			get { return this.playerId; }
			set { this.playerId = value; }
		}

		public string Username
		{
			get { return this.username; }
			set { this.username = value; }
		}

		public OnTablePosition TablePosition
		{
			get { return this.tablePosition; }
			set { this.tablePosition = value; }
		}

		public bool HasPozzetto
		{
			get { return this.hasPozzetto; }
			set { this.hasPozzetto = value; }
		}

		public IPlayerProfile Profile
		{
			get { return this.profile; }
			set { this.profile = value; }
		}

		/// <summary>
		/// Read-only and set once in the constructor, so it can tell apart two objects that carry
		/// the same PlayerId.
		/// </summary>
		public Guid ObjectId
		{
			get { return this.objectId; }
		}

		public bool IsAdmin
		{
			get { return this.isAdmin; }
			set { this.isAdmin = value; }
		}

		public bool IsHiddenObserver
		{
			get { return this.isHiddenObserver; }
			set { this.isHiddenObserver = value; }
		}

		/// <summary>
		/// Ruolo della connessione; Admin indica un ospite in prova (vedi il contenitore).
		/// </summary>
		public UserRole Role
		{
			get { return this.role; }
			set { this.role = value; }
		}
		#endregion

		#region Events
		public event ChatMessageHandler ChatMessageReceived;
		public event ChatMessageHandler TrillMessageReceived;
		public event CardSetEventHandler CardsReceived;
		public event CardEventHandler CardReceivedFromStack;
		public event CardSetEventHandler DiscardSetReceived;
		public event CardSetEventHandler PozzettoReceived;
		#endregion

		#region Event Raisers
		/// <summary>
		/// Raise chat and trill messages synchronously, with this player as sender; both use
		/// ChatMessageEventArgs.
		/// </summary>
		protected virtual void OnChatMessageReceived(ChatMessageEventArgs e)
		{
			if (ChatMessageReceived != null)
				ChatMessageReceived(this, e);
		}

		protected virtual void OnTrillMessageReceived(ChatMessageEventArgs e)
		{
			if (TrillMessageReceived != null)
				TrillMessageReceived(this, e);
		}
		#endregion

		#region Message Processing
		protected abstract void ProcessEventMessage(IMessage eventMessage);
		protected abstract void ProcessCommandMessage(IMessage commandMessage);
		protected abstract void ProcessDocumentMessage(IMessage documentMessage);
		#endregion

		#region IPlayer
		public abstract void Initialize();
		public abstract void Destroy();

		public abstract void Shuffle(CardStack cardStack);
		/// <summary>
		/// Splits the stack into two out arrays of cards. The distribute overloads fill two or four
		/// hands of numOfCards each, and MakePozzetti fills a top and a bottom pile of the given
		/// sizes.
		/// </summary>
		public abstract void CutCardStack(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards);
		public abstract void DistributesCards(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards);
		public abstract void DistributesCards(CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, out Card[] thirdCardSet, out Card[] fourthCardSet, int numOfCards);
		public abstract void MakePozzetti(CardStack cardStack, Card[] currentCards, out Card[] topPozzetto, int numTopPozzetto, out Card[] bottomPozzetto, int numBottomPozzetto);
		public abstract Card TakeACardFromStack(CardStack cardStack);
		public abstract Card DiscardCard(Card card);

		public abstract void TakeDiscardCardSet(CardSet discardSet);
		public abstract void PullDownCardSet(CardSet cardSet);

		public abstract void TakePozzetto(CardSet pozzetto);

		public abstract void TurnFor();

		/// <summary>
		/// Returns the player's score as an int; the scoring rule belongs to each subclass.
		/// </summary>
		public abstract int GetUserScore();

		public abstract void ChangeStatus(PlayerPersonalStatus status);
		public abstract void ChangeMatchStatus(PlayerMatchStatus matchStatus);
		public abstract void ReadyToPlay();
		public abstract void SetPosition(OnTablePosition position);
		/// <summary>
		/// Generic send of an already built protocol message; the chat and trill methods below take
		/// plain text instead.
		/// </summary>
		public abstract void SendMessage(IMessage message);

		public abstract void SendChatMessage(string message);
		public abstract void SendTrillMessage(string message);

		public abstract Card GetLastCardTaken();
		public abstract IPlayerProfile GetProfile();
		#endregion
	}
}
