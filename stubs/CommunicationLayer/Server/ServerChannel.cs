// Stand-in for the outside message transport (VelveMex.CommunicationLayer.Server): a channel (a
// lobby room) and its sessions (tables) on the server side. Membership changes raise the server
// events and are told to the members concerned.
using System;
using System.Collections.Generic;

namespace VelveMex.CommunicationLayer.Server
{
	/// <summary>
	/// What a channel and a session share: their members, their messages, and joining and leaving
	/// (the server event is raised, then the members concerned are told).
	/// </summary>
	public abstract class ServerGroup
	{
		protected readonly ServerChannelContainer container;
		internal readonly Dictionary<Guid, string> members = new Dictionary<Guid, string>();

		protected ServerGroup(ServerChannelContainer container, Guid uniqueId)
		{
			this.container = container;
			UniqueId = uniqueId;
		}

		public Guid UniqueId { get; private set; }

		public event MessageEventHandler CommandMessageReceived;
		public event MessageEventHandler DocumentMessageReceived;
		public event MessageEventHandler EventMessageReceived;
		public event MessageEventHandler ErrorMessageReceived;

		/// <summary>
		/// The joining user first gets the other members (and what tellJoiner sends), then every
		/// member (the joiner too) is told of the join with the given frame.
		/// </summary>
		protected void Join(Guid userId, string username, UserEventHandler handler, string frame, Action<ServerUser> tellJoiner)
		{
			List<KeyValuePair<Guid, string>> others;
			lock (container.sync)
			{
				if (members.ContainsKey(userId))
					return;
				others = new List<KeyValuePair<Guid, string>>(members);
				members[userId] = username;
			}

			UserEventArgs e = container.ArgsFor(userId, username);
			if (handler != null)
				handler(this, e);

			ServerUser joiner = container.FindUser(userId);
			if (joiner != null)
			{
				foreach (KeyValuePair<Guid, string> other in others)
					joiner.Send(frame, Wire.Id(UniqueId), Wire.Id(other.Key), other.Value, container.MetadataOf(other.Key));
				if (tellJoiner != null)
					tellJoiner(joiner);
			}
			container.SendTo(Members(), frame, Wire.Id(UniqueId), Wire.Id(userId), e.Username, e.UserMetadata);
		}

		/// <summary>The leave event carries the user's Role, IsAdmin and IsHiddenObserver.</summary>
		protected void Leave(Guid userId, UserEventHandler handler, string frame)
		{
			string username;
			lock (container.sync)
			{
				if (!members.TryGetValue(userId, out username))
					return;
				members.Remove(userId);
			}

			if (handler != null)
				handler(this, container.ArgsFor(userId, username));

			List<Guid> recipients = Members();
			recipients.Add(userId);
			container.SendTo(recipients, frame, Wire.Id(UniqueId), Wire.Id(userId), username);
		}

		/// <summary>Sends to the message's DestinationId.</summary>
		public void SendMessage(IMessage message)
		{
			container.SendTo(new List<Guid> { message.DestinationId }, Wire.FromMessage(message, UniqueId));
		}

		/// <summary>Sends to every member.</summary>
		public void SendMessageToAll(IMessage message)
		{
			container.SendTo(Members(), Wire.FromMessage(message, UniqueId));
		}

		internal List<Guid> Members()
		{
			lock (container.sync)
				return new List<Guid>(members.Keys);
		}

		internal void Raise(IMessage message)
		{
			Wire.Raise(message, this, CommandMessageReceived, DocumentMessageReceived, EventMessageReceived, ErrorMessageReceived);
		}
	}

	public class ServerChannel : ServerGroup, IChannel
	{
		internal readonly Dictionary<Guid, ServerSession> sessions = new Dictionary<Guid, ServerSession>();

		internal ServerChannel(ServerChannelContainer container, Guid channelId, string channelName)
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

		public ISession GetSessionById(Guid sessionId)
		{
			lock (container.sync)
			{
				ServerSession session;
				return sessions.TryGetValue(sessionId, out session) ? session : null;
			}
		}

		public Guid CreateSession(string sessionName)
		{
			return CreateSession(Guid.NewGuid(), sessionName, "", null);
		}

		public Guid CreateSession(string sessionName, string sessionMetadata)
		{
			return CreateSession(Guid.NewGuid(), sessionName, sessionMetadata, null);
		}

		/// <summary>
		/// The session is registered before SessionCreated is raised, so handlers find it. Channel
		/// members (and the client that asked, if any) are told.
		/// </summary>
		internal Guid CreateSession(Guid sessionId, string sessionName, string sessionMetadata, ServerUser requester)
		{
			ServerSession session = new ServerSession(container, this, sessionId, sessionName, sessionMetadata ?? "");
			List<Guid> recipients;
			lock (container.sync)
			{
				if (container.sessions.ContainsKey(sessionId))
					return sessionId;
				sessions[sessionId] = session;
				container.sessions[sessionId] = session;
				recipients = new List<Guid>(members.Keys);
			}
			if (requester != null && !recipients.Contains(requester.UserId))
				recipients.Add(requester.UserId);

			SessionEventHandler handler = SessionCreated;
			if (handler != null)
				handler(this, new SessionEventArgs(ChannelId, sessionId, session.SessionName, session.SessionMetadata));

			container.SendTo(recipients, "SCREATED", Wire.Id(ChannelId), Wire.Id(sessionId), session.SessionName, session.SessionMetadata);
			return sessionId;
		}

		/// <summary>Removes the session (no leave events for its members) and tells channel and session members.</summary>
		public void DestroySession(Guid sessionId)
		{
			ServerSession session;
			List<Guid> recipients;
			lock (container.sync)
			{
				if (!sessions.TryGetValue(sessionId, out session))
					return;
				sessions.Remove(sessionId);
				container.sessions.Remove(sessionId);
				recipients = new List<Guid>(members.Keys);
				foreach (Guid id in session.members.Keys)
					if (!recipients.Contains(id))
						recipients.Add(id);
			}

			SessionEventHandler handler = SessionDestroyed;
			if (handler != null)
				handler(this, new SessionEventArgs(ChannelId, sessionId, session.SessionName, session.SessionMetadata));

			container.SendTo(recipients, "SDESTROYED", Wire.Id(ChannelId), Wire.Id(sessionId));
		}

		/// <summary>The joining user also gets the room's sessions.</summary>
		public void JoinChannel(Guid userId, string username)
		{
			Join(userId, username, UserJoinedChannel, "CJOINED", joiner =>
			{
				List<ServerSession> current;
				lock (container.sync)
					current = new List<ServerSession>(sessions.Values);
				foreach (ServerSession session in current)
					joiner.Send("SCREATED", Wire.Id(ChannelId), Wire.Id(session.SessionId), session.SessionName, session.SessionMetadata);
			});
		}

		public void LeaveChannel(Guid userId)
		{
			Leave(userId, UserLeavedChannel, "CLEFT");
		}

		/// <summary>Removes the channel from its container, if it is still there.</summary>
		public void Destroy()
		{
			container.DestroyChannel(ChannelId);
		}
	}

	public class ServerSession : ServerGroup, ISession
	{
		internal ServerSession(ServerChannelContainer container, ServerChannel channel, Guid sessionId, string sessionName, string sessionMetadata)
			: base(container, sessionId)
		{
			Channel = channel;
			SessionId = sessionId;
			SessionName = sessionName;
			SessionMetadata = sessionMetadata;
		}

		public ServerChannel Channel { get; private set; }
		public Guid SessionId { get; private set; }
		public string SessionName { get; private set; }
		public string SessionMetadata { get; private set; }

		public event UserEventHandler UserJoinedSession;
		public event UserEventHandler UserLeavedSession;

		public void JoinSession(Guid userId, string username)
		{
			Join(userId, username, UserJoinedSession, "SJOINED", null);
		}

		public void LeaveSession(Guid userId)
		{
			Leave(userId, UserLeavedSession, "SLEFT");
		}

		/// <summary>Destroys the session in its channel, if it is still there.</summary>
		public void Destroy()
		{
			Channel.DestroySession(SessionId);
		}
	}
}
