using System;
using System.Collections.Generic;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Elenco dei giocatori connessi, uno per processo: il contenitore vi registra ogni giocatore
	/// alla connessione e lo toglie alla disconnessione; match e canali tengono solo gli id e
	/// risolvono qui i giocatori. Un client e un server nello stesso processo lo condividono.
	/// </summary>
	public static class PlayersDirectory
	{
		private static Dictionary<Guid, IPlayer> players = new Dictionary<Guid, IPlayer>();

		/// <summary>
		/// Un giocatore con lo stesso id gia' presente viene sostituito.
		/// </summary>
		public static void AddPlayer(IPlayer player)
		{
			lock (players)
			{
				players[player.PlayerId] = player;
			}
		}

		public static void RemovePlayer(Guid playerId)
		{
			lock (players)
			{
				players.Remove(playerId);
			}
		}

		public static bool ContainsPlayer(Guid playerId)
		{
			lock (players)
			{
				return players.ContainsKey(playerId);
			}
		}

		/// <summary>
		/// Restituisce null se il giocatore non e' connesso.
		/// </summary>
		public static IPlayer GetPlayerById(Guid playerId)
		{
			IPlayer player = null;
			lock (players)
			{
				players.TryGetValue(playerId, out player);
			}
			return player;
		}

		/// <summary>
		/// Restituisce Guid.Empty se nessun giocatore connesso ha quel nome utente (confronto senza
		/// distinguere maiuscole e minuscole, come Membership).
		/// </summary>
		public static Guid GetPlayerId(string username)
		{
			lock (players)
			{
				foreach (IPlayer player in players.Values)
				{
					if (String.Compare(player.Username, username, StringComparison.OrdinalIgnoreCase) == 0)
						return player.PlayerId;
				}
			}
			return Guid.Empty;
		}

		public static PlayersCollection GetPlayers()
		{
			PlayersCollection collection = new PlayersCollection();
			lock (players)
			{
				foreach (IPlayer player in players.Values)
					collection.Add(player);
			}
			return collection;
		}

		/// <summary>
		/// I giocatori degli id indicati, nell'ordine della lista; gli id non connessi sono
		/// saltati. La lista e' bloccata durante la lettura, come fanno match e canali quando la
		/// modificano.
		/// </summary>
		public static PlayersCollection GetPlayers(List<Guid> playerIds)
		{
			PlayersCollection collection = new PlayersCollection();
			lock (playerIds)
			{
				foreach (Guid playerId in playerIds)
				{
					IPlayer player = GetPlayerById(playerId);
					if (player != null)
						collection.Add(player);
				}
			}
			return collection;
		}

		public static void ClearPlayers()
		{
			lock (players)
			{
				players.Clear();
			}
		}
	}
}
