using System;
using System.Collections.Generic;

using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.Client
{
	/// <summary>
	/// Client side of the game server: connects with username and password, makes a
	/// ClientMatchChannel for each room, and keeps PlayersDirectory filled with the connected
	/// users it is told of. PlayersDirectory is one per process: a player already there (a server
	/// in the same process registered it) is left alone, and only the players added here are
	/// removed again.
	/// </summary>
	public class ClientMatchChannelContainer : BaseMatchChannelContainer
	{
		protected ClientChannelContainer channelContainer;
		private Dictionary<Guid, IPlayer> addedPlayers;

		public ClientMatchChannelContainer()
		{
			channelContainer = new ClientChannelContainer();
			addedPlayers = new Dictionary<Guid, IPlayer>();

			channelContainer.UserConnected += new UserEventHandler(channelContainer_UserConnected);
			channelContainer.UserDisconnected += new UserEventHandler(channelContainer_UserDisconnected);
			channelContainer.ChannelCreated += new ChannelEventHandler(channelContainer_ChannelCreated);
			channelContainer.ChannelDestroyed += new ChannelEventHandler(channelContainer_ChannelDestroyed);
			channelContainer.DocumentMessageReceived += new MessageEventHandler(channelContainer_DocumentMessageReceived);
		}

		/// <summary>The connected user's id (set by Connect).</summary>
		public Guid UserId { get { return channelContainer.UserId; } }
		/// <summary>The name the server gave the connected user.</summary>
		public string Username { get { return channelContainer.Username; } }
		/// <summary>The match the user left and the seat to take back (MatchGuid empty when none).</summary>
		public LeavedMatchEventArgs LeavedMatch { get { return channelContainer.LeavedMatch; } }

		/// <summary>
		/// Connects to the server of appSettings transportAddress/transportPort; false if refused.
		/// </summary>
		public bool Connect(string username, string password)
		{
			if (!channelContainer.Connect(username, password))
				return false;
			foreach (IUser user in channelContainer.GetUsers())
				AddPlayer(user.UserId, user.Username);
			foreach (ClientChannel channel in channelContainer.GetChannels())
				AddChannel(channel);
			return true;
		}

		#region Connection

		public override void Connect(Guid playerId, string username, string password, out bool isValidated)
		{
			isValidated = Connect(username, password);
		}

		public override void Connect(Guid playerId) { throw new NotSupportedException("A client connects with username and password."); }
		public override void Connect(Guid playerId, string username) { throw new NotSupportedException("A client connects with username and password."); }

		/// <summary>A client disconnects only itself.</summary>
		public override void Disconnect(Guid playerId)
		{
			if (playerId != UserId)
				throw new NotSupportedException("A client disconnects only itself.");
			Destroy();
		}

		public override bool IsPlayerConnected(Guid playerId)
		{
			foreach (IUser user in channelContainer.GetUsers())
				if (user.UserId == playerId)
					return true;
			return false;
		}

		#endregion

		#region IMatchChannelContainer

		public override void Initialize()
		{
		}

		/// <summary>
		/// Disconnects, forgets the rooms and takes out of PlayersDirectory the players added here.
		/// </summary>
		public override void Destroy()
		{
			channelContainer.Disconnect();
			matchChannels.ClearMatchChannels();
			lock (addedPlayers)
			{
				foreach (KeyValuePair<Guid, IPlayer> added in addedPlayers)
					if (PlayersDirectory.GetPlayerById(added.Key) == added.Value)
						PlayersDirectory.RemovePlayer(added.Key);
				addedPlayers.Clear();
			}
		}

		public override void CreateDefaultChannels() { throw new NotSupportedException("The server opens the rooms."); }
		public override Guid CreateMatchChannel(string channelName) { throw new NotSupportedException("The server opens the rooms."); }
		public override void DestroyMatchChannel(Guid channelId) { throw new NotSupportedException("The server closes the rooms."); }

		public override MatchChannelCollection GetMatchChannels() { return matchChannels; }
		public override IMatchChannel GetMatchChannelById(Guid channelId) { return matchChannels.GetMatchChannelById(channelId); }
		public override Guid GetMatchChannelId(string matchChannelName) { return matchChannels.GetMatchChannelId(matchChannelName); }

		/// <summary>The connected users, as players of PlayersDirectory.</summary>
		public override PlayersCollection GetPlayers()
		{
			List<Guid> ids = new List<Guid>();
			foreach (IUser user in channelContainer.GetUsers())
				ids.Add(user.UserId);
			return PlayersDirectory.GetPlayers(ids);
		}

		public override IPlayer GetPlayerById(Guid playerId) { return PlayersDirectory.GetPlayerById(playerId); }
		public override Guid GetPlayerId(string username) { return PlayersDirectory.GetPlayerId(username); }
		public override IPlayer GetPlayerByUsername(string username) { return PlayersDirectory.GetPlayerById(PlayersDirectory.GetPlayerId(username)); }

		/// <summary>Chat to every connected user.</summary>
		public override void SendChatMessage(string message)
		{
			Message chatMessage = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
			chatMessage.Body = message;
			channelContainer.SendMessage(chatMessage);
		}

		#endregion

		#region Events from the connection

		private void AddPlayer(Guid playerId, string username)
		{
			lock (addedPlayers)
			{
				if (PlayersDirectory.ContainsPlayer(playerId))
					return;
				IPlayer player = new ServerPlayer(playerId, username);
				PlayersDirectory.AddPlayer(player);
				addedPlayers[playerId] = player;
			}
		}

		private void AddChannel(ClientChannel channel)
		{
			lock (matchChannels)
			{
				if (matchChannels.GetMatchChannelById(channel.ChannelId) != null)
					return;
				matchChannels.AddMatchChannel(new ClientMatchChannel(channel, this));
			}
		}

		private void channelContainer_UserConnected(object sender, UserEventArgs e)
		{
			AddPlayer(e.UserId, e.Username);
			OnPlayerConnected(new PlayerEventArgs(e.UserId, e.Username));
		}

		private void channelContainer_UserDisconnected(object sender, UserEventArgs e)
		{
			lock (addedPlayers)
			{
				IPlayer player;
				if (addedPlayers.TryGetValue(e.UserId, out player))
				{
					addedPlayers.Remove(e.UserId);
					if (PlayersDirectory.GetPlayerById(e.UserId) == player)
						PlayersDirectory.RemovePlayer(e.UserId);
				}
			}
			OnPlayerDisconnected(new PlayerEventArgs(e.UserId, e.Username));
		}

		private void channelContainer_ChannelCreated(object sender, ChannelEventArgs e)
		{
			AddChannel(channelContainer.GetChannelById(e.ChannelId));
			OnMatchChannelCreated(new MatchChannelEventArgs(e.ChannelId, e.ChannelName));
		}

		private void channelContainer_ChannelDestroyed(object sender, ChannelEventArgs e)
		{
			IMatchChannel matchChannel = matchChannels.GetMatchChannelById(e.ChannelId);
			if (matchChannel != null)
				matchChannels.RemoveMatchChannel(matchChannel);
			OnMatchChannelDestroyed(new MatchChannelEventArgs(e.ChannelId, e.ChannelName));
		}

		/// <summary>
		/// Chat sent to every connected user; the sender's name comes from PlayersDirectory.
		/// </summary>
		private void channelContainer_DocumentMessageReceived(object sender, MessageEventArgs e)
		{
			if (e.Message.Code != (int)GameProtocolMessageCodes.ChatMessage)
				return;
			IPlayer player = GetPlayerById(e.Message.SenderId);
			OnChatMessageReceived(new ChatMessageEventArgs(e.Message.SenderId, player != null ? player.Username : string.Empty, e.Message.Body));
		}

		#endregion
	}
}
