/*
 * Wraps a ServerChannelContainer so that low-level channel and user events become match-channel
 * and player bookkeeping, login checks and tournament control for the game server. The constructor
 * subscribes handlers to the container's channel, user, message, leave and tournament events, so
 * connections, channel creation and incoming messages all flow back through this class. Logins
 * pass through channelContainer_UserConnecting, which checks regular users through Membership and
 * an approved profile, and trial users against an hour window read from Version.config, then
 * cancels the connection on failure. Command messages are answered with replies addressed to the
 * sender, chat documents are rebroadcast, and tournament status queries decide whether the next
 * round can start. Within this class, the matchChannels list and PlayersDirectory are filled only
 * by the ChannelCreated and UserConnected handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web.Security;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Server;
using VelveMex.GameManagement.Gateways;
using VelveMex.GameManagement.Types;
using System.Web.Profile;
using VelveMex.GameManagement;
using BurracowebTorneoObjects;
using System.Xml;


namespace VelveMex.GameManagement.Server
{
    public class ServerMatchChannelContainer : BaseMatchChannelContainer
    {
        /// <summary>
        /// Named after the runtime type, so a subclass logs under its own name; it records missing
        /// tournament players.
        /// </summary>
        log4net.ILog logger;
        /// <summary>
        /// Owns the socket-level channels and users; the handlers below read channel and user
        /// objects back from it by id.
        /// </summary>
        protected ServerChannelContainer channelContainer;
        public ServerChannelContainer ChannelContainer
        {
            get { return channelContainer; }
            set { channelContainer = value; }
        }
        /// <summary>
        /// Instance gateway used only for friends and black lists; the other lookups go through
        /// static PlayerDataGateway members.
        /// </summary>
        PlayerDataGateway playerDataGateway;


        /// <summary>
        /// Handlers are attached here, before Initialize runs, so events the container raises after
        /// that reach this object.
        /// </summary>
        public ServerMatchChannelContainer()
            : base()
        {
            channelContainer = new ServerChannelContainer();
            logger = log4net.LogManager.GetLogger(this.GetType());            
            channelContainer.ChannelCreated += 
                new ChannelEventHandler(channelContainer_ChannelCreated);
            channelContainer.ChannelDestroyed +=
                new ChannelEventHandler(channelContainer_ChannelDestroyed);
            channelContainer.UserConnecting += 
                new UserEventHandler(channelContainer_UserConnecting);
            channelContainer.UserConnected += 
                new UserEventHandler(channelContainer_UserConnected);
            channelContainer.UserDisconnected += 
                new UserEventHandler(channelContainer_UserDisconnected);
            channelContainer.DocumentMessageReceived += 
                new MessageEventHandler(channelContainer_DocumentMessageReceived);
            channelContainer.CommandMessageReceived += 
                new MessageEventHandler(channelContainer_CommandMessageReceived);
            channelContainer.EventMessageReceived +=
                new MessageEventHandler(channelContainer_EventMessageReceived);
            channelContainer.ErrorMessageReceived +=
                new MessageEventHandler(channelContainer_ErrorMessageReceived);
            channelContainer.LeavedMatch += 
                new LeavedMatchEventHandler(channelContainer_LeavedMatch);
       
            // Tournament status queries go to a handler that can also start the next round, not
            // only report its status.
            channelContainer.GetTorneoStatus +=
                new TorneoStatusEventHandler(channelContainer_GetTorneoStatusAndStart);

            playerDataGateway = new PlayerDataGateway();
        }


        public override void Initialize()
        {
            channelContainer.Initialize();
        }

        /// <summary>
        /// The player directory and match-channel list are cleared before the underlying container
        /// is destroyed, so both are already empty while it is torn down.
        /// </summary>
        public override void Destroy()
        {
            PlayersDirectory.ClearPlayers();
            matchChannels.ClearMatchChannels();

            channelContainer.Destroy();
        }

        /// <summary>
        /// Creates five fixed rooms. Each CreateMatchChannel only asks the container for a socket
        /// channel; ServerMatchChannel objects are added to matchChannels only in
        /// channelContainer_ChannelCreated.
        /// </summary>
        public override void CreateDefaultChannels()
        {
            CreateMatchChannel("Azzurra");
            CreateMatchChannel("Rossa");
            CreateMatchChannel("Gialla");
            CreateMatchChannel("Rosa");
            CreateMatchChannel("Verde");
        }



        public override void Connect(Guid playerId)
        {
            LoginUserStatus status = ValidateUser("", "");
            
            if (status == LoginUserStatus.Success)
            {
                channelContainer.Connect(playerId);
            }
        }

        public override void Connect(Guid playerId, string username)
        {
            LoginUserStatus status = ValidateUser(username, "");

            if (status == LoginUserStatus.Success)
            {
                channelContainer.Connect(playerId, username);
            }
        }

        /// <summary>
        /// Only reports whether the credentials pass ValidateUser. Unlike the other overloads, it
        /// never calls channelContainer.Connect; channelContainer_UserConnecting uses the result to
        /// set e.Cancel.
        /// </summary>
        public override void Connect(Guid playerId, string username, string password, out bool isValidated)
        {
            LoginUserStatus status = ValidateUser(username, password);

            if (status == LoginUserStatus.Success)
            {
                isValidated = true;
            }
            else
            {
                isValidated = false;
            }
        }

        /// <summary>
        /// Trial login: PlayerDataGateway.ValidateTrial checks the password and username and yields
        /// the username for the session, which is returned on success. Failure returns an empty
        /// string and sets isValidated to false.
        /// </summary>
        public string ConnectTrial(Guid playerId, string password,string username, out bool isValidated)
        {
            LoginUserStatus status = LoginUserStatus.UnknownError;
            string UsernameTrial = ""; 
            if (PlayerDataGateway.ValidateTrial(password, username, out UsernameTrial))
            {
                status = LoginUserStatus.Success;
            }
            else
            {
                status = LoginUserStatus.InvalidCredentials;
            }
            if (status == LoginUserStatus.Success)
            {
                isValidated = true;

                return UsernameTrial;
            }
            else
            {
                isValidated = false;
                return "";
            }
        }


        public override void Disconnect(Guid playerId)
        {
            channelContainer.Disconnect(playerId);
        }

        /// <summary>
        /// Connection is judged by presence in PlayersDirectory, which
        /// channelContainer_UserConnected fills and channelContainer_UserDisconnected empties, not
        /// by the socket container.
        /// </summary>
        public override bool IsPlayerConnected(Guid playerId)
        {
            return PlayersDirectory.ContainsPlayer(playerId);
        }

        public override Guid CreateMatchChannel(string channelName)
        {
            Guid socketChannelId = channelContainer.CreateChannel(channelName);

            return socketChannelId;
        }

        public override void DestroyMatchChannel(Guid channelId)
        {
            channelContainer.DestroyChannel(channelId);
        }

        /// <summary>
        /// Returns the field itself rather than a copy, so callers see later additions and
        /// removals.
        /// </summary>
        public override MatchChannelCollection GetMatchChannels()
        {
            return matchChannels;
        }

        public override IMatchChannel GetMatchChannelById(Guid channelId)
        {
            IMatchChannel matchChannel = matchChannels.GetMatchChannelById(channelId);

            return matchChannel;
        }


        public override Guid GetMatchChannelId(string matchChannelName)
        {
            Guid channelId = matchChannels.GetMatchChannelId(matchChannelName);

            return channelId;
        }

        public override PlayersCollection GetPlayers()
        {
            PlayersCollection players = PlayersDirectory.GetPlayers();

            return players;
        }

        public override IPlayer GetPlayerById(Guid playerId)
        {
            IPlayer player = PlayersDirectory.GetPlayerById(playerId);

            return player;
        }

        public override Guid GetPlayerId(string username)
        {
            return PlayersDirectory.GetPlayerId(username);
        }

        public override IPlayer GetPlayerByUsername(string username)
        {
            IPlayer player = null;
            Guid playerId = PlayersDirectory.GetPlayerId(username);

            player = PlayersDirectory.GetPlayerById(playerId);

            return player;
        }

        /// <summary>
        /// Broadcasts text as a Document message with the ChatMessage code; ProcessDocumentMessage
        /// handles the same code when clients send chat.
        /// </summary>
        public override void SendChatMessage(string message)
        {
            Message chatMessage = new Message(MessageTypes.Document,
                (int)GameProtocolMessageCodes.ChatMessage);
            chatMessage.Body = message;

            channelContainer.SendMessageToAll(chatMessage);
        }

        public void SendMessageToAll(IMessage message)
        {
            channelContainer.SendMessageToAll(message);
        }

        #region Private Methods

        /// <summary>
        /// Membership.ValidateUser is consulted only when both username and password are non-empty;
        /// otherwise the result is InvalidCredentials. Valid credentials give Success only if the
        /// profile's account status is Approved, and UnknownError for any other status.
        /// </summary>
        LoginUserStatus ValidateUser(string username, string password)
        {
            LoginUserStatus loginStatus = LoginUserStatus.InvalidCredentials;
            bool validateUser = false;

            if ((username.Length > 0) && (password.Length > 0))
            {
                validateUser = Membership.ValidateUser(username, password);
            }

            if (validateUser)
            {
                // ProfileBase.Create returns the configured profile type, so that type must be
                // ServerPlayerProfile or this cast throws.
                ServerPlayerProfile profile = 
                    (ServerPlayerProfile)ProfileBase.Create(username);

                loginStatus = (profile.UserAccountStatus == UserAccountStatus.Approved) ?
                    LoginUserStatus.Success : LoginUserStatus.UnknownError;
            }
            else
            {
                loginStatus = LoginUserStatus.InvalidCredentials;
            }

            return loginStatus;
        }

        #region Channel Callbacks

        /// <summary>
        /// Wraps the new socket channel in a ServerMatchChannel that holds a reference back to this
        /// container, registers it, and then raises MatchChannelCreated, so listeners can already
        /// find it by id.
        /// </summary>
        protected void channelContainer_ChannelCreated(object sender,
            ChannelEventArgs e)
        {
            IChannel channel = channelContainer.GetChannelById(e.ChannelId);
            ServerMatchChannel matchChannel = 
                new ServerMatchChannel((ServerChannel)channel, this); 
            matchChannels.AddMatchChannel(matchChannel);

            MatchChannelEventArgs ee = new MatchChannelEventArgs(matchChannel);
            OnMatchChannelCreated(ee);
        }

        /// <summary>
        /// Removes the channel from the list first, then notifies listeners, and destroys it last,
        /// so MatchChannelDestroyed handlers still get a live object that lookups no longer return.
        /// </summary>
        protected void channelContainer_ChannelDestroyed(object sender,
            ChannelEventArgs e)
        {
            IMatchChannel matchChannel = matchChannels.GetMatchChannelById(e.ChannelId);
            matchChannels.RemoveMatchChannel(matchChannel);

            MatchChannelEventArgs evArgs = new MatchChannelEventArgs(matchChannel);
            OnMatchChannelDestroyed(evArgs);

            matchChannel.Destroy();
        }

        /// <summary>
        /// channelContainer_UserConnecting assigns Admin to trial logins and Player to the rest;
        /// here Admin gives a ServerPlayer built with false, and any other role gives one built
        /// with true.
        /// </summary>
        protected void channelContainer_UserConnected(object sender,
            UserEventArgs e)
        {
            IUser user = channelContainer.GetUserById(e.UserId);

            ServerPlayer player;
            if (e.Role == UserRole.Admin)
                player = new ServerPlayer((ServerUser)user, false);
            else
                player = new ServerPlayer((ServerUser)user, true);
            // Initialize runs before the player enters the directory, so PlayerConnected listeners
            // see an initialized player.
            player.Initialize();

            PlayersDirectory.AddPlayer(player);

            PlayerEventArgs evArgs = new PlayerEventArgs(player);
            OnPlayerConnected(evArgs);
        }

        /// <summary>
        /// Metodo per la validazione dell'account dell'utente autenticato
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void channelContainer_UserConnecting(object sender,
            UserEventArgs e)
        {
            // isValidated starts false, so any path that never validates, including a trial login
            // outside the allowed hours, ends with e.Cancel set.
            bool isValidated = false;
            bool firstLogin = false;
            // A password containing the <HDSerial> marker selects the trial path; any other
            // password is checked as a regular account with the Player role.
            if (!e.Password.Contains("<HDSerial>"))
            {
                e.Role = UserRole.Player;
                Connect(e.UserId, e.Username, e.Password, out isValidated);
                firstLogin = false;
            }
            else
            {
                firstLogin = true;
                // Trial users get the Admin role and empty metadata.
                e.Role = UserRole.Admin;
                e.UserMetadata = "";
                string StartHour = "0.00";
                string EndHour = "23.00";
                // Both out values come from Version.config and replace the defaults above.
                GetStartEndOur(out StartHour, out EndHour);
                // Compares whole hours only and includes both ends. If the values parse to hours 8
                // and 20, a login at 20:45 passes (20 <= 20), while one at 21:05 is refused with
                // TrialLimit.
                if (DateTime.Now.Hour >= Convert.ToDateTime(StartHour).Hour && DateTime.Now.Hour <= Convert.ToDateTime(EndHour).Hour)
                {

                    string usename = "";
                    usename = ConnectTrial(e.UserId, e.Password, e.Username, out isValidated);
                    // The event now carries the username produced by ValidateTrial; it is empty
                    // when validation failed.
                    e.Username = usename;
                    e.Reason = CommProtocolStatusCodes.OK;
                }
                else
                {
                    e.Reason = CommProtocolStatusCodes.TrialLimit;
                    
                }
            }

            if (isValidated)
            {
                // The admin and hidden-observer flags and the profile metadata are filled only for
                // regular logins; trial logins keep the empty metadata set above.
                if (!firstLogin)
                {
                    e.IsAdmin = PlayerDataGateway.GetUserIsAdmin(e.Username);
                    e.IsHiddenObserver = PlayerDataGateway.GetUserIsHiddenObserver(e.Username);

                    ServerPlayerProfile profile = (ServerPlayerProfile)ServerPlayer.GetProfile(e.UserId, e.Username);
                    if (profile != null)
                    {
                        // Profile metadata is formatted with PlayerMatchStatus.NotSet; a null
                        // profile leaves the metadata untouched.
                        e.UserMetadata = messageFactory.FormatUserProfile(e.UserId, profile, PlayerMatchStatus.NotSet);
                    }
                }
            }

            // Setting Cancel is how this handler refuses the connection.
            e.Cancel = !isValidated;
        }
        /// <summary>
        /// Reads the trial window from Version.config in the assembly's folder, taking the value
        /// attribute of the first TrialStartTime and the first TrialEndTime element.
        /// FileShare.ReadWrite lets the file open while other processes hold it for writing. A
        /// missing element or attribute ends in an exception.
        /// </summary>
        protected void GetStartEndOur(out string StartHour, out string EndHour)
        {
            FileStream fileStream = new FileStream(
                Path.GetDirectoryName(this.GetType().Assembly.Location) + "\\Version.config",
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            ConfigXmlDocument configurationDoc = new ConfigXmlDocument();
            configurationDoc.Load(fileStream);
            XmlNode start = configurationDoc.GetElementsByTagName("TrialStartTime")[0];
            XmlNode end = configurationDoc.GetElementsByTagName("TrialEndTime")[0];
            StartHour = start.Attributes["value"].Value;
            EndHour = end.Attributes["value"].Value;
            configurationDoc = null;
            fileStream.Close();
        }
        /// <summary>
        /// Asks MatchDataGateway which match the user left and at which seat position, and writes
        /// both back into the event args so the raising container can read them.
        /// </summary>
        protected void channelContainer_LeavedMatch(object sender,
            LeavedMatchEventArgs e)
        {
            MatchDataGateway matchDataGateway = new MatchDataGateway();
            int position=0;

            Guid leavedMatchGuid = matchDataGateway.GetLeavedMatch(e.Username, out position);

            e.MatchGuid = leavedMatchGuid;
            e.Position = position;
        }

        /// <summary>
        /// The player is removed before PlayerDisconnected is raised, so the event args are built
        /// from the id and username in the channel event rather than from a player object.
        /// </summary>
        protected void channelContainer_UserDisconnected(object sender,
            UserEventArgs e)
        {
            PlayersDirectory.RemovePlayer(e.UserId);

            PlayerEventArgs evArgs = new PlayerEventArgs(e.UserId, e.Username);
            OnPlayerDisconnected(evArgs);
        }

        protected void channelContainer_CommandMessageReceived(object sender,
            MessageEventArgs e)
        {
            IMessage message = e.Message;
            ProcessCommandMessage(message);            
        }

        protected void channelContainer_DocumentMessageReceived(object sender,
            MessageEventArgs e)
        {
            IMessage message = e.Message;

            ProcessDocumentMessage(message);
        }

        protected void channelContainer_EventMessageReceived(object sender,
            MessageEventArgs e)
        {
            IMessage message = e.Message;

            ProcessEventMessage(message);
        }

        protected void channelContainer_ErrorMessageReceived(object sender,
            MessageEventArgs e)
        {
            IMessage message = e.Message;
        }

        #endregion

        #region MatchChannel Callbacks

        protected void ProcessEventMessage(IMessage eventMessage)
        {
            int messageCode = eventMessage.Code;
        }

        /// <summary>
        /// Handles client queries. Replies built inline here are Command messages that carry the
        /// request's message id as CorrelationId and are addressed back to the sender. Unknown
        /// codes, and requests that fail the checks below, get no reply at all.
        /// </summary>
        protected void ProcessCommandMessage(IMessage commandMessage)
        {
            IMessage responseMessage = null;

            int messageCode = commandMessage.Code;

            switch (messageCode)
            {
                case (int)GameProtocolMessageCodes.QueryMatchChannelInfo:
                    List<Guid> channelIds = null;

                    GameProtocolMessageInterpreter.ParseCommandMessageQueryMatchChannelInfo(commandMessage,
                        out channelIds);

                    responseMessage = new Message(MessageTypes.Command,
                        (int)GameProtocolMessageCodes.QueryMatchChannelInfo);
                    responseMessage.ContainerId = channelContainer.UniqueId;
                    responseMessage.CorrelationId = commandMessage.MessageId;
                    responseMessage.DestinationId = commandMessage.SenderId;

                    StringBuilder matchCountsStringBuilder = new StringBuilder();

                    // Ids that no longer match a channel are skipped, so the body can be shorter
                    // than the request. For example, asking for two ids of which one is unknown
                    // yields a single cid element, with the id in N format (32 hex digits, no
                    // hyphens) and the channel's match and player counts.
                    foreach (Guid channelId in channelIds)
                    {
                        ServerMatchChannel matchChannel =
                            (ServerMatchChannel)GetMatchChannelById(channelId);

                        if (matchChannel != null)
                        {
                            matchCountsStringBuilder.AppendFormat(
                                "<cid id=\"{0}\" mc=\"{1}\" pc=\"{2}\" />",
                                matchChannel.MatchChannelId.ToString("N"),
                                matchChannel.MatchChannelMatchCount,
                                matchChannel.MatchChannelPlayerCount);
                        }
                    }

                    // The reply is sent even when no requested channel exists, with an empty body.
                    responseMessage.Body = matchCountsStringBuilder.ToString();

                    channelContainer.SendMessage(responseMessage);
                    break;

                case (int)GameProtocolMessageCodes.QueryPlayerProfiles:
                    List<Guid> playerIds = null;

                    GameProtocolMessageInterpreter.ParseCommandMessageQueryPlayerProfiles(commandMessage,
                        out playerIds);

                    responseMessage = new Message(MessageTypes.Command,
                        (int)GameProtocolMessageCodes.QueryPlayerProfiles);
                    responseMessage.ContainerId = channelContainer.UniqueId;
                    responseMessage.CorrelationId = commandMessage.MessageId;
                    responseMessage.DestinationId = commandMessage.SenderId;

                    StringBuilder playerInfoStringBuilder = new StringBuilder();

                    // Disconnected players and players without a profile are skipped; the body is
                    // the concatenation of one formatted profile per remaining player.
                    foreach (Guid playerId in playerIds)
                    {
                        ServerPlayer player = (ServerPlayer)GetPlayerById(playerId);

                        if (player != null)
                        {
                            ServerPlayerProfile playerProfile = 
                                (ServerPlayerProfile)player.Profile;

                            if (playerProfile != null)
                            {
                                playerInfoStringBuilder.Append(
                                    messageFactory.FormatUserProfile(playerId,
                                    playerProfile, player.PlayerMatchStatus));
                            }
                        }
                    }

                    responseMessage.Body = playerInfoStringBuilder.ToString();

                    channelContainer.SendMessage(responseMessage);
                    break;

                case (int)GameProtocolMessageCodes.ReadProfile:
                    Guid playerId1;

                    GameProtocolMessageInterpreter.ParseCommandMessageReadProfile(commandMessage,
                        out playerId1);

                    // check player has not been previously deleted
                    if (PlayersDirectory.ContainsPlayer(playerId1))
                    {
                        ServerPlayer player2 = (ServerPlayer)GetPlayerById(playerId1);
                        ServerPlayerProfile playerProfile = (ServerPlayerProfile)player2.Profile;

                        // The reply combines the stored profile with the player's current match
                        // status.
                        responseMessage = messageFactory.CreateResponseMessageReadProfile(commandMessage,
                            playerId1, playerProfile, player2.PlayerMatchStatus);

                        channelContainer.SendMessage(responseMessage);
                    }
                    break;

                case (int)GameProtocolMessageCodes.QueryPlayerFriendsList:
                    Guid playerId2;

                    GameProtocolMessageInterpreter.ParseCommandMessageGetPlayerFriendsList(commandMessage,
                        out playerId2);

                    // A player may only fetch their own friends list: a request naming another id
                    // gets no reply. Players with the Admin role get an empty list without a
                    // database lookup.
                    if (playerId2 == commandMessage.SenderId)
                    {
                        ServerPlayer player = (ServerPlayer)GetPlayerById(playerId2);

                        // load friends list
                        ArrayList friendsList = new ArrayList();

                        if (player.Role != UserRole.Admin)
                        {
                            friendsList = playerDataGateway.GetUserFriendsList(player.Username);
                        }

                        responseMessage = messageFactory.CreateResponseMessageGetPlayerFriendsList(commandMessage,
                            friendsList);

                        channelContainer.SendMessage(responseMessage);
                    }
                    break;

                case (int)GameProtocolMessageCodes.QueryPlayerBlackList:
                    Guid playerId3;

                    GameProtocolMessageInterpreter.ParseCommandMessageGetPlayerBlackList(commandMessage,
                        out playerId3);

                    // Same rule as the friends list: a player may fetch only their own list, and
                    // the Admin role gets an empty one.
                    if (playerId3 == commandMessage.SenderId)
                    {
                        ServerPlayer player = (ServerPlayer)GetPlayerById(playerId3);

                        // load black list
                        ArrayList blackList = new ArrayList();

                        if (player.Role != UserRole.Admin)
                        {
                            blackList = playerDataGateway.GetUserBlackList(player.Username);
                        }

                        responseMessage = messageFactory.CreateResponseMessageGetPlayerBlackList(commandMessage,
                            blackList);

                        channelContainer.SendMessage(responseMessage);
                    }
                    break;

                default:
                    break;
            }
        }

        protected void ProcessDocumentMessage(IMessage documentMessage)
        {
            int messageCode = documentMessage.Code;

            switch (messageCode)
            {
                case (int)GameProtocolMessageCodes.ChatMessage:
                    // Chat from a sender that is not a connected player is dropped. Otherwise it
                    // is rebroadcast unchanged through the container and raised as
                    // ChatMessageReceived.
                    IPlayer player = GetPlayerById(documentMessage.SenderId);
                    if (player != null)
                    {
                        channelContainer.SendMessageToAll(documentMessage);

                        ChatMessageEventArgs evArgs = 
                            new ChatMessageEventArgs(player.PlayerId,
                            player.Username, documentMessage.Body);
                        OnChatMessageReceived(evArgs);
                    }
                    break;

                default:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Answers a tournament status query by filling e.Stato, e.TurnoID and e.Metadata, and
        /// starts the newest round when the tournament is running and every participant is ready.
        /// Only the ON state goes past the first checks: OFF maps to Aperto, any other state to
        /// Completo, and a tournament whose TorneoID is zero or less to Inesistente.
        /// </summary>
        protected void channelContainer_GetTorneoStatusAndStart(object sender,
            TorneoStatusEventArgs e)
        {
            int torneoId = e.TorneoID;
            Torneo torneo = Torneo.GetItem(torneoId);
            // Trovo il torneo
            if (torneo.TorneoID <= 0)
            {
                e.Stato = (int)TorneoStatus.Inesistente;
                e.TurnoID = 0;
                return;

            }
            else if (torneo.Stato == BurracowebTorneoObjects.Types.TorneoStato.ON)
            {
                e.TurnoID = 0;
                e.Stato = (int)TorneoStatus.Svolgimento;

            }
            else if (torneo.Stato == BurracowebTorneoObjects.Types.TorneoStato.OFF)
            {
                e.TurnoID = 0;
                e.Stato = (int)TorneoStatus.Aperto;
                return;
            }
            else
            {
                e.Stato = (int)TorneoStatus.Completo;
                e.TurnoID = 0;
                return;
            }

            // Rounds are sorted by TurnoID descending, so turni[0] is the newest round; a
            // concluded newest round is reported the same as having none, as NessunTurnoDefinito.
            Collection<Turno> turni = Turno.GetItems("TorneoID=" + e.TorneoID, "TurnoID Desc");
            if (turni.Count == 0)
            {
                e.Stato = (int)TorneoStatus.NessunTurnoDefinito;
                return;
            }
            else if (turni[0].TurnoConcluso == Turno.TurnoStato.Concluso)
            {

                e.Stato = (int)TorneoStatus.NessunTurnoDefinito;
                return;
            }

            else
            {
                // The channel named "Torneo" is not among the default channels created here: the
                // start (GameServer) creates it.
                ServerMatchChannel TorneoChannel = (ServerMatchChannel)matchChannels.GetMatchChannelById(matchChannels.GetMatchChannelId("Torneo"));
                // A round already under way returns its id, and Metadata joins the Torneo
                // channel's elapsed time and the round duration with a dash; for example, 12 and
                // 45 give 12-45.
                if (turni[0].TurnoConcluso == Turno.TurnoStato.INCORSO)
                {
							e.Stato = (int)TorneoStatus.TurnoInCorso;
                    e.TurnoID = turni[0].TurnoID;
						  e.Metadata = TorneoChannel.turnoElapsedTime + "-" + torneo.DurataTurno;
                    return;
                }

                else
                {
						  // Players are read from the Torneo room only, so a participant connected
						  // elsewhere counts as missing.
						  PlayersCollection players = TorneoChannel.GetPlayers();
                    Collection<Partecipante> Partecipanti = Partecipante.GetItemsWithUsername("TorneoID=" + e.TorneoID, "TorneoID");

                    string NotOnTable = "";
                    bool WarningMatch = false;
                    // Builds a comma-terminated list of missing usernames, and the final comma is
                    // cut off below. For example, missing u1 and u2 give "u1,u2," which becomes
                    // "u1,u2" in the chat warning and in e.Metadata.
                    for (int i = 0; i < Partecipanti.Count; i++)
                    {

								if (!players.ContainsPlayer(Partecipanti[i].Username))
                        {
                            NotOnTable = NotOnTable + Partecipanti[i].Username + ",";
                            WarningMatch = true;
                        }
                        else
                        {
                            ServerPlayer player = (ServerPlayer)players.GetPlayerByUsername(Partecipanti[i].Username);
										// A participant counts as missing if absent from the
										// Torneo room, or present but already playing or observing.
										if (player.IsPlaying || player.IsObserver)
                            {
                                NotOnTable = NotOnTable + Partecipanti[i].Username + ",";
                                WarningMatch = true;

                            }

                        }
                    }

                    // If anyone is missing, the round is not started: the warning is logged,
                    // broadcast as chat through SendMessageToAll, and reported as
                    // AlcuniUtentiAssenti with the newest round id.
                    if (WarningMatch)
                    {
                        string miss = "Il turno non può iniziare perchè mancano " + NotOnTable.Substring(0, NotOnTable.Length - 1);
                        logger.Warn("----------------->" + miss);
                        SendChatMessage(miss);
                        e.Stato = (int)TorneoStatus.AlcuniUtentiAssenti;
                        e.TurnoID = turni[0].TurnoID;
                        e.Metadata = NotOnTable.Substring(0, NotOnTable.Length - 1);
                        return;
                    }
                    else
                    {
                        // After the Torneo channel is asked to start, the newest round is marked
                        // INCORSO and saved, so the next query takes the TurnoInCorso branch;
                        // e.Stato stays Svolgimento from above.
                        TorneoChannel.StartTurno(e.TorneoID, e.TurnoID);
                        turni[0].TurnoConcluso = Turno.TurnoStato.INCORSO;
                        turni[0].Update();
                    }

                    return;

                }

            }

        }
        #region Private Method

        /// <summary>
        /// Looks the username up among the Torneo channel's players, not in the global directory.
        /// </summary>
        private Guid GetPlayerGuid(string username, ServerMatchChannel TorneoChannel)
        {

            Guid Player = TorneoChannel.GetPlayerId(username);
            return Player;

        }

        /// <summary>
        /// Tells one player which tournament match to join and at which seat. It sends a Command
        /// message addressed to that player whose body holds a matchguid element with the guid in
        /// default hyphenated format and a position element with the seat's integer value.
        /// </summary>
        private void MatchCalls(Guid matchGuid, Guid playerGuid, OnTablePosition position)
        {
            Message matchDetailsMessage = new Message(MessageTypes.Command, (int)GameProtocolMessageCodes.TorneoTableAddUserEvent);
            matchDetailsMessage.DestinationId = playerGuid;

            StringBuilder matchDetailsStringBuilder = new StringBuilder();
            matchDetailsStringBuilder.AppendFormat(
            "<matchguid>{0}</matchguid>",
            matchGuid);
            matchDetailsStringBuilder.AppendFormat(
            "<position>{0}</position>",
            (int)position);
            matchDetailsMessage.Body = matchDetailsStringBuilder.ToString();
            channelContainer.SendMessage(matchDetailsMessage);

        }


        /// <summary>
        /// Creates one four-player match for each challenge of the last round in the tournament
        /// standings, named Tavolo N° plus the table number, using the set type from the
        /// tournament's NMT and the round duration. Couple 1 is seated North and South and couple 2
        /// East and West, each player informed through MatchCalls. The challenge is then marked
        /// InSfida and saved.
        /// </summary>
        private void StartTurno(int torneoID, int turnoID)
        {
            ServerMatch match;
            ServerMatchChannel TorneoChannel = (ServerMatchChannel)matchChannels.GetMatchChannelById(matchChannels.GetMatchChannelId("Torneo"));
            Torneo torneo = Torneo.GetItem(torneoID);
            TorneoClassifica Classifica = TorneoClassifica.GetItem(torneoID);

            // The last entry of Turni is taken as the current round; an empty list makes this
            // index -1, which throws.
            Turno TurnoCorrente = Classifica.Turni[Classifica.Turni.Count - 1];

            MatchSetType matchSetType = MatchSetType.DueSet;

            int MatchTypeNMT = Torneo.GetNMTByID(torneo.NMT);
            matchSetType = (MatchSetType)MatchTypeNMT;
            Guid matchguid=Guid.Empty;
            for (int i = 0; i < TurnoCorrente.Sfide.Count; i++)
            {
                int tavoloNumero = TurnoCorrente.Sfide[i].TavoloNumero;


                matchguid = TorneoChannel.CreateMatch("Tavolo N° " + tavoloNumero,
                    MatchType.FourPlayer,
                    matchSetType,
                    true,
                    torneo.TorneoID,
                    TurnoCorrente.Sfide[i].SfidaID,
								torneo.DurataTurno);

                match = (ServerMatch)TorneoChannel.GetMatchById(matchguid);

							 // Only the first row returned for each couple number is used; its two
							 // usernames fill opposite seats.
							 Collection<Coppia> coppie = Coppia.GetCoppiaCognomiClass(torneoID, TurnoCorrente.Sfide[i].Coppia1Numero);
                MatchCalls(matchguid, GetPlayerGuid(coppie[0].UsernameI, TorneoChannel), OnTablePosition.Nord);
                MatchCalls(matchguid, GetPlayerGuid(coppie[0].UsernameII, TorneoChannel), OnTablePosition.Sud);
							coppie = Coppia.GetCoppiaCognomiClass(torneoID, TurnoCorrente.Sfide[i].Coppia2Numero);
                MatchCalls(matchguid, GetPlayerGuid(coppie[0].UsernameI, TorneoChannel), OnTablePosition.Est);
                MatchCalls(matchguid, GetPlayerGuid(coppie[0].UsernameII, TorneoChannel), OnTablePosition.Ovest);
                TurnoCorrente.Sfide[i].Stato = Sfida.SfidaStato.InSfida;
                TurnoCorrente.Sfide[i].Update();
            }
            

        }
        #endregion
        #endregion
    }
}
