/*
 * Adapts a client communication channel to the match-channel model. The constructor subscribes to
 * the channel's message, user and session events. User events keep a local set of player ids, and
 * session events become match events that add or remove ClientMatch wrappers in the match
 * collection. Outgoing calls create or destroy sessions, with match settings packed into session
 * metadata, or send messages. The two query methods send a command, block for the reply with the
 * same correlation id and parse it with regular expressions; incoming event and document messages
 * are dispatched by their code.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Text;

using log4net;

using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Types;
using VelveMex.Debug;
using System.IO;

namespace VelveMex.GameManagement.Client
{
	public class ClientMatchChannel : BaseMatchChannel
	{
    protected ClientChannel channel;
    private ILog logger;
    private int queriedMatchCount;
    private int queriedPlayersCount;
    

		/// <summary>
		/// The constructor stores a ClientMatchChannelContainer in the base field, which is what
		/// makes this cast hold.
		/// </summary>
		public ClientMatchChannelContainer ParentContainer
		{
      get { return (ClientMatchChannelContainer)parentMatchChannelContainer; }
		}

    public int QueriedMatchCount
    {
      get { return queriedMatchCount; }
      set { queriedMatchCount = value; }
    }

    public int QueriedPlayersCount
    {
      get { return queriedPlayersCount; }
      set { queriedPlayersCount = value; }
    }

    #region Internal management of events from the Game server

    public delegate void UpdateTorneoStatsEventHandler(object sender, string statsModelData);
    public event UpdateTorneoStatsEventHandler UpdateTorneoStats;

    /// <summary>
    /// Raising with no subscribers does nothing; handlers receive the stats text after it has been
    /// decompressed.
    /// </summary>
    protected void OnUpdateTorneoStats(string statsModelData)
    {
      if ( UpdateTorneoStats != null )
        UpdateTorneoStats(this, statsModelData);
    }

    public delegate void TorneoAddToMatchEventHandler(object sender, CommunicationLayer.LeavedMatchEventArgs e);
    public event TorneoAddToMatchEventHandler TorneoAddToMatch;

    protected void OnTorneoAddToMatch(LeavedMatchEventArgs pea)
    {
        if (TorneoAddToMatch != null)  TorneoAddToMatch(this, pea);
    }

    #endregion

    /// <summary>
    /// The match channel takes its id and name from the wrapped channel, and all eight handlers are
    /// attached here, so the instance reacts to channel events without needing Initialize, which
    /// does nothing.
    /// </summary>
    public ClientMatchChannel(ClientChannel channel, ClientMatchChannelContainer parentContainer)
		{
			this.channel = channel;
			this.matchChannelId = channel.ChannelId;
			this.matchChannelName = channel.ChannelName;
			this.parentMatchChannelContainer = parentContainer;
      this.queriedPlayersCount = 0;
      this.queriedMatchCount = 0;

			channel.CommandMessageReceived += new MessageEventHandler(channel_CommandMessageReceived);
			channel.DocumentMessageReceived += new MessageEventHandler(channel_DocumentMessageReceived);
			channel.EventMessageReceived += new MessageEventHandler(channel_EventMessageReceived);
			channel.ErrorMessageReceived += new MessageEventHandler(channel_ErrorMessageReceived);

			channel.UserJoinedChannel += new UserEventHandler(channel_UserJoinedChannel);
			channel.UserLeavedChannel += new UserEventHandler(channel_UserLeavedChannel);
			channel.SessionCreated += new SessionEventHandler(channel_SessionCreated);
			channel.SessionDestroyed += new SessionEventHandler(channel_SessionDestroyed);

			logger = LogManager.GetLogger(GetType());
		}

		#region Internal management of the events from the underlying channel

		protected void channel_UserJoinedChannel(object sender, UserEventArgs e)
		{
			PlayerEventArgs pea = new PlayerEventArgs(e.UserId, e.Username);
			OnPlayerJoinedChannel(pea);
		}
		
		protected void channel_UserLeavedChannel(object sender, UserEventArgs e)
		{
			PlayerEventArgs pea = new PlayerEventArgs(e.UserId, e.Username);
			OnPlayerLeavedChannel(pea);
		}

		/// <summary>
		/// Turns the session's metadata back into the settings that CreateMatch and
		/// ResumeStoredMatch pack with FormatMatchMetadata. The tournament id, challenge id and
		/// turn length don't fit the MatchEventArgs constructor and are set as properties.
		/// </summary>
		protected void channel_SessionCreated(object sender, SessionEventArgs e)
		{
      MatchType matchType = MatchType.NotSpecified;
      MatchSetType matchSetType = MatchSetType.NotSpecified;
      bool allowObservers = true;
      int matchID = -1;
      int torneoID = 0;
      int sfidaID = 0;
      int durataTurno = 120;

      GameProtocolMessageInterpreter.ParseMatchMetadata(e.SessionMetadata, out matchType, out matchSetType, out allowObservers, out matchID, out torneoID, out sfidaID, out durataTurno);

			MatchEventArgs mea = new MatchEventArgs(e.SessionId, e.SessionName, matchType, matchSetType, allowObservers, matchID);
      mea.TorneoID = torneoID;
      mea.SfidaID = sfidaID;
      mea.DurataTurno = durataTurno;
        
			OnMatchCreated(mea);
		}

		/// <summary>
		/// A destroyed session carries only an id and a name, so this event has no match settings.
		/// </summary>
		protected void channel_SessionDestroyed(object sender, SessionEventArgs e)
		{
			MatchEventArgs mea = new MatchEventArgs(e.SessionId, e.SessionName);
			OnMatchDestroyed(mea);
		}

		/// <summary>
		/// Wraps the channel's session for this id in a ClientMatch and initializes it before
		/// copying the event's settings. It is added to the collection before the base
		/// implementation runs, so the match can already be found by id at that point.
		/// </summary>
		protected override void OnMatchCreated(MatchEventArgs e)
		{
			ClientSession session = (ClientSession)channel.GetSessionById(e.MatchId);
			ClientMatch match = new ClientMatch(session, this);
			match.Initialize();
			match.MatchType = e.MatchType;
			match.SetMatchSetType(e.MatchSetType);
      match.TorneoID = e.TorneoID;
      match.SfidaID = e.SfidaID;
      match.DurataTurno = e.DurataTurno;
      matches.AddMatch(match);
			
			base.OnMatchCreated (e);
		}

		/// <summary>
		/// The match is fetched before removal because the lookup would no longer find it
		/// afterwards; the null check covers an id that was never added.
		/// </summary>
		protected override void OnMatchDestroyed(MatchEventArgs e)
		{
			IMatch match = matches.GetMatchById(e.MatchId);
			matches.RemoveMatch(e.MatchId);
			if (match != null) match.Destroy();

			base.OnMatchDestroyed (e);
		}

		/// <summary>
		/// The Contains check keeps each id in the player set at most once, even if a join is
		/// reported twice.
		/// </summary>
		protected override void OnPlayerJoinedChannel(PlayerEventArgs e)
		{
			if (!players.Contains(e.UserId))
				players.Add(e.UserId);

			base.OnPlayerJoinedChannel (e);
		}

		/// <summary>
		/// Removing only when present makes a repeated leave do nothing here.
		/// </summary>
		protected override void OnPlayerLeavedChannel(PlayerEventArgs e)
		{
			if (players.Contains(e.UserId))
				players.Remove(e.UserId);

			base.OnPlayerLeavedChannel (e);
		}

		#endregion

		#region Overrides of IMatchChannel and MatchChannel

		public override void Initialize()
		{
			//nothing to do
		}

		/// <summary>
		/// Empties the player set and destroys the wrapped channel; the match collection is left as
		/// it is.
		/// </summary>
		public override void Destroy()
		{
			players.Clear();

      this.channel.Destroy();
		}

		/// <summary>
		/// A stored match id of -1 and zeros for tournament, challenge and turn length describe a
		/// plain new match. The session id the channel returns is the id under which OnMatchCreated
		/// later registers the match.
		/// </summary>
		public override Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers)
		{
			return channel.CreateSession(matchName, messageFactory.FormatMatchMetadata(matchType, matchSetType, allowObservers, -1, 0, 0, 0));
		}

    public override Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers, int torneoID, int sfidaID, int durataTurno)
    {
      // The tournament, challenge and turn-length arguments go in the metadata.
      return channel.CreateSession(matchName, messageFactory.FormatMatchMetadata(matchType, matchSetType, allowObservers, -1, torneoID, sfidaID, durataTurno));
    }

    /// <summary>
    /// Passes the stored match id instead of -1 and always allows observers; the other settings
    /// stay zero.
    /// </summary>
    public Guid ResumeStoredMatch(string matchName, MatchType matchType, MatchSetType matchSetType, int matchID)
    {
      return channel.CreateSession(matchName, messageFactory.FormatMatchMetadata(matchType, matchSetType, true, matchID, 0, 0, 0));
    }

		/// <summary>
		/// The match leaves the local collection before the channel is asked to destroy the
		/// session.
		/// </summary>
		public override void DestroyMatch(Guid matchId)
		{
			matches.RemoveMatch(matchId);
			channel.DestroySession(matchId);
		}

		public override IMatch GetMatchById(Guid matchId)
		{
			return matches.GetMatchById(matchId);
		}

		public override Guid GetMatchId(string matchName)
		{
			return matches.GetMatchId(matchName);
		}

		/// <summary>
		/// Clears and refills the collection from the channel's current sessions. These rebuilt
		/// matches are initialized but, unlike those made in OnMatchCreated, get no type, set type
		/// or tournament settings. The returned object is the channel's own collection, not a copy.
		/// </summary>
		public override MatchCollection GetMatches()
		{
			matches.ClearMatches();
			SessionCollection sessions = channel.GetSessions();
			foreach (ISession session in sessions)
			{
				ClientMatch match = new ClientMatch((ClientSession)session, this);
				match.Initialize();
				matches.AddMatch(match);
			}

			return matches;
		}

		public override IPlayer GetPlayerById(Guid playerId)
		{
			return PlayersDirectory.GetPlayerById(playerId);
		}

		public override Guid GetPlayerId(string username)
		{
			return PlayersDirectory.GetPlayerId(username);
		}

		/// <summary>
		/// Rebuilds the id set from the channel's users, skipping duplicates, then resolves the ids
		/// to player objects through the directory.
		/// </summary>
		public override PlayersCollection GetPlayers()
		{
			players.Clear();

			UserCollection users = channel.GetUsers();
			foreach (IUser user in users)
				if (!players.Contains(user.UserId))
					players.Add(user.UserId);

			return PlayersDirectory.GetPlayers(players);
		}

		public override void JoinMatchChannel(Guid playerId, string username)
		{
			channel.JoinChannel(playerId, username);
		}

		public override void LeaveMatchChannel(Guid playerId)
		{
			channel.LeaveChannel(playerId);
		}

		public override bool IsPlayerInMatchChannel(Guid playerId)
		{
			lock (players) return players.Contains(playerId);
		}

		/// <summary>
		/// Sent as a Document message with the ChatMessage code, which is the form
		/// ProcessDocumentMessage handles on receipt.
		/// </summary>
		public override void SendChatMessage(string message)
		{
			Message chatMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
			chatMessage.Body = message;

			channel.SendMessage(chatMessage);
		}

    /// <summary>
    /// Sends one command listing the ids, waits for the correlated reply and updates only matches
    /// already known here; ids in the reply with no local match are ignored.
    /// </summary>
    public void QueryMatchInfo(List<Guid> matchIds)
    {
      Message queryMatchInfoMessage = new Message(MessageTypes.Command, (int)GameProtocolMessageCodes.QueryMatchInfo);
      queryMatchInfoMessage.ContainerId = channel.UniqueId;
      StringBuilder ids = new StringBuilder();
      foreach (Guid id in matchIds)
      {
        // Each id is written in N form, 32 hex digits without hyphens. Two ids give two adjacent
        // mid elements, and an empty list sends an empty body.
        ids.AppendFormat("<mid>{0}</mid>", id.ToString("N"));
      }
      queryMatchInfoMessage.Body = ids.ToString();

      channel.SendMessage(queryMatchInfoMessage);
      // Blocks until the reply carrying this message's id as its correlation id arrives.
      IMessage reply = channel.ReceiveMessageByCorrelationId(queryMatchInfoMessage.MessageId);
      // An mn element is read only when its attributes appear in exactly this order, followed by
      // zero or more self-closing us elements; anything else in the body is skipped.
      Regex regexMatchModel = new Regex(@"<mn id=""(?<matchId>[^""]+)"" ty=""(?<type>[^""]+)"" st=""(?<setType>[^""]+)"" ss=""(?<status>[^""]+)"" ns=""(?<numberOfSets>[^""]+)"" cs=""(?<currentSet>[^""]+)"" np=""(?<numberOfPlayers>[^""]+)"" no=""(?<numberOfObservers>[^""]+)"" ao=""(?<allowObservers>[^""]+)"">(?<users>(<us[^/]+ />)*)</mn>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      System.Text.RegularExpressions.MatchCollection collection = regexMatchModel.Matches(reply.Body);
      foreach (Match match in collection)
      {
        Guid matchGuid = Guid.Empty;
        // This local list hides the players field; it receives each match's seat assignments from
        // ParseMatchDetails.
        SortedList<Guid, OnTablePosition> players = new SortedList<Guid, OnTablePosition>();
        MatchType type = MatchType.NotSpecified;
        MatchSetType setType = MatchSetType.NotSpecified;
        MatchStatus matchStatus = MatchStatus.Created;
        bool allowObservers = true;
        int numOfSets = -1;
        int currentSet = -1;
        int numOfPlayers = 0;
        int numOfObservers = 0;
        
        bool deserialized = GameProtocolMessageInterpreter.ParseMatchDetails(match.Value, out matchGuid, out type, out setType, out matchStatus, out allowObservers, out numOfSets, out currentSet, out numOfPlayers, out numOfObservers, out players);
        // Elements that fail to parse are skipped without error.
        if (deserialized)
        {
          ClientMatch theMatch = (ClientMatch)this.GetMatchById(matchGuid);
          if (theMatch != null)
            theMatch.UpdateMatch(type, setType, matchStatus, allowObservers, numOfSets, currentSet, numOfPlayers, numOfObservers, players);
        }
      }
    }

    /// <summary>
    /// Uses the same request-reply pattern as QueryMatchInfo. Each reply fragment matching
    /// MatchDetails.RegularExpression becomes a new MatchDetails in the returned list, which is
    /// untyped and hides the matches field.
    /// </summary>
    public ArrayList QueryPlayerStoredMatches(Guid playerId)
    {
      ArrayList matches = new ArrayList();

      IMessage queryMatchesMessage = messageFactory.CreateCommandMessageQueryPlayerStoredMatches(playerId);
      channel.SendMessage(queryMatchesMessage);
      IMessage reply = channel.ReceiveMessageByCorrelationId(queryMatchesMessage.MessageId);
      System.Text.RegularExpressions.MatchCollection collection = MatchDetails.RegularExpression.Matches(reply.Body);
      foreach (Match match in collection)
      {
        MatchDetails md = new MatchDetails();
        md.Deserialize(match.Value);
        matches.Add(md);
      }

      return matches;
    }

		#endregion

		#region Internal management of messages

		protected void channel_CommandMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage commandMessage = e.Message;
			ProcessCommandMessage(commandMessage);
		}

		protected void channel_DocumentMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage documentMessage = e.Message;
			ProcessDocumentMessage(documentMessage);
		}

		protected void channel_EventMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage eventMessage = e.Message;
			ProcessEventMessage(eventMessage);
		}

		protected void channel_ErrorMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage errorMessage = e.Message;
		}

		/// <summary>
		/// Codes other than the three handled below are ignored.
		/// </summary>
		protected override void ProcessEventMessage(IMessage eventMessage)
		{
			MatchEventArgs mea = null;
			Guid matchId = Guid.Empty;
			Guid playerId = Guid.Empty;
			int position = 0;
      
			int messageCode = eventMessage.Code;
			switch (messageCode)
			{
				case (int)GameProtocolMessageCodes.PlayerPositionSet:
				{
					bool isLeaving = false;
					GameProtocolMessageInterpreter.ParseEventMessagePlayerPositionSet(eventMessage, out playerId, out position, out matchId, out isLeaving);
          // The int from the message is cast directly to OnTablePosition.
          OnTablePosition pos = (OnTablePosition)position;
					IPlayer player = GetPlayerById(playerId);
					// A player missing from the directory is logged and told with no username.
					if (player == null)
						logger.InfoFormat("{0} {1} {2}", playerId, pos, isLeaving);

					mea = new MatchEventArgs(matchId, pos, playerId, player == null ? string.Empty : player.Username, isLeaving);
					OnMatchStatusUpdated(mea);

          break;

				}

        case (int)GameProtocolMessageCodes.UpdateTorneoStats:
        {
            // The body is compressed text, and the decompressed string is passed to subscribers
            // unchanged.
            string statsModelData = emacoo.ZipLib.GetDecompressedString(eventMessage.Body);
            this.OnUpdateTorneoStats(statsModelData);
            break;
        }

        case (int)GameProtocolMessageCodes.TorneoTableAddUserEvent:
        {
            Guid matchGuid = Guid.Empty;
            // Both patterns ignore case, so the mixed-case closing tag still matches. A missing
            // matchguid leaves Guid.Empty, while one that is present but malformed makes the Guid
            // constructor throw FormatException.
            Regex regMatchGuid = new Regex(@"<matchguid>(?<MatchGuid>.+)</matchGuid>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Regex regPosition = new Regex(@"<position>(?<Position>.+)</position>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Match capture = regMatchGuid.Match(eventMessage.Body);
            if (capture.Success)
            {
              matchGuid = new Guid(capture.Groups["MatchGuid"].Value);
            }
            string positionCode = "";
            capture = regPosition.Match(eventMessage.Body);
            if (capture.Success)
            {
              positionCode = capture.Groups["Position"].Value;
            }
            OnTablePosition matchPosition;
            // Codes 1 to 4 map to Nord, Est, Sud and Ovest; for example, a position of 3 gives
            // Sud, and a missing or other value gives None.
            switch (positionCode)
            {
              case "1": matchPosition = OnTablePosition.Nord; break;
              case "2": matchPosition = OnTablePosition.Est; break;
              case "3": matchPosition = OnTablePosition.Sud; break;
              case "4": matchPosition = OnTablePosition.Ovest; break;
              default: matchPosition = OnTablePosition.None; break;
            }
            LeavedMatchEventArgs eventArgs = new LeavedMatchEventArgs();
            eventArgs.MatchGuid = matchGuid;
            // The seat is passed on as its int value.
            eventArgs.Position = (int)matchPosition;
            OnTorneoAddToMatch(eventArgs);
            break;

        }
			}
		}

		protected override void ProcessCommandMessage(IMessage commandMessage)
		{
			int messageCode = commandMessage.Code;
		}

		protected override void ProcessDocumentMessage(IMessage documentMessage)
		{
			int messageCode = documentMessage.Code;
			// Only chat messages are handled; other document codes are dropped.
			switch (messageCode)
			{
				case (int)GameProtocolMessageCodes.ChatMessage:
				{
					// The sender is resolved through the player directory so the chat event
					// carries a username as well as an id (none for a sender not there).
					IPlayer player = GetPlayerById(documentMessage.SenderId);
					ChatMessageEventArgs chatMEA = new ChatMessageEventArgs(documentMessage.SenderId, player == null ? string.Empty : player.Username, documentMessage.Body);
					OnChatMessageReceived(chatMEA);
					
					break;
				}
			}
		}

		#endregion
	}
}
