/*
 * Top-level registry of match channels and connected players. It creates, destroys and finds
 * channels by id or name, and finds players by id or username. It also broadcasts chat and raises
 * events for channel changes and player connections or disconnections.
 */
using System;
using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Summary description for IMatchChannelContainer.
	/// </summary>
	public interface IMatchChannelContainer
	{
		void Initialize();
		void Destroy();
        void CreateDefaultChannels();

		Guid CreateMatchChannel(string channelName);
		void DestroyMatchChannel(Guid channelId);

		MatchChannelCollection GetMatchChannels();
		IMatchChannel GetMatchChannelById(Guid channelId);
		Guid GetMatchChannelId(string matchChannelName);

		PlayersCollection GetPlayers();
		IPlayer GetPlayerById(Guid playerId);
		Guid GetPlayerId(string username);
		IPlayer GetPlayerByUsername(string username);

		void SendChatMessage(string message);

		event MatchChannelEventHandler MatchChannelCreated;
		event MatchChannelEventHandler MatchChannelDestroyed;
		event PlayerEventHandler PlayerConnected;
		event PlayerEventHandler PlayerDisconnected;
		event ChatMessageHandler ChatMessageReceived;
	}
}
