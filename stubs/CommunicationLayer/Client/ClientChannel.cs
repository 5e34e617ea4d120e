// Stand-in for the outside message transport (VelveMex.CommunicationLayer.Client): a channel (a
// lobby room) and its sessions (tables) as the client sees them. Joining, leaving, creating and
// destroying are requests to the server; the events come back from it.
using System;
using System.Collections.Generic;

namespace VelveMex.CommunicationLayer.Client
{
	/// <summary>
	/// What a channel and a session share on the client: their members, as the server tells them,
	/// and their messages.
	/// </summary>
	public abstract class ClientGroup
	{
		protected readonly ClientChannelContainer container;
		readonly Dictionary<Guid, ClientUser> members = new Dictionary<Guid, ClientUser>();

		protected ClientGroup(ClientChannelContainer container, Guid uniqueId)
		{
			this.container = container;
			UniqueId = uniqueId;
		}

		public Guid UniqueId { get; private set; }

		public event MessageEventHandler CommandMessageReceived;
		public event MessageEventHandler DocumentMessageReceived;
		public event MessageEventHandler EventMessageReceived;
		public event MessageEventHandler ErrorMessageReceived;

		/// <summary>Asks the server for the members (on the reader thread: the ones known here).</summary>
		public UserCollection GetUsers()
		{
			return container.ListUsers(UniqueId, members);
		}

		/// <summary>Sends to the server's channel or session (an empty ContainerId becomes its id).</summary>
		public void SendMessage(IMessage message)
		{
			container.Send(Wire.FromMessage(message, UniqueId));
		}

		public IMessage ReceiveMessageByCorrelationId(Guid correlationId)
		{
			return container.ReceiveMessageByCorrelationId(correlationId);
		}

		internal void Raise(IMessage message)
		{
			Wire.Raise(message, this, CommandMessageReceived, DocumentMessageReceived, EventMessageReceived, ErrorMessageReceived);
		}

		protected void AddMember(ClientUser user, UserEventHandler handler)
		{
			lock (container.sync)
			{
				if (members.ContainsKey(user.UserId))
					return;
				members[user.UserId] = user;
			}
			if (handler != null)
				handler(this, new UserEventArgs(user));
		}

		protected void RemoveMember(Guid userId, UserEventHandler handler)
		{
			ClientUser user;
			lock (container.sync)
			{
				if (!members.TryGetValue(userId, out user))
					return;
				members.Remove(userId);
			}
			if (handler != null)
				handler(this, new UserEventArgs(user));
		}
	}

	public class ClientChannel : ClientGroup, IChannel
	{
		internal readonly Dictionary<Guid, ClientSession> sessions = new Dictionary<Guid, ClientSession>();

		internal ClientChannel(ClientChannelContainer container, Guid channelId, string channelName)
			: base(container, channelId)
		{
			ChannelId = channelId;
			ChannelName = channelName;
		}

		public Guid ChannelId { get; private set; }
		public string ChannelName { get; private set; }

		public event UserEventHandler UserJoinedChannel;
		public event UserEventHandler UserLeavedChannel;
		public event SessionEventHandler SessionCreated;
		public event SessionEventHandler SessionDestroyed;

		/// <summary>Asks to join; the joiner then gets the room's members and sessions as events.</summary>
		public void JoinChannel(Guid userId, string username)
		{
			container.Send("JOINC", Wire.Id(ChannelId));
		}

		public void LeaveChannel(Guid userId)
		{
			container.Send("LEAVEC", Wire.Id(ChannelId));
		}

		/// <summary>Asks the server for a session; SessionCreated follows. Returns the new session's id.</summary>
		public Guid CreateSession(string sessionName, string sessionMetadata)
		{
			Guid sessionId = Guid.NewGuid();
			container.Send("CREATES", Wire.Id(ChannelId), Wire.Id(sessionId), sessionName, sessionMetadata);
			return sessionId;
		}

		public void DestroySession(Guid sessionId)
		{
			container.Send("DESTROYS", Wire.Id(sessionId));
		}

		public ISession GetSessionById(Guid sessionId)
		{
			lock (container.sync)
			{
				ClientSession session;
				return sessions.TryGetValue(sessionId, out session) ? session : null;
			}
		}

		/// <summary>Asks the server for the room's sessions (on the reader thread: the ones known here).</summary>
		public SessionCollection GetSessions()
		{
			string[] reply = container.Request("LISTS", Wire.Id(ChannelId));
			SessionCollection result = new SessionCollection();
			lock (container.sync)
			{
				if (reply != null)
				{
					Dictionary<Guid, ClientSession> listed = new Dictionary<Guid, ClientSession>();
					for (int i = 2; i + 2 < reply.Length; i += 3)
					{
						Guid sessionId = Wire.Id(reply[i]);
						ClientSession session;
						if (!sessions.TryGetValue(sessionId, out session))
							session = new ClientSession(container, this, sessionId, reply[i + 1], reply[i + 2]);
						listed[sessionId] = session;
					}
					foreach (Guid sessionId in sessions.Keys)
						container.sessions.Remove(sessionId);
					sessions.Clear();
					foreach (ClientSession session in listed.Values)
					{
						sessions[session.SessionId] = session;
						container.sessions[session.SessionId] = session;
					}
				}
				foreach (ClientSession session in sessions.Values)
					result.Add(session);
			}
			return result;
		}

		/// <summary>Forgets the channel here; the server's channel stays.</summary>
		public void Destroy()
		{
			container.Forget(this);
		}

		internal void OnUserJoined(ClientUser user)
		{
			AddMember(user, UserJoinedChannel);
		}

		internal void OnUserLeft(Guid userId)
		{
			RemoveMember(userId, UserLeavedChannel);
		}

		/// <summary>The session is registered before SessionCreated is raised.</summary>
		internal void OnSessionCreated(Guid sessionId, string sessionName, string sessionMetadata)
		{
			ClientSession session = new ClientSession(container, this, sessionId, sessionName, sessionMetadata);
			lock (container.sync)
			{
				if (sessions.ContainsKey(sessionId))
					return;
				sessions[sessionId] = session;
				container.sessions[sessionId] = session;
			}
			SessionEventHandler handler = SessionCreated;
			if (handler != null)
				handler(this, new SessionEventArgs(ChannelId, sessionId, sessionName, sessionMetadata));
		}

		internal void OnSessionDestroyed(Guid sessionId)
		{
			ClientSession session;
			lock (container.sync)
			{
				if (!sessions.TryGetValue(sessionId, out session))
					return;
				sessions.Remove(sessionId);
				container.sessions.Remove(sessionId);
			}
			SessionEventHandler handler = SessionDestroyed;
			if (handler != null)
				handler(this, new SessionEventArgs(ChannelId, sessionId, session.SessionName, session.SessionMetadata));
		}

		internal void Forget(ClientSession session)
		{
			lock (container.sync)
			{
				sessions.Remove(session.SessionId);
				container.sessions.Remove(session.SessionId);
			}
		}
	}

	public class ClientSession : ClientGroup, ISession
	{
		internal ClientSession(ClientChannelContainer container, ClientChannel channel, Guid sessionId, string sessionName, string sessionMetadata)
			: base(container, sessionId)
		{
			Channel = channel;
			SessionId = sessionId;
			SessionName = sessionName;
			SessionMetadata = sessionMetadata;
		}

		public ClientChannel Channel { get; private set; }
		public Guid SessionId { get; private set; }
		public string SessionName { get; private set; }
		public string SessionMetadata { get; private set; }

		public event UserEventHandler UserJoinedSession;
		public event UserEventHandler UserLeavedSession;

		/// <summary>Asks to join; the joiner then gets the session's members as events.</summary>
		public void JoinSession(Guid userId, string username)
		{
			container.Send("JOINS", Wire.Id(SessionId));
		}

		public void LeaveSession(Guid userId)
		{
			container.Send("LEAVES", Wire.Id(SessionId));
		}

		/// <summary>Forgets the session here; the server's session stays.</summary>
		public void Destroy()
		{
			Channel.Forget(this);
		}

		internal void OnUserJoined(ClientUser user)
		{
			AddMember(user, UserJoinedSession);
		}

		internal void OnUserLeft(Guid userId)
		{
			RemoveMember(userId, UserLeavedSession);
		}
	}
}
