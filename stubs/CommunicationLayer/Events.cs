// Stand-in for the outside message transport (VelveMex.CommunicationLayer): event arguments and
// handler delegates named by the game code.
using System;

namespace VelveMex.CommunicationLayer
{
	public delegate void MessageEventHandler(object sender, MessageEventArgs e);
	public delegate void UserEventHandler(object sender, UserEventArgs e);
	public delegate void ChannelEventHandler(object sender, ChannelEventArgs e);
	public delegate void SessionEventHandler(object sender, SessionEventArgs e);
	public delegate void LeavedMatchEventHandler(object sender, LeavedMatchEventArgs e);
	public delegate void TorneoStatusEventHandler(object sender, TorneoStatusEventArgs e);

	public class MessageEventArgs : EventArgs
	{
		public MessageEventArgs(IMessage message) { Message = message; }
		public IMessage Message { get; private set; }
	}

	/// <summary>
	/// A user event. On UserConnecting a handler may change Role, Username, UserMetadata, IsAdmin,
	/// IsHiddenObserver and Reason, and set Cancel to refuse the connection.
	/// </summary>
	public class UserEventArgs : EventArgs
	{
		public UserEventArgs(Guid userId, string username)
		{
			UserId = userId;
			Username = username;
			Password = "";
			UserMetadata = "";
			Role = UserRole.Player;
			Reason = CommProtocolStatusCodes.OK;
		}

		public UserEventArgs(IUser user)
			: this(user.UserId, user.Username)
		{
			UserMetadata = user.UserMetadata;
			Role = user.Role;
			IsAdmin = user.IsAdmin;
			IsHiddenObserver = user.IsHiddenObserver;
		}

		public Guid UserId { get; private set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string UserMetadata { get; set; }
		public UserRole Role { get; set; }
		public bool IsAdmin { get; set; }
		public bool IsHiddenObserver { get; set; }
		public CommProtocolStatusCodes Reason { get; set; }
		public bool Cancel { get; set; }
	}

	public class ChannelEventArgs : EventArgs
	{
		public ChannelEventArgs()
		{
		}

		public ChannelEventArgs(Guid channelId, string channelName)
		{
			ChannelId = channelId;
			ChannelName = channelName;
		}

		public Guid ChannelId { get; private set; }
		public string ChannelName { get; private set; }
	}

	public class SessionEventArgs : EventArgs
	{
		public SessionEventArgs(Guid channelId, Guid sessionId, string sessionName, string sessionMetadata)
		{
			ChannelId = channelId;
			SessionId = sessionId;
			SessionName = sessionName;
			SessionMetadata = sessionMetadata;
		}

		public Guid ChannelId { get; private set; }
		public Guid SessionId { get; private set; }
		public string SessionName { get; private set; }
		public string SessionMetadata { get; private set; }
	}

	/// <summary>The match a user left and the seat, filled by the LeavedMatch handler at connect.</summary>
	public class LeavedMatchEventArgs : EventArgs
	{
		public LeavedMatchEventArgs()
		{
			Username = "";
		}

		public Guid UserId { get; set; }
		public string Username { get; set; }
		public Guid MatchGuid { get; set; }
		public int Position { get; set; }
	}

	/// <summary>A tournament's status; the GetTorneoStatus handler fills Stato, TurnoID and Metadata.</summary>
	public class TorneoStatusEventArgs : EventArgs
	{
		public TorneoStatusEventArgs(int torneoID)
		{
			TorneoID = torneoID;
			Metadata = "";
		}

		public int TorneoID { get; private set; }
		public int Stato { get; set; }
		public int TurnoID { get; set; }
		public string Metadata { get; set; }
	}
}
