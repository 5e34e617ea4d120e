// Stand-in for the outside message transport (VelveMex.CommunicationLayer.Server): a connected
// user on the server side.
using System;

namespace VelveMex.CommunicationLayer.Server
{
	public class ServerUser : IUser
	{
		internal Connection connection;

		public ServerUser(Guid userId, string username, bool isAdmin, bool isHiddenObserver, UserRole role)
		{
			UserId = userId;
			Username = username;
			IsAdmin = isAdmin;
			IsHiddenObserver = isHiddenObserver;
			Role = role;
			UserMetadata = "";
		}

		public Guid UserId { get; private set; }
		public string Username { get; private set; }
		public string UserMetadata { get; internal set; }
		public UserRole Role { get; private set; }
		public bool IsAdmin { get; private set; }
		public bool IsHiddenObserver { get; private set; }

		/// <summary>Messages a client sends with its own user id as ContainerId.</summary>
		public event MessageEventHandler CommandMessageReceived;
		public event MessageEventHandler DocumentMessageReceived;
		public event MessageEventHandler EventMessageReceived;
		public event MessageEventHandler ErrorMessageReceived;

		/// <summary>Sends the message to this user, whatever its DestinationId.</summary>
		public void SendMessage(IMessage message)
		{
			Connection c = connection;
			if (c != null)
				c.Send(Wire.FromMessage(message, Guid.Empty));
		}

		internal void Send(params string[] fields)
		{
			Connection c = connection;
			if (c != null)
				c.Send(fields);
		}

		internal void Raise(IMessage message)
		{
			Wire.Raise(message, this, CommandMessageReceived, DocumentMessageReceived, EventMessageReceived, ErrorMessageReceived);
		}
	}
}
