// Stand-in for the outside message transport (VelveMex.CommunicationLayer.Server): the server,
// listening on TCP (appSettings "transportAddress"/"transportPort"). Reader threads only queue
// frames; one dispatch thread handles the frames of all connections one at a time, in arrival
// order, so the game code sees one message at a time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace VelveMex.CommunicationLayer.Server
{
	public class ServerChannelContainer
	{
		internal readonly object sync = new object();
		internal readonly Dictionary<Guid, ServerSession> sessions = new Dictionary<Guid, ServerSession>();
		readonly Dictionary<Guid, ServerUser> users = new Dictionary<Guid, ServerUser>();
		readonly Dictionary<Guid, ServerChannel> channels = new Dictionary<Guid, ServerChannel>();
		readonly List<Connection> connections = new List<Connection>();
		readonly Guid uniqueId = Guid.NewGuid();
		readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ServerChannelContainer));
		BlockingCollection<Action> queue;
		TcpListener listener;

		public Guid UniqueId { get { return uniqueId; } }

		public event ChannelEventHandler ChannelCreated;
		public event ChannelEventHandler ChannelDestroyed;
		public event UserEventHandler UserConnecting;
		public event UserEventHandler UserConnected;
		public event UserEventHandler UserDisconnected;
		public event MessageEventHandler CommandMessageReceived;
		public event MessageEventHandler DocumentMessageReceived;
		public event MessageEventHandler EventMessageReceived;
		public event MessageEventHandler ErrorMessageReceived;
		public event LeavedMatchEventHandler LeavedMatch;
		public event TorneoStatusEventHandler GetTorneoStatus;

		/// <summary>Starts the dispatch thread and the listener.</summary>
		public void Initialize()
		{
			queue = new BlockingCollection<Action>();
			Thread dispatcher = new Thread(DispatchLoop);
			dispatcher.IsBackground = true;
			dispatcher.Name = "transport dispatch";
			dispatcher.Start();

			listener = new TcpListener(TransportSettings.Address, TransportSettings.Port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			Thread acceptor = new Thread(AcceptLoop);
			acceptor.IsBackground = true;
			acceptor.Name = "transport accept";
			acceptor.Start();
		}

		/// <summary>Stops listening, closes every connection and ends the dispatch thread.</summary>
		public void Destroy()
		{
			if (listener != null)
				listener.Stop();
			lock (sync)
			{
				foreach (Connection connection in connections)
					connection.Close();
				connections.Clear();
			}
			if (queue != null)
				queue.CompleteAdding();
		}

		/// <summary>Connects a user that has no connection of its own (no UserConnecting).</summary>
		public void Connect(Guid userId)
		{
			Connect(userId, "");
		}

		public void Connect(Guid userId, string username)
		{
			ServerUser user = new ServerUser(userId, username, false, false, UserRole.Player);
			lock (sync)
				users[userId] = user;
			UserEventHandler handler = UserConnected;
			if (handler != null)
				handler(this, new UserEventArgs(user));
		}

		/// <summary>Closes the user's connection; its sessions and channels are left and UserDisconnected follows.</summary>
		public void Disconnect(Guid userId)
		{
			ServerUser user = FindUser(userId);
			if (user == null)
				return;
			if (user.connection != null)
				user.connection.Close();
			else
				DropUser(user);
		}

		public Guid CreateChannel(string channelName)
		{
			ServerChannel channel = new ServerChannel(this, Guid.NewGuid(), channelName);
			lock (sync)
				channels[channel.ChannelId] = channel;
			ChannelEventHandler handler = ChannelCreated;
			if (handler != null)
				handler(this, new ChannelEventArgs(channel.ChannelId, channelName));
			SendTo(AllUsers(), "CCREATED", Wire.Id(channel.ChannelId), channelName);
			return channel.ChannelId;
		}

		public void DestroyChannel(Guid channelId)
		{
			ServerChannel channel;
			lock (sync)
			{
				if (!channels.TryGetValue(channelId, out channel))
					return;
				channels.Remove(channelId);
				foreach (Guid sessionId in channel.sessions.Keys)
					sessions.Remove(sessionId);
			}
			ChannelEventHandler handler = ChannelDestroyed;
			if (handler != null)
				handler(this, new ChannelEventArgs(channelId, channel.ChannelName));
			SendTo(AllUsers(), "CDESTROYED", Wire.Id(channelId));
		}

		public IChannel GetChannelById(Guid channelId)
		{
			lock (sync)
			{
				ServerChannel channel;
				return channels.TryGetValue(channelId, out channel) ? channel : null;
			}
		}

		public IUser GetUserById(Guid userId)
		{
			return FindUser(userId);
		}

		/// <summary>Sends to the message's DestinationId.</summary>
		public void SendMessage(IMessage message)
		{
			SendTo(new List<Guid> { message.DestinationId }, Wire.FromMessage(message, uniqueId));
		}

		/// <summary>Sends to every connected user.</summary>
		public void SendMessageToAll(IMessage message)
		{
			SendTo(AllUsers(), Wire.FromMessage(message, uniqueId));
		}

		#region Internals

		internal ServerUser FindUser(Guid userId)
		{
			lock (sync)
			{
				ServerUser user;
				return users.TryGetValue(userId, out user) ? user : null;
			}
		}

		internal string MetadataOf(Guid userId)
		{
			ServerUser user = FindUser(userId);
			return user == null ? "" : user.UserMetadata;
		}

		internal UserEventArgs ArgsFor(Guid userId, string username)
		{
			ServerUser user = FindUser(userId);
			return user != null ? new UserEventArgs(user) : new UserEventArgs(userId, username);
		}

		internal void SendTo(List<Guid> userIds, params string[] frame)
		{
			foreach (Guid userId in userIds)
			{
				ServerUser user = FindUser(userId);
				if (user != null)
					user.Send(frame);
			}
		}

		List<Guid> AllUsers()
		{
			lock (sync)
				return new List<Guid>(users.Keys);
		}

		void Post(Action action)
		{
			try
			{
				queue.Add(action);
			}
			catch (InvalidOperationException)
			{
				// destroyed: nothing is dispatched any more
			}
		}

		void DispatchLoop()
		{
			foreach (Action action in queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					logger.Error("Error while dispatching a frame", ex);
				}
			}
		}

		void AcceptLoop()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Connection connection = new Connection(client,
						(c, frame) => Post(() => HandleFrame(c, frame)),
						c => Post(() => HandleClosed(c)));
					lock (sync)
						connections.Add(connection);
					connection.Start();
				}
			}
			catch (Exception)
			{
				// listener stopped
			}
		}

		void HandleClosed(Connection connection)
		{
			lock (sync)
				connections.Remove(connection);
			ServerUser user = connection.Owner as ServerUser;
			if (user != null && FindUser(user.UserId) == user)
				DropUser(user);
		}

		/// <summary>Leaves the user's sessions and channels (raising their events), then UserDisconnected.</summary>
		void DropUser(ServerUser user)
		{
			List<ServerSession> joinedSessions = new List<ServerSession>();
			List<ServerChannel> joinedChannels = new List<ServerChannel>();
			lock (sync)
			{
				foreach (ServerSession session in sessions.Values)
					if (session.members.ContainsKey(user.UserId))
						joinedSessions.Add(session);
				foreach (ServerChannel channel in channels.Values)
					if (channel.members.ContainsKey(user.UserId))
						joinedChannels.Add(channel);
			}
			foreach (ServerSession session in joinedSessions)
				session.LeaveSession(user.UserId);
			foreach (ServerChannel channel in joinedChannels)
				channel.LeaveChannel(user.UserId);

			lock (sync)
				users.Remove(user.UserId);
			UserEventHandler handler = UserDisconnected;
			if (handler != null)
				handler(this, new UserEventArgs(user));
			SendTo(AllUsers(), "UDISC", Wire.Id(user.UserId), user.Username);
			if (user.connection != null)
				user.connection.Close();
		}

		void HandleFrame(Connection connection, string[] f)
		{
			ServerUser user = connection.Owner as ServerUser;
			if (f[0] == "CONNECT")
			{
				if (user == null)
					Accept(connection, f[1], f[2], f[3]);
				return;
			}
			if (user == null)
				return;

			ServerChannel channel = GetChannelById(Wire.Id(f.Length > 1 ? f[1] : "")) as ServerChannel;
			ServerSession session;
			lock (sync)
				sessions.TryGetValue(Wire.Id(f.Length > 1 ? f[1] : ""), out session);

			switch (f[0])
			{
				case "M":
					Message message = Wire.ToMessage(f);
					message.SenderId = user.UserId;
					Route(message, user);
					break;
				case "JOINC":
					if (channel != null) channel.JoinChannel(user.UserId, user.Username);
					break;
				case "LEAVEC":
					if (channel != null) channel.LeaveChannel(user.UserId);
					break;
				case "CREATES":
					if (channel != null) channel.CreateSession(Wire.Id(f[2]), f[3], f[4], user);
					break;
				case "DESTROYS":
					if (session != null) session.Channel.DestroySession(session.SessionId);
					break;
				case "JOINS":
					if (session != null) session.JoinSession(user.UserId, user.Username);
					break;
				case "LEAVES":
					if (session != null) session.LeaveSession(user.UserId);
					break;
				case "LISTU":
					user.Send(ListUsers(f[1], Wire.Id(f[2])));
					break;
				case "LISTS":
					user.Send(ListSessions(f[1], GetChannelById(Wire.Id(f[2])) as ServerChannel));
					break;
				case "TORNEO":
					TorneoStatusEventArgs e = new TorneoStatusEventArgs(Int32.Parse(f[2]));
					try
					{
						TorneoStatusEventHandler handler = GetTorneoStatus;
						if (handler != null)
							handler(this, e);
					}
					finally
					{
						// the asker always gets an answer, even when the handler fails
						user.Send("TORNEO", f[1], e.Stato.ToString(), e.TurnoID.ToString(), e.Metadata);
					}
					break;
			}
		}

		/// <summary>
		/// UserConnecting may refuse (Cancel, Reason); otherwise the user is made, UserConnected and
		/// LeavedMatch are raised, the client gets its reply and the others are told.
		/// </summary>
		void Accept(Connection connection, string requestId, string username, string password)
		{
			UserEventArgs e = new UserEventArgs(Guid.NewGuid(), username);
			e.Password = password;
			try
			{
				UserEventHandler connecting = UserConnecting;
				if (connecting != null)
					connecting(this, e);
			}
			catch (Exception ex)
			{
				logger.Error("Error while validating a connection", ex);
				e.Cancel = true;
			}
			if (e.Cancel)
			{
				connection.Send("WELCOME", requestId, "0", ((int)e.Reason).ToString());
				connection.Close();
				return;
			}

			ServerUser user = new ServerUser(e.UserId, e.Username, e.IsAdmin, e.IsHiddenObserver, e.Role);
			user.UserMetadata = e.UserMetadata ?? "";
			user.connection = connection;
			connection.Owner = user;
			lock (sync)
				users[user.UserId] = user;

			UserEventHandler connected = UserConnected;
			if (connected != null)
				connected(this, new UserEventArgs(user));

			LeavedMatchEventArgs leaved = new LeavedMatchEventArgs();
			leaved.UserId = user.UserId;
			leaved.Username = user.Username;
			LeavedMatchEventHandler leavedHandler = LeavedMatch;
			if (leavedHandler != null)
				leavedHandler(this, leaved);

			List<string> reply = new List<string> { "WELCOME", requestId, "1", ((int)e.Reason).ToString(), Wire.Id(uniqueId),
				Wire.Id(user.UserId), user.Username, user.UserMetadata, Wire.Id(leaved.MatchGuid), leaved.Position.ToString() };
			lock (sync)
			{
				reply.Add(channels.Count.ToString());
				foreach (ServerChannel channel in channels.Values)
				{
					reply.Add(Wire.Id(channel.ChannelId));
					reply.Add(channel.ChannelName);
				}
				foreach (ServerUser other in users.Values)
				{
					reply.Add(Wire.Id(other.UserId));
					reply.Add(other.Username);
					reply.Add(other.UserMetadata);
				}
			}
			user.Send(reply.ToArray());

			List<Guid> others = AllUsers();
			others.Remove(user.UserId);
			SendTo(others, "UCONN", Wire.Id(user.UserId), user.Username, user.UserMetadata);
		}

		/// <summary>A message goes to the container, a channel, a session or the sender's own user by its ContainerId.</summary>
		void Route(Message message, ServerUser sender)
		{
			Guid containerId = message.ContainerId;
			ServerChannel channel = GetChannelById(containerId) as ServerChannel;
			ServerSession session;
			lock (sync)
				sessions.TryGetValue(containerId, out session);

			if (containerId == Guid.Empty || containerId == uniqueId)
				Wire.Raise(message, this, CommandMessageReceived, DocumentMessageReceived, EventMessageReceived, ErrorMessageReceived);
			else if (channel != null)
				channel.Raise(message);
			else if (session != null)
				session.Raise(message);
			else if (containerId == sender.UserId)
				sender.Raise(message);
		}

		string[] ListUsers(string requestId, Guid containerId)
		{
			List<string> reply = new List<string> { "LIST", requestId };
			lock (sync)
			{
				ServerChannel channel;
				ServerSession session;
				IEnumerable<KeyValuePair<Guid, string>> members;
				if (channels.TryGetValue(containerId, out channel))
					members = channel.members;
				else if (sessions.TryGetValue(containerId, out session))
					members = session.members;
				else
				{
					Dictionary<Guid, string> all = new Dictionary<Guid, string>();
					foreach (ServerUser user in users.Values)
						all[user.UserId] = user.Username;
					members = all;
				}
				foreach (KeyValuePair<Guid, string> member in members)
				{
					ServerUser user;
					reply.Add(Wire.Id(member.Key));
					reply.Add(member.Value);
					reply.Add(users.TryGetValue(member.Key, out user) ? user.UserMetadata : "");
				}
			}
			return reply.ToArray();
		}

		string[] ListSessions(string requestId, ServerChannel channel)
		{
			List<string> reply = new List<string> { "LIST", requestId };
			if (channel != null)
			{
				lock (sync)
				{
					foreach (ServerSession session in channel.sessions.Values)
					{
						reply.Add(Wire.Id(session.SessionId));
						reply.Add(session.SessionName);
						reply.Add(session.SessionMetadata);
					}
				}
			}
			return reply.ToArray();
		}

		#endregion
	}
}
