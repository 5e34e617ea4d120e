/*
 * Wraps a communication-layer ServerChannel as a match channel. Its constructors subscribe to the
 * channel's message, user and session events, and the handlers turn these into base-class player
 * and match events while keeping the player id list and the match collection in step. Command
 * messages answer match-detail and stored-match queries, and chat documents are relayed to
 * everyone. For tournaments, StartTurno creates one four-player match per challenge, sends each
 * player their seat, and starts a once-per-second timer. When the round's duration in ticks runs
 * out, CloseMatches flags the tournament matches as being in their last turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Runtime.InteropServices;
using System.Data;
using System.Timers;

using log4net;

using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Server;

using VelveMex.GameManagement.Types;
using VelveMex.GameManagement.Gateways;

using BurracowebTorneoObjects;
using NetDevelop;

namespace VelveMex.GameManagement.Server
{
	public class ServerMatchChannel: BaseMatchChannel
	{
		/// <summary>
		/// Assigned at the end of each constructor and used by the timer handler to log failures.
		/// </summary>
		private ILog logger = null; // codice per il log

		#region Properties
		/// <summary>
		/// Casts the base-class container reference that both constructors assign.
		/// </summary>
		public ServerMatchChannelContainer ParentContainer { get { return (ServerMatchChannelContainer)parentMatchChannelContainer; } }
		#endregion

		/// <summary>
		/// Every session, join, leave and send in this class goes through this channel.
		/// </summary>
		protected ServerChannel channel = null;
		
		/// <summary>
		/// Used only by the stored-match query in ProcessCommandMessage.
		/// </summary>
		protected MatchDataGateway matchDataGateway = null;

		/// <summary>
		/// Counts timer ticks of about one second since StartTurno reset it. It is incremented on
		/// the timer's thread-pool thread.
		/// </summary>
		public int turnoElapsedTime;
		/// <summary>
		/// Copied from the tournament in StartTurno and compared with turnoElapsedTime on each
		/// tick.
		/// </summary>
		private int durataTurno;
		/// <summary>
		/// Replaced by each StartTurno, then stopped and disposed in Destroy.
		/// </summary>
		private System.Timers.Timer turnoTimer;

		/// <summary>
		/// Used for a channel outside any tournament, so torneoID is 0. Apart from that it matches
		/// the other constructor step for step, so a change to the subscriptions belongs in both.
		/// </summary>
		public ServerMatchChannel(ServerChannel channel, ServerMatchChannelContainer parentContainer)
		{
			torneoID = 0;

			this.channel = channel;

			matchChannelId = channel.ChannelId;
			matchChannelName = channel.ChannelName;

			parentMatchChannelContainer = parentContainer;

			channel.CommandMessageReceived += new MessageEventHandler(channel_CommandMessageReceived);
			channel.DocumentMessageReceived += new MessageEventHandler(channel_DocumentMessageReceived);
			channel.EventMessageReceived += new MessageEventHandler(channel_EventMessageReceived);
			channel.ErrorMessageReceived += new MessageEventHandler(channel_ErrorMessageReceived);

			channel.UserJoinedChannel += new UserEventHandler(channel_UserJoinedChannel);
			channel.UserLeavedChannel += new UserEventHandler(channel_UserLeavedChannel);

			channel.SessionCreated += new SessionEventHandler(channel_SessionCreated);
			channel.SessionDestroyed += new SessionEventHandler(channel_SessionDestroyed);

			matchDataGateway = new MatchDataGateway();

			logger = LogManager.GetLogger(GetType()); // inizializzazione log
		}

		/// <summary>
		/// Same as the first constructor, but it records the given tournament id.
		/// </summary>
		public ServerMatchChannel(ServerChannel channel, ServerMatchChannelContainer parentContainer, int torneoID)
		{
			this.torneoID = torneoID;

			this.channel = channel;

			matchChannelId = channel.ChannelId;
			matchChannelName = channel.ChannelName;

			parentMatchChannelContainer = parentContainer;

			channel.CommandMessageReceived += new MessageEventHandler(channel_CommandMessageReceived);
            channel.DocumentMessageReceived += new MessageEventHandler(channel_DocumentMessageReceived);
			channel.EventMessageReceived += new MessageEventHandler(channel_EventMessageReceived);
			channel.ErrorMessageReceived += new MessageEventHandler(channel_ErrorMessageReceived);

			channel.UserJoinedChannel += new UserEventHandler(channel_UserJoinedChannel);
			channel.UserLeavedChannel += new UserEventHandler(channel_UserLeavedChannel);

			channel.SessionCreated += new SessionEventHandler(channel_SessionCreated);
			channel.SessionDestroyed += new SessionEventHandler(channel_SessionDestroyed);

			matchDataGateway = new MatchDataGateway();

			logger = LogManager.GetLogger(GetType()); // inizializzazione log
		}

		/// <summary>
		/// Passes on only the id and name; the OnPlayerJoinedChannel override records the id.
		/// </summary>
		protected void channel_UserJoinedChannel(object sender, UserEventArgs e)
		{
			PlayerEventArgs ea = new PlayerEventArgs(e.UserId, e.Username);

			OnPlayerJoinedChannel(ea);
		}

		protected void channel_UserLeavedChannel(object sender, UserEventArgs e)
		{
			PlayerEventArgs ea = new PlayerEventArgs(e.UserId, e.Username);

			OnPlayerLeavedChannel(ea);
		}

		/// <summary>
		/// These initial values never reach the event args, because C# requires the parser to
		/// assign every out argument.
		/// </summary>
		protected void channel_SessionCreated(object sender, SessionEventArgs e)
		{
			MatchType matchType = MatchType.NotSpecified;
			MatchSetType matchSetType = MatchSetType.NotSpecified;
			bool allowObservers = true;
			int matchID = -1;
			int torneoId = 0;
			int sfidaId = 0;
			int durataTurno = 120;

			GameProtocolMessageInterpreter.ParseMatchMetadata(e.SessionMetadata, out matchType, out matchSetType, out allowObservers, out matchID, out torneoId, out sfidaId, out durataTurno);

			// matchID is the stored id from the metadata. The metadata-writing CreateMatch
			// overload always sends -1 here.
			MatchEventArgs ea = new MatchEventArgs(e.SessionId, e.SessionName, matchType, matchSetType, allowObservers, matchID);
			ea.TorneoID = torneoId;
			ea.SfidaID = sfidaId;
			ea.DurataTurno = durataTurno;

			OnMatchCreated(ea);
		}

		protected void channel_SessionDestroyed(object sender, SessionEventArgs e)
		{
			// Carries only the id and name, which is all OnMatchDestroyed needs.
			MatchEventArgs ea = new MatchEventArgs(e.SessionId, e.SessionName);

			OnMatchDestroyed(ea);
		}

		protected override void OnMatchCreated(MatchEventArgs e)
		{
			// add match to container if not already added
			if(matches.ContainsMatch(e.MatchId) == false)
			{
				ISession session = channel.GetSessionById(e.MatchId);

				ServerMatch newMatch = null;

				// A new match calls Initialize before it gets its type and set type. A restored
				// one gets its stored int id (MatchID, unlike the Guid MatchId) and its observer
				// option before Initialize.
				if (e.IsRestored == false)
				{
					newMatch = new ServerMatch((ServerSession)session, this);
					newMatch.Initialize();
					newMatch.MatchType = e.MatchType;
					newMatch.SetMatchSetType(e.MatchSetType);

					// set match options ***************************************
					newMatch.AllowObservers = e.AllowObservers;
				}
				else
				{
					newMatch = new ServerMatch(e.MatchID, (ServerSession)session, this);

					// set match options ***************************************
					newMatch.AllowObservers = e.AllowObservers;

					newMatch.Initialize();
				}

				// Tournament fields are set after Initialize in both branches, so Initialize
				// cannot see them.
				newMatch.TorneoID = e.TorneoID;
				newMatch.SfidaID = e.SfidaID;
				newMatch.DurataTurno = e.DurataTurno;

				// The match is added last, so GetMatchById returns null for it until this point.
				matches.AddMatch(newMatch);
			}

			// call parent function
			base.OnMatchCreated(e);
		}

		protected override void OnMatchDestroyed(MatchEventArgs e)
		{
			// remove match from container if present
			if(matches.ContainsMatch(e.MatchId) == true)
			{
				IMatch match = matches.GetMatchById(e.MatchId);
				
				matches.RemoveMatch(e.MatchId);
				
				match.Destroy();
			}

			// call parent function
			base.OnMatchDestroyed(e);
		}

		protected override void OnPlayerJoinedChannel(PlayerEventArgs e)
		{
			// Each id is stored at most once. The lock on players is held only around the Add
			// itself.
			if(players.Contains(e.UserId) == false)
			{
				System.Threading.Monitor.Enter(players);
				players.Add(e.UserId);
				System.Threading.Monitor.Exit(players);
			}

			// call parent function
			base.OnPlayerJoinedChannel (e);		
		}

		protected override void OnPlayerLeavedChannel(PlayerEventArgs e)
		{
			// Ids that are not in the list are ignored; the base handler still runs.
			if(players.Contains(e.UserId) == true) 
			{
				System.Threading.Monitor.Enter(players);
				players.Remove(e.UserId);
				System.Threading.Monitor.Exit(players);
			}

			// call parent function
			base.OnPlayerLeavedChannel (e);
		}

		/// <summary>
		/// Each message type is routed to its own Process method.
		/// </summary>
		private void channel_CommandMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage message = e.Message;
			ProcessCommandMessage(message);
		}

		private void channel_DocumentMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage message = e.Message;
			ProcessDocumentMessage(message);
		}

		private void channel_EventMessageReceived(object sender, MessageEventArgs e)
		{
			IMessage message = e.Message;
			ProcessEventMessage(message);
		}

		private void channel_ErrorMessageReceived(object sender, MessageEventArgs e)
		{
            IMessage message = e.Message;
		}

		protected override void ProcessEventMessage(IMessage eventMessage)
		{
			Guid playerId = Guid.Empty;
			Guid matchId = Guid.Empty;
			String messageBody = String.Empty;

			int code = eventMessage.Code;
		}

		/// <summary>
		/// Handles two command codes; any other code gets no reply.
		/// </summary>
		protected override void ProcessCommandMessage(IMessage commandMessage)
		{
			// process command message
			Guid playerId = Guid.Empty;

			int code = commandMessage.Code;
            List<Guid> matchList = null;
            IMessage responseMessage = null;
            StringBuilder sb = null;

			switch(code)
			{
				// The reply is a Document with the same code. CorrelationId ties it to the request
				// and DestinationId sends it back to the asker.
				case (int)GameProtocolMessageCodes.QueryMatchInfo:
                    // modificato per avere i dati di + tavoli contemporaneamente
					matchList = null;
					GameProtocolMessageInterpreter.ParseCommandMessageQueryMatchInfo(commandMessage, out matchList);

					responseMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.QueryMatchInfo);
					responseMessage.ContainerId = channel.UniqueId;
					responseMessage.CorrelationId = commandMessage.MessageId;
					responseMessage.DestinationId = commandMessage.SenderId;
                    sb = new StringBuilder();

                    // Details of the found matches are concatenated without a separator, and
                    // unknown ids are skipped. For example, three ids with one unknown give two
                    // detail blocks back to back. If none are found, the reply still goes out with
                    // an empty body.
                    foreach (Guid matchId in matchList)
                    {
					    ServerMatch match = (ServerMatch)GetMatchById(matchId);

					    if (match != null)
				        {
                            sb.Append(match.GetMatchDetails());
					    }
				    }

                    responseMessage.Body = sb.ToString();

					channel.SendMessage(responseMessage);
                    break;

                case (int)GameProtocolMessageCodes.QueryPlayerStoredMatches:
                    // The sender is the player whose stored matches are listed; if the directory
                    // does not know the sender, no reply is sent.
                    playerId = commandMessage.SenderId;

                    ServerPlayer player = (ServerPlayer)GetPlayerById(playerId);

                    if (player != null)
                    {
                        // The store is queried by the profile's ProviderUserKey, not by the Guid
                        // player id.
                        int userId = player.Profile.ProviderUserKey;

                        ArrayList storedMatches = matchDataGateway.GetAllStoredMatches(userId);

                        responseMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.QueryPlayerStoredMatches);
                        responseMessage.ContainerId = channel.UniqueId;
                        responseMessage.CorrelationId = commandMessage.MessageId;
                        responseMessage.DestinationId = commandMessage.SenderId;
                        
                        StringBuilder sb2 = new StringBuilder();

                        foreach (MatchDetails details in storedMatches)
                        {
                            sb2.Append(details.Serialize());
                        }

                        responseMessage.Body = sb2.ToString();

                        channel.SendMessage(responseMessage);
                        
                    }
					break;
			}
		}

		protected override void ProcessDocumentMessage(IMessage documentMessage)
		{
			// process document message

            int code = documentMessage.Code;

            // Only chat is handled. The message is relayed unchanged before the local event fires,
            // and a sender the directory does not know gets an empty username in the event.
            switch (code)
            {
                case (int)GameProtocolMessageCodes.ChatMessage:
                    IPlayer sender = GetPlayerById(documentMessage.SenderId);
                    channel.SendMessageToAll(documentMessage);
                    ChatMessageEventArgs e = new ChatMessageEventArgs(documentMessage.SenderId, sender != null ? sender.Username : string.Empty, documentMessage.Body);
                    OnChatMessageReceived(e);
                    break;
            }
		}

		public override void Initialize()
		{
		}

		/// <summary>
		/// Clears the player ids, destroys the channel and stops any round timer. Matches still in
		/// the container are not destroyed here.
		/// </summary>
		public override void Destroy()
		{
			// clear collections
			players.Clear();
			
			// destroy channel
			channel.Destroy();

			if (turnoTimer != null) { turnoTimer.Stop(); turnoTimer.Dispose(); }
        }

		/// <summary>
		/// Creates the session without metadata. OnMatchCreated is then called directly, so the
		/// match is in the container when this returns.
		/// </summary>
		public override Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers)
		{
			// create named match
			System.Guid matchId = channel.CreateSession(matchName);
			
			// raise event to add match to container if not already added
			MatchEventArgs ea = new MatchEventArgs(matchId, matchName);

			OnMatchCreated(ea);
			return matchId;
		}

        /// <summary>
        /// The metadata is written with matchID -1, in the format that channel_SessionCreated
        /// parses back.
        /// </summary>
        public override Guid CreateMatch(string matchName, MatchType matchType, MatchSetType matchSetType, bool allowObservers, int torneoID, int sfidaID, int durataTurno)
        {
            // create named match
            System.Guid matchId = channel.CreateSession(matchName, messageFactory.FormatMatchMetadata(matchType, matchSetType, allowObservers, -1, torneoID, sfidaID, durataTurno));

            // raise event to add match to container if not already added
            MatchEventArgs ea = new MatchEventArgs(matchId, matchName);
            // These are also set on the args because OnMatchCreated reads the tournament fields
            // from the args, not from the metadata.
            ea.TorneoID = torneoID;
            ea.SfidaID = sfidaID;
            ea.DurataTurno = durataTurno;

            OnMatchCreated(ea);

            return matchId;
        }

		/// <summary>
		/// The container entry is removed before the session is destroyed, so the match is
		/// destroyed here: the SessionDestroyed handler no longer finds it.
		/// </summary>
		public override void DestroyMatch(Guid matchId)
		{
                // If the id is unknown, match is null and only the removal and session destroy
                // take effect.
                IMatch match = matches.GetMatchById(matchId);
				matches.RemoveMatch(matchId);
				channel.DestroySession(matchId);
				if (match != null) match.Destroy();
		}

		/// <summary>
		/// Looks the player up in the shared PlayersDirectory, which is not limited to this
		/// channel; IsPlayerInMatchChannel checks membership.
		/// </summary>
		public override IPlayer GetPlayerById(Guid playerId)
		{
			IPlayer player = PlayersDirectory.GetPlayerById(playerId);
			
			return player;
		}

		public override Guid GetPlayerId(String username)
		{
			Guid playerId = PlayersDirectory.GetPlayerId(username);

			return playerId;
		}
		public override bool IsPlayerInMatchChannel(Guid playerId)
		{
			return players.Contains(playerId);
		}

		public override PlayersCollection GetPlayers()
		{
			// Maps this channel's stored ids through the directory.
			PlayersCollection collection = PlayersDirectory.GetPlayers(players);

			return collection;
		}

		public override MatchCollection GetMatches()
		{
			// Returns the field itself, so callers see later additions and removals.
			return matches;
		}

		public override void JoinMatchChannel(Guid playerId, string username)
		{
			// The players list changes only when the channel raises UserJoinedChannel, not here.
			channel.JoinChannel(playerId, username);
		}

		public override void LeaveMatchChannel(Guid playerId)
		{
			channel.LeaveChannel(playerId);
		}

		public override IMatch GetMatchById(Guid matchId)
		{
			IMatch match = matches.GetMatchById(matchId);

			return match;
		}

		public override Guid GetMatchId(string matchName)
		{
			Guid matchId = matches.GetMatchId(matchName);

			return matchId;
		}

		public override void SendChatMessage(string message)
		{
			// No DestinationId is set; the message is sent through SendMessageToAll.
			Message m = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
			m.Body = message;
			channel.SendMessageToAll(m);
		}

		public void SendMessageToAll(IMessage message)
		{
            channel.SendMessageToAll(message);
		}

        /// <summary>
        /// Builds one self-closing score element per standings row. coppia joins the two usernames
        /// with a hyphen and pg is the given round, so users a and b in round 3 give coppia="a-b"
        /// pg="3". The compressed text is broadcast as an Event.
        /// </summary>
        public void UpdateTorneoStats(int torneoID, int turno)
         {
            DataTable tabella = TorneoClassifica.GetDTClassifica(torneoID);
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < tabella.Rows.Count; i++)
            {
                DataRow coppia = tabella.Rows[i];
                sBuilder.AppendFormat("<score coppia=\"{0}\" pg=\"{1}\" vp=\"{2}\" risultato=\"{3}\" girone=\"{4}\" />",
                    coppia["usernameI"] + "-" + coppia["usernameII"],
                    turno,
                    coppia["vp"],
                    coppia["risultato"],
                    coppia["girone"]);
            }
            string sBuilderStr = emacoo.ZipLib.GetCompressedString(sBuilder.ToString());

             Message m = new Message(MessageTypes.Event, (int)GameProtocolMessageCodes.UpdateTorneoStats);
             m.Body = sBuilderStr;
             SendMessageToAll(m);

             // The round is marked concluded and saved only after the standings are sent, and only
             // when Turno.IsCompleted reports it finished; Torneo.IsCompleted is then called for
             // the tournament.
             if (Turno.IsCompleted(turno, torneoID))
             {
                 Turno t = Turno.GetItem(turno, torneoID);
                 t.TurnoConcluso = Turno.TurnoStato.Concluso;
                 t.Update();
                 Torneo.IsCompleted(torneoID);
             }

        }

		/// <summary>
		/// The round used is the last entry of the standings' Turni list. An empty list makes index
		/// Count - 1 equal -1 and the indexer throws.
		/// </summary>
		public void StartTurno(int torneoID , int turnoID)
		{
            Torneo torneo = Torneo.GetItem(torneoID);
            TorneoClassifica torneoClassifica = TorneoClassifica.GetItem(torneoID);
            Turno turno = torneoClassifica.Turni[torneoClassifica.Turni.Count - 1];

			MatchSetType mst = MatchSetType.DueSet; //tipologia NMT
			int id = Torneo.GetNMTByID(torneo.NMT);
			// The DueSet value above is always replaced by this cast of the id that GetNMTByID
			// returns.
			mst = (VelveMex.GameManagement.Types.MatchSetType)id;

			Guid curr = Guid.Empty;
			// For each challenge, a four-player match named after its table number is created with
			// observers allowed. The challenge is then marked InSfida and saved.
			for (int i = 0; i < turno.Sfide.Count; i++)
			{
				int tavoloNumero = turno.Sfide[i].TavoloNumero;
				curr = CreateMatch("Tavolo N° " + tavoloNumero, MatchType.FourPlayer, mst, true , torneo.TorneoID , turno.Sfide[i].SfidaID , torneo.DurataTurno);
				ServerMatch match = (ServerMatch)GetMatchById(curr);
				
				Collection<Coppia> _coppia = BurracowebTorneoObjects.Coppia.GetCoppiaCognomiClass(torneoID, turno.Sfide[i].Coppia1Numero);

                // Players are found by username in the directory, so they need not have joined
                // this channel. Pair 1 sits Nord/Sud and pair 2 sits Est/Ovest, using the first
                // row returned for each pair.
                MatchCalls(curr, GetPlayerId(_coppia[0].UsernameI), OnTablePosition.Nord);
                MatchCalls(curr, GetPlayerId(_coppia[0].UsernameII), OnTablePosition.Sud);

				_coppia = BurracowebTorneoObjects.Coppia.GetCoppiaCognomiClass(torneoID, turno.Sfide[i].Coppia2Numero);

                MatchCalls(curr, GetPlayerId(_coppia[0].UsernameI), OnTablePosition.Est);
                MatchCalls(curr, GetPlayerId(_coppia[0].UsernameII), OnTablePosition.Ovest);

				turno.Sfide[i].Stato = Sfida.SfidaStato.InSfida;
				turno.Sfide[i].Update();
			}

            // This is set before the timer starts, so every tick compares against this round's
            // duration.
            durataTurno = torneo.DurataTurno;

            // A new timer is created on every call, ticking every 1000 ms with AutoReset; the
            // previous one is stopped and released, or it would keep marking last turns every
            // second (its handler stops only the current timer). For example, a DurataTurno of
            // 3600 closes the round after 3600 ticks.
            if (turnoTimer != null) { turnoTimer.Stop(); turnoTimer.Dispose(); }
            turnoTimer = new System.Timers.Timer();
            turnoTimer.Interval = 1000;
            turnoTimer.Enabled = false;
            turnoTimer.AutoReset = true;
            turnoTimer.Elapsed += new ElapsedEventHandler(OnTurnoTimerElapsed);
            
            // Reset before enabling, so the count starts from zero for the new round.
            turnoElapsedTime = 0;
            turnoTimer.Enabled = true;
            turnoTimer.Start();
		}


		/// <summary>
		/// Sends one player an Event whose body is two sibling elements, for example
		/// &lt;matchguid&gt;…&lt;/matchguid&gt;&lt;position&gt;2&lt;/position&gt;, where the number
		/// is the enum's integer value. The body has no root element.
		/// </summary>
		private void MatchCalls(Guid matchGuid, Guid playerGuid, OnTablePosition position)
		{
            Message message = new Message(MessageTypes.Event, (int)GameProtocolMessageCodes.TorneoTableAddUserEvent);
			
			message.DestinationId = playerGuid;

			StringBuilder xml = new StringBuilder();
			xml.AppendFormat("<matchguid>{0}</matchguid>", matchGuid);
			xml.AppendFormat("<position>{0}</position>", (int)position);
			
			message.Body = xml.ToString();

			channel.SendMessage(message);
		}

        /// <summary>
        /// gestisce il timeout del turno
        /// </summary>
        private void OnTurnoTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread. Any exception is logged and stops the countdown, and
            // CloseMatches is then never reached.
            try
            {
                // At 1000 ms per tick, durataTurno is a duration in seconds.
                turnoElapsedTime++;

                if (turnoElapsedTime >= durataTurno)
                {
                    turnoTimer.Stop();
                    turnoTimer.Enabled = false;
                    
                    CloseMatches();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                turnoTimer.Stop();
                turnoTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Visits every match in the channel, not only those from the current round. Each
        /// tournament match (TorneoID &gt; 0) gets lastTurn set and playedCount reset to 0. No
        /// match is destroyed, and matches with TorneoID 0 are left untouched.
        /// </summary>
        private void CloseMatches()
        {
            ServerMatch match = null;

            foreach (IMatch iMatch in matches.GetMatches())
            {
                match = (ServerMatch)iMatch;

                if (match.TorneoID > 0)
                {
                    match.lastTurn = true;
                    match.playedCount = 0;
                }
            }
        }

        
    }
}
