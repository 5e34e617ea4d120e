/*
 * Holds what the server-side and client-side room containers share: the channel collection, a
 * message factory, and the container events with their protected raisers. Connection, channel
 * creation and all lookups are abstract. The server program drives a concrete container in this
 * order: Initialize, CreateDefaultChannels, CreateMatchChannel, and Destroy when input ends. The
 * example client instead connects, looks a room up by name and calls Destroy on exit.
 */
using System;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Base del contenitore delle stanze, lato server e lato client: raccolta dei canali, eventi
	/// di IMatchChannelContainer e i metodi OnX che li sollevano. I giocatori connessi stanno in
	/// PlayersDirectory.
	/// </summary>
	public abstract class BaseMatchChannelContainer : IMatchChannelContainer
	{
		#region Protected Members
		/// <summary>
		/// Created in the constructor, so subclasses can use it without checking for null.
		/// </summary>
		protected MatchChannelCollection matchChannels;
		protected GameProtocolMessageFactory messageFactory;
		#endregion

		#region Constructors
		protected BaseMatchChannelContainer()
		{
			this.matchChannels = new MatchChannelCollection();
			this.messageFactory = new GameProtocolMessageFactory();
		}
		#endregion

		#region Events
		public event MatchChannelEventHandler MatchChannelCreated;
		public event MatchChannelEventHandler MatchChannelDestroyed;
		public event PlayerEventHandler PlayerConnected;
		public event PlayerEventHandler PlayerDisconnected;
		public event ChatMessageHandler ChatMessageReceived;
		#endregion

		#region Event Raisers
		/// <summary>
		/// Each raiser skips when there are no subscribers and otherwise calls the handlers
		/// synchronously, with the container as sender.
		/// </summary>
		protected virtual void OnMatchChannelCreated(MatchChannelEventArgs e)
		{
			if (MatchChannelCreated != null)
				MatchChannelCreated(this, e);
		}

		protected virtual void OnMatchChannelDestroyed(MatchChannelEventArgs e)
		{
			if (MatchChannelDestroyed != null)
				MatchChannelDestroyed(this, e);
		}

		protected virtual void OnPlayerConnected(PlayerEventArgs e)
		{
			if (PlayerConnected != null)
				PlayerConnected(this, e);
		}

		protected virtual void OnPlayerDisconnected(PlayerEventArgs e)
		{
			if (PlayerDisconnected != null)
				PlayerDisconnected(this, e);
		}

		protected virtual void OnChatMessageReceived(ChatMessageEventArgs e)
		{
			if (ChatMessageReceived != null)
				ChatMessageReceived(this, e);
		}
		#endregion

		#region Connection
		/// <summary>
		/// The third overload reports the credential check through the out flag rather than a
		/// return value; the example client's Connect(username, password) returning bool is a
		/// different, subclass-level method.
		/// </summary>
		public abstract void Connect(Guid playerId);
		public abstract void Connect(Guid playerId, string username);
		public abstract void Connect(Guid playerId, string username, string password, out bool isValidated);
		public abstract void Disconnect(Guid playerId);
		public abstract bool IsPlayerConnected(Guid playerId);
		#endregion

		#region IMatchChannelContainer
		public abstract void Initialize();
		public abstract void Destroy();
		public abstract void CreateDefaultChannels();

		/// <summary>
		/// Returns the new channel's id; GetMatchChannelId maps a name back to an id, which is how
		/// the example finds "Azzurra".
		/// </summary>
		public abstract Guid CreateMatchChannel(string channelName);
		public abstract void DestroyMatchChannel(Guid channelId);

		public abstract MatchChannelCollection GetMatchChannels();
		public abstract IMatchChannel GetMatchChannelById(Guid channelId);
		public abstract Guid GetMatchChannelId(string matchChannelName);

		public abstract PlayersCollection GetPlayers();
		public abstract IPlayer GetPlayerById(Guid playerId);
		public abstract Guid GetPlayerId(string username);
		public abstract IPlayer GetPlayerByUsername(string username);

		public abstract void SendChatMessage(string message);
		#endregion
	}
}
