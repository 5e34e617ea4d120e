/*
 * Server-side model of one seated player. It wraps the connection object for that user, keeps the
 * hand of cards and the personal and match statuses, and turns incoming messages into actions or
 * events. Initialize hooks four handlers onto the user's message events and Destroy removes them,
 * so messages only reach this player between those two calls. Card operations mostly delegate to
 * CardStack and keep the hand in step by adding or removing cards. Profiles are built from the
 * ASP.NET profile and membership providers plus stored statistics, either for this instance or
 * statically by id and name.
 */
using System;
using System.IO;
using System.Web.Profile;
using System.Web.Security;

using log4net;

using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Server;
using VelveMex.GameManagement.Types;
using VelveMex.GameManagement.Gateways;

namespace VelveMex.GameManagement.Server
{
	public class ServerPlayer : BasePlayer
	{
		#region Properties

		public int PlayerID { get { return this.playerID; } set { this.playerID = value; } }
		public CardSet PlayingCardSet { get { return this.playingCardSet; } set { this.playingCardSet = value; } }
		public PlayerPersonalStatus PlayerStatus { get { return this.status; } set { this.status = value; } }
		public PlayerMatchStatus PlayerMatchStatus { get { return this.matchStatus; } set { this.matchStatus = value; } }
		/// <summary>
		/// The status checks all read matchStatus. IsPlaying is true for both IsPlaying and
		/// IsPlayingInTurn, so a player in turn also counts as playing.
		/// </summary>
		public bool IsObserver
		{
			get
			{
				return this.PlayerMatchStatus == PlayerMatchStatus.IsObserving;
			}
		}
		public bool IsInTurn
		{
			get
			{
				return this.PlayerMatchStatus == PlayerMatchStatus.IsPlayingInTurn;
			}
		}
		public bool IsReadyToPlay
		{
			get
			{
				return this.PlayerMatchStatus == PlayerMatchStatus.ReadyToPlay;
			}
		}
		public bool IsPlaying
		{
			get
			{
				return this.PlayerMatchStatus == PlayerMatchStatus.IsPlaying || this.PlayerMatchStatus == PlayerMatchStatus.IsPlayingInTurn;
			}
		}
		public bool CanDiscard { get { return this.canDiscard; } set { this.canDiscard = value; } }
		#endregion

		#region Protected Members
		/// <summary>
		/// Connection used for every outgoing message and the source of the incoming message
		/// events. Being protected, it is reachable from derived classes.
		/// </summary>
		protected ServerUser user;
		#endregion

		#region Private Members
		private ILog logger;
		private int playerID;
		private CardSet playingCardSet;
		private PlayerPersonalStatus status;
		private PlayerMatchStatus matchStatus;
		private bool canDiscard;

		#endregion

		#region Constructors
		/// <summary>
		/// Creates its own ServerUser with both flags false and the Player role, and sets IsAdmin
		/// and IsHiddenObserver false to match.
		/// </summary>
		public ServerPlayer( System.Guid playerId, string username ) : base( playerId, username )
		{
			this.Username = username;
			this.TablePosition = OnTablePosition.None;
			this.PlayerStatus = PlayerPersonalStatus.NotSet;
			this.PlayerMatchStatus = PlayerMatchStatus.NotSet;
			this.playingCardSet = new CardSet();
			this.canDiscard = false;
			this.user = new ServerUser( playerId, username, false, false, UserRole.Player );
			this.logger = LogManager.GetLogger( this.GetType() );
			this.IsAdmin = false;
			this.IsHiddenObserver = false;
		}

		/// <summary>
		/// Takes identity and flags from an existing user, which must not be null; the profile is
		/// not read.
		/// </summary>
		public ServerPlayer( ServerUser user ) : base()
		{
			this.TablePosition = OnTablePosition.None;
			this.PlayerStatus = PlayerPersonalStatus.NotSet;
			this.PlayerMatchStatus = PlayerMatchStatus.NotSet;
			this.playingCardSet = new CardSet();
			this.canDiscard = false;

			this.user = user;
			this.PlayerId = user.UserId;
			this.Username = user.Username;
			this.logger = LogManager.GetLogger( this.GetType() );

			this.IsAdmin = user.IsAdmin;
			this.IsHiddenObserver = user.IsHiddenObserver;
		}
		/// <summary>
		/// PlayerId and Username are assigned before GetProfile runs, because GetProfile looks the
		/// user up by Username and stamps PlayerId into the profile. Moving the call earlier would
		/// query with unset values. Only this constructor copies Role from the user.
		/// </summary>
		public ServerPlayer( ServerUser user, bool readProfile )
			: base()
		{
			this.TablePosition = OnTablePosition.None;
			this.PlayerStatus = PlayerPersonalStatus.NotSet;
			this.PlayerMatchStatus = PlayerMatchStatus.NotSet;
			this.playingCardSet = new CardSet();
			this.canDiscard = false;

			this.user = user;
			this.PlayerId = user.UserId;
			this.Username = user.Username;
			if( readProfile )
			{
				this.Profile = (ServerPlayerProfile)this.GetProfile();
			}
			this.IsAdmin = user.IsAdmin;
			this.IsHiddenObserver = user.IsHiddenObserver;

			this.Role = this.user.Role;
			this.logger = LogManager.GetLogger( this.GetType() );
		}

		#endregion

		#region Private/Protected Message Handlers

		#region User_*MessageReceived
		protected void user_CommandMessageReceived( object sender, MessageEventArgs e )
		{
			IMessage message = e.Message;
			this.ProcessCommandMessage( message );
		}
		protected void user_DocumentMessageReceived( object sender, MessageEventArgs e )
		{
			IMessage message = e.Message;
			this.ProcessDocumentMessage( message );

		}
		protected void user_EventMessageReceived( object sender, MessageEventArgs e )
		{
			IMessage message = e.Message;
			this.ProcessEventMessage( message );

		}
		protected void user_ErrorMessageReceived( object sender, MessageEventArgs e )
		{
			IMessage errorMessage = e.Message;
		}

		#endregion
		protected override void ProcessEventMessage( IMessage eventMessage )
		{
			// We do not have to receive any event message from client
			int eventCode = eventMessage.Code;
		}
		/// <summary>
		/// Only ReadProfile is handled; other command codes are ignored and get no response. The id
		/// parsed from the request is echoed in the response. The profile and match status are this
		/// player's own, and the response goes back on this player's connection.
		/// </summary>
		protected override void ProcessCommandMessage( IMessage commandMessage )
		{
			Guid id = Guid.Empty;
			IMessage responseMessage;
			int code = commandMessage.Code;

			switch( code )
			{
				case (int)GameProtocolMessageCodes.ReadProfile:
					GameProtocolMessageInterpreter.ParseCommandMessageReadProfile( commandMessage, out id );
					ServerPlayerProfile profile = (ServerPlayerProfile)this.GetProfile();
					responseMessage = this.messageFactory.CreateResponseMessageReadProfile( commandMessage, id, profile, this.PlayerMatchStatus );
					this.user.SendMessage( responseMessage );
					break;
			}
		}
		/// <summary>
		/// Chat and trill messages are first echoed unchanged to this player's own connection. They
		/// are then wrapped with this player's id and name and raised as events. Any other document
		/// code is dropped.
		/// </summary>
		protected override void ProcessDocumentMessage( IMessage documentMessage )
		{
			Guid senderID = Guid.Empty;
			string senderName = string.Empty;
			ChatMessageEventArgs chatMessageArgs;
			int code = documentMessage.Code;
			switch( code )
			{
				case (int)GameProtocolMessageCodes.ChatMessage:
					senderID = this.PlayerId;
					senderName = this.Username;

					this.user.SendMessage( documentMessage );
					chatMessageArgs = new ChatMessageEventArgs( senderID, senderName, documentMessage.Body );
					// Send this message to other player, and raise event
					this.OnChatMessageReceived( chatMessageArgs );
					break;
				case (int)GameProtocolMessageCodes.TrillMessage:
					senderID = this.PlayerId;
					senderName = this.Username;

					this.user.SendMessage( documentMessage );
					chatMessageArgs = new ChatMessageEventArgs( senderID, senderName, documentMessage.Body );
					// Send this message to other player, and raise event
					this.OnTrillMessageReceived( chatMessageArgs );
					break;
			}
		}

		#endregion

		#region Abstract Methods Implementations
		/// <summary>
		/// Calling Initialize twice attaches each handler twice, so every message would be
		/// processed twice.
		/// </summary>
		public override void Initialize()
		{
			this.user.CommandMessageReceived += new MessageEventHandler( user_CommandMessageReceived );
			this.user.DocumentMessageReceived += new MessageEventHandler( user_DocumentMessageReceived );
			this.user.EventMessageReceived += new MessageEventHandler( user_EventMessageReceived );
			this.user.ErrorMessageReceived += new MessageEventHandler( user_ErrorMessageReceived );
		}

		/// <summary>
		/// Removal works with fresh delegate instances because delegates compare equal by target
		/// and method.
		/// </summary>
		public override void Destroy()
		{
			this.user.CommandMessageReceived -= new MessageEventHandler( user_CommandMessageReceived );
			this.user.DocumentMessageReceived -= new MessageEventHandler( user_DocumentMessageReceived );
			this.user.EventMessageReceived -= new MessageEventHandler( user_EventMessageReceived );
			this.user.ErrorMessageReceived -= new MessageEventHandler( user_ErrorMessageReceived );
		}

		public override void ChangeStatus( PlayerPersonalStatus status )
		{
			this.status = status;
		}

		public override void ChangeMatchStatus( PlayerMatchStatus matchStatus )
		{
			this.matchStatus = matchStatus;
		}

		public override void SetPosition( OnTablePosition position )
		{
			this.tablePosition = position;
		}

		/// <summary>
		/// Both out sets come back null, assigned only because C# requires every out parameter to
		/// be set. The stack is cut in place and no cards are dealt.
		/// </summary>
		public override void CutCardStack( CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards )
		{
			firstCardSet = null;
			secondCardSet = null;
			cardStack.Cut();
		}

		/// <summary>
		/// Removes the card from the hand and returns the same instance.
		/// </summary>
		public override Card DiscardCard( Card card )
		{
			this.playingCardSet.RemoveCard( card );
			return card;
		}

		public override void DistributesCards( CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, int numOfCards )
		{
			cardStack.GetCardSets( out firstCardSet, out secondCardSet, numOfCards );
		}
		public override void DistributesCards( CardStack cardStack, out Card[] firstCardSet, out Card[] secondCardSet, out Card[] thirdCardSet, out Card[] fourthCardSet, int numOfCards )
		{
			cardStack.GetCardSets( out firstCardSet, out secondCardSet, out thirdCardSet, out fourthCardSet, numOfCards );
		}

		/// <summary>
		/// The score comes from the cards currently in the hand, not from stored statistics.
		/// </summary>
		public override int GetUserScore()
		{
			return this.PlayingCardSet.GetScore();
		}

		public override void MakePozzetti( CardStack cardStack, Card[] currentCards, out Card[] topPozzetto, int numTopPozzetto, out Card[] bottomPozzetto, int numBottomPozzetto )
		{
			cardStack.GetPozzetti( out topPozzetto, numTopPozzetto, out bottomPozzetto, numBottomPozzetto );
		}

		/// <summary>
		/// Every card in the laid-down set is removed from the hand.
		/// </summary>
		public override void PullDownCardSet( CardSet cardSet )
		{
			foreach( Card card in cardSet.ListOfPlayingCards )
			{
				this.playingCardSet.RemoveCard( card );
			}
		}

		public override void Shuffle( CardStack cardStack )
		{
			cardStack.Shuffle();
		}

		public override Card TakeACardFromStack( CardStack cardStack )
		{
			Card card = cardStack.GetCard();
			this.playingCardSet.AddCard( card );
			return card;
		}

		public override void TakeDiscardCardSet( CardSet discardSet )
		{
			foreach( Card card in discardSet.ListOfPlayingCards )
			{
				this.playingCardSet.AddCard( card );
			}
		}

		/// <summary>
		/// HasPozzetto is set only after all cards have been added to the hand.
		/// </summary>
		public override void TakePozzetto( CardSet pozzetto )
		{
			foreach( Card card in pozzetto.ListOfPlayingCards )
			{
				this.playingCardSet.AddCard( card );
			}
			this.HasPozzetto = true;
		}

		/// <summary>
		/// Sets IsPlaying, not IsPlayingInTurn, so IsPlaying becomes true and IsInTurn false.
		/// </summary>
		public override void TurnFor()
		{
			this.matchStatus = PlayerMatchStatus.IsPlaying;
		}
		public override void ReadyToPlay()
		{
			this.matchStatus = PlayerMatchStatus.ReadyToPlay;
		}

		/// <summary>
		/// Reads the card at the last index of the hand. The hand must not be empty, since an empty
		/// set gives index -1.
		/// </summary>
		public override Card GetLastCardTaken()
		{
			return this.PlayingCardSet.GetCard( PlayingCardSet.NumberOfCards - 1 );
		}

		/// <summary>
		/// Replaces the cached Profile on each call. ProfileBase.Create must yield a
		/// ServerPlayerProfile or the cast throws. Membership.GetUser returns null for an unknown
		/// username, which makes the ProviderUserKey read throw. The key is converted to int to
		/// look up stored stats, whose match counts, fidelity index and score are copied onto the
		/// profile.
		/// </summary>
		public override IPlayerProfile GetProfile()
		{
			this.Profile = (ServerPlayerProfile)ProfileBase.Create( this.Username );
			this.Profile.UserId = this.PlayerId;
			this.Profile.Username = this.Username;
			this.Profile.ProviderUserKey = Convert.ToInt32( Membership.GetUser( this.Username ).ProviderUserKey );

			// Get number of played matches
			bool status = false;
			UserStats stats = PlayerDataGateway.GetUserScore( this.Profile.ProviderUserKey, out status );

			((ServerPlayerProfile)this.Profile).MatchPlayedCount = stats.MatchPlayedCount;
			((ServerPlayerProfile)this.Profile).WonMatchCount = stats.WonMatchCount;
			((ServerPlayerProfile)this.Profile).LostMatchCount = stats.LostMatchCount;
			((ServerPlayerProfile)this.Profile).AbandonCount = stats.AbandonCount;
			((ServerPlayerProfile)this.Profile).FidelityIndex = stats.FidelityIndex;
			((ServerPlayerProfile)this.Profile).Score = Convert.ToInt32( stats.Score );

			return this.Profile;
		}

		/// <summary>
		/// Same steps as the instance GetProfile, but for any player by id and name and without
		/// touching an instance's Profile.
		/// </summary>
		public static IPlayerProfile GetProfile( System.Guid playerId, string username )
		{
			ServerPlayerProfile profile = null;
			profile = (ServerPlayerProfile)ProfileBase.Create( username );
			profile.UserId = playerId;
			profile.Username = username;
			profile.ProviderUserKey = Convert.ToInt32( Membership.GetUser( username ).ProviderUserKey );

			// Get number of played matches
			bool status = false;
			UserStats stats = PlayerDataGateway.GetUserScore( profile.ProviderUserKey, out status );

			profile.MatchPlayedCount = stats.MatchPlayedCount;
			profile.WonMatchCount = stats.WonMatchCount;
			profile.LostMatchCount = stats.LostMatchCount;
			profile.AbandonCount = stats.AbandonCount;
			profile.FidelityIndex = stats.FidelityIndex;
			profile.Score = Convert.ToInt32( stats.Score );

			return profile;
		}
		#endregion

		#region Public Members

		/// <summary>
		/// Outgoing chat is sent as a Command-type message carrying the ChatMessage code, while
		/// incoming chat arrives through ProcessDocumentMessage.
		/// </summary>
		public override void SendChatMessage( string message )
		{
			IMessage cmdMessage = new Message( VelveMex.CommunicationLayer.MessageTypes.Command, (int)GameProtocolMessageCodes.ChatMessage );
			cmdMessage.Body = message;
			user.SendMessage( cmdMessage );
		}
		public override void SendTrillMessage( string message )
		{
			IMessage cmdMessage = new Message( VelveMex.CommunicationLayer.MessageTypes.Command, (int)GameProtocolMessageCodes.TrillMessage );
			cmdMessage.Body = message;
			user.SendMessage( cmdMessage );
		}
		/// <summary>
		/// Sends the message as given over this player's connection.
		/// </summary>
		public override void SendMessage( IMessage message )
		{
			this.user.SendMessage( message );
		}
		#endregion
	}
}
