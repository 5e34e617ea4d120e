// Stand-in for the outside message transport (VelveMex.CommunicationLayer.Client): the client
// side connection, opened with username and password. Events are raised from the connection's
// reader thread, which never waits: a reply a caller waits for (ReceiveMessageByCorrelationId,
// lists, tournament status, the connect reply) is handed over to that caller.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace VelveMex.CommunicationLayer.Client
{
	public class ClientChannelContainer
	{
		internal readonly object sync = new object();
		internal readonly Dictionary<Guid, ClientSession> sessions = new Dictionary<Guid, ClientSession>();
		readonly Dictionary<Guid, ClientChannel> channels = new Dictionary<Guid, ClientChannel>();
		readonly Dictionary<Guid, ClientUser> users = new Dictionary<Guid, ClientUser>();
		readonly ReplyBox replies = new ReplyBox();
		readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ClientChannelContainer));
		Connection connection;

		public ClientChannelContainer()
		{
			Username = "";
			UserMetadata = "";
			LeavedMatch = new LeavedMatchEventArgs();
		}

		/// <summary>The server container's id (messages sent to the container carry it as ContainerId).</summary>
		public Guid UniqueId { get; private set; }
		public Guid UserId { get; private set; }
		/// <summary>The name the server gave this user (a trial login gets its own).</summary>
		public string Username { get; private set; }
		public string UserMetadata { get; private set; }
		/// <summary>The match this user left and its seat (MatchGuid empty when none).</summary>
		public LeavedMatchEventArgs LeavedMatch { get; private set; }
		/// <summary>The reason the server gave with its connect reply.</summary>
		public CommProtocolStatusCodes Reason { get; private set; }
		public bool IsConnected { get; private set; }

		public event UserEventHandler UserConnected;
		public event UserEventHandler UserDisconnected;
		public event ChannelEventHandler ChannelCreated;
		public event ChannelEventHandler ChannelDestroyed;
		public event MessageEventHandler CommandMessageReceived;
		public event MessageEventHandler DocumentMessageReceived;
		public event MessageEventHandler EventMessageReceived;
		public event MessageEventHandler ErrorMessageReceived;

		/// <summary>
		/// Connects to the server of appSettings "transportAddress"/"transportPort" and waits for its
		/// reply: true if accepted (then UserId, Username, UserMetadata, LeavedMatch, the channels and
		/// the connected users are set); false if refused, with Reason.
		/// </summary>
		public bool Connect(string username, string password)
		{
			TcpClient client = new TcpClient();
			client.Connect(TransportSettings.Address, TransportSettings.Port);
			connection = new Connection(client, HandleFrame, c => IsConnected = false);
			connection.Start();

			string[] reply = Request("CONNECT", username, password);
			if (reply == null || reply[2] != "1")
			{
				connection.Close();
				return false;
			}
			return true;
		}

		public void Disconnect()
		{
			if (connection != null)
				connection.Close();
		}

		public List<ClientChannel> GetChannels()
		{
			lock (sync)
				return new List<ClientChannel>(channels.Values);
		}

		public ClientChannel GetChannelById(Guid channelId)
		{
			lock (sync)
			{
				ClientChannel channel;
				return channels.TryGetValue(channelId, out channel) ? channel : null;
			}
		}

		/// <summary>The connected users (this one too), kept up to date by UserConnected/UserDisconnected.</summary>
		public UserCollection GetUsers()
		{
			UserCollection result = new UserCollection();
			lock (sync)
				foreach (ClientUser user in users.Values)
					result.Add(user);
			return result;
		}

		/// <summary>Sends to the server container (an empty ContainerId becomes UniqueId).</summary>
		public void SendMessage(IMessage message)
		{
			Send(Wire.FromMessage(message, UniqueId));
		}

		/// <summary>Waits (30 s at most) for the message whose CorrelationId is given; null if none came.</summary>
		public IMessage ReceiveMessageByCorrelationId(Guid correlationId)
		{
			return replies.Take(correlationId, TransportSettings.ReplyTimeout) as IMessage;
		}

		/// <summary>Asks the server a tournament's status (Stato, TurnoID, Metadata); null if no answer came.</summary>
		public TorneoStatusEventArgs GetTorneoStatus(int torneoID)
		{
			string[] reply = Request("TORNEO", torneoID.ToString());
			if (reply == null)
				return null;
			TorneoStatusEventArgs e = new TorneoStatusEventArgs(torneoID);
			e.Stato = Int32.Parse(reply[2]);
			e.TurnoID = Int32.Parse(reply[3]);
			e.Metadata = reply[4];
			return e;
		}

		#region Internals

		internal bool IsReaderThread { get { return connection != null && connection.IsReaderThread; } }

		internal void Send(params string[] frame)
		{
			connection.Send(frame);
		}

		/// <summary>Sends a request of the stand-in and waits for its reply; null on the reader thread or on timeout.</summary>
		internal string[] Request(string kind, params string[] args)
		{
			if (IsReaderThread)
				return null;
			Guid requestId = Guid.NewGuid();
			List<string> frame = new List<string> { kind, Wire.Id(requestId) };
			frame.AddRange(args);
			Send(frame.ToArray());
			return replies.Take(requestId, TransportSettings.ReplyTimeout) as string[];
		}

		/// <summary>Asks the server for the members of a channel or session and refreshes members with them.</summary>
		internal UserCollection ListUsers(Guid containerId, Dictionary<Guid, ClientUser> members)
		{
			string[] reply = Request("LISTU", Wire.Id(containerId));
			UserCollection result = new UserCollection();
			lock (sync)
			{
				if (reply != null)
				{
					members.Clear();
					for (int i = 2; i + 2 < reply.Length; i += 3)
						members[Wire.Id(reply[i])] = GetUser(Wire.Id(reply[i]), reply[i + 1], reply[i + 2]);
				}
				foreach (ClientUser user in members.Values)
					result.Add(user);
			}
			return result;
		}

		internal ClientUser GetUser(Guid userId, string username, string metadata)
		{
			lock (sync)
			{
				ClientUser user;
				return users.TryGetValue(userId, out user) ? user : new ClientUser(userId, username, metadata);
			}
		}

		internal void Forget(ClientChannel channel)
		{
			lock (sync)
			{
				channels.Remove(channel.ChannelId);
				foreach (Guid sessionId in channel.sessions.Keys)
					sessions.Remove(sessionId);
			}
		}

		void HandleFrame(Connection c, string[] f)
		{
			try
			{
				Dispatch(f);
			}
			catch (Exception ex)
			{
				logger.Error("Error while handling a frame", ex);
			}
		}

		void Dispatch(string[] f)
		{
			ClientChannel channel = f.Length > 1 ? GetChannelById(Wire.Id(f[1])) : null;
			ClientSession session = null;
			if (f.Length > 1)
				lock (sync)
					sessions.TryGetValue(Wire.Id(f[1]), out session);

			switch (f[0])
			{
				case "M":
					Message message = Wire.ToMessage(f);
					if (message.CorrelationId != Guid.Empty && replies.Put(message.CorrelationId, message))
						break;
					lock (sync)
					{
						channels.TryGetValue(message.ContainerId, out channel);
						sessions.TryGetValue(message.ContainerId, out session);
					}
					if (channel != null)
						channel.Raise(message);
					else if (session != null)
						session.Raise(message);
					else
						Wire.Raise(message, this, CommandMessageReceived, DocumentMessageReceived, EventMessageReceived, ErrorMessageReceived);
					break;
				case "WELCOME":
					Welcome(f);
					replies.Put(Wire.Id(f[1]), f);
					break;
				case "LIST":
				case "TORNEO":
					replies.Put(Wire.Id(f[1]), f);
					break;
				case "UCONN":
				{
					ClientUser user = new ClientUser(Wire.Id(f[1]), f[2], f[3]);
					lock (sync)
						users[user.UserId] = user;
					Raise(UserConnected, user);
					break;
				}
				case "UDISC":
				{
					ClientUser user = GetUser(Wire.Id(f[1]), f[2], "");
					lock (sync)
						users.Remove(user.UserId);
					Raise(UserDisconnected, user);
					break;
				}
				case "CCREATED":
				{
					ClientChannel created = new ClientChannel(this, Wire.Id(f[1]), f[2]);
					lock (sync)
						channels[created.ChannelId] = created;
					ChannelEventHandler handler = ChannelCreated;
					if (handler != null)
						handler(this, new ChannelEventArgs(created.ChannelId, created.ChannelName));
					break;
				}
				case "CDESTROYED":
					if (channel != null)
					{
						Forget(channel);
						ChannelEventHandler handler = ChannelDestroyed;
						if (handler != null)
							handler(this, new ChannelEventArgs(channel.ChannelId, channel.ChannelName));
					}
					break;
				case "CJOINED":
					if (channel != null) channel.OnUserJoined(GetUser(Wire.Id(f[2]), f[3], f[4]));
					break;
				case "CLEFT":
					if (channel != null) channel.OnUserLeft(Wire.Id(f[2]));
					break;
				case "SCREATED":
					if (channel != null) channel.OnSessionCreated(Wire.Id(f[2]), f[3], f[4]);
					break;
				case "SDESTROYED":
					if (channel != null) channel.OnSessionDestroyed(Wire.Id(f[2]));
					break;
				case "SJOINED":
					if (session != null) session.OnUserJoined(GetUser(Wire.Id(f[2]), f[3], f[4]));
					break;
				case "SLEFT":
					if (session != null) session.OnUserLeft(Wire.Id(f[2]));
					break;
			}
		}

		/// <summary>Fills the state from the connect reply, before any later frame is handled.</summary>
		void Welcome(string[] f)
		{
			Reason = (CommProtocolStatusCodes)Int32.Parse(f[3]);
			if (f[2] != "1")
				return;
			UniqueId = Wire.Id(f[4]);
			UserId = Wire.Id(f[5]);
			Username = f[6];
			UserMetadata = f[7];
			LeavedMatch = new LeavedMatchEventArgs();
			LeavedMatch.UserId = UserId;
			LeavedMatch.Username = Username;
			LeavedMatch.MatchGuid = Wire.Id(f[8]);
			LeavedMatch.Position = Int32.Parse(f[9]);
			int channelCount = Int32.Parse(f[10]);
			int i = 11;
			lock (sync)
			{
				for (int n = 0; n < channelCount; n++, i += 2)
				{
					ClientChannel channel = new ClientChannel(this, Wire.Id(f[i]), f[i + 1]);
					channels[channel.ChannelId] = channel;
				}
				for (; i + 2 < f.Length; i += 3)
				{
					ClientUser user = new ClientUser(Wire.Id(f[i]), f[i + 1], f[i + 2]);
					users[user.UserId] = user;
				}
			}
			IsConnected = true;
		}

		void Raise(UserEventHandler handler, ClientUser user)
		{
			if (handler != null)
				handler(this, new UserEventArgs(user));
		}

		#endregion
	}

	/// <summary>A user as the client knows it: id, name and the metadata the server gave it.</summary>
	public class ClientUser : IUser
	{
		public ClientUser(Guid userId, string username, string userMetadata)
		{
			UserId = userId;
			Username = username;
			UserMetadata = userMetadata;
		}

		public Guid UserId { get; private set; }
		public string Username { get; private set; }
		public string UserMetadata { get; private set; }
		public UserRole Role { get { return UserRole.Player; } }
		public bool IsAdmin { get { return false; } }
		public bool IsHiddenObserver { get { return false; } }
	}
}
