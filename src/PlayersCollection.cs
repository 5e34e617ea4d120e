using System;
using System.Collections.ObjectModel;

namespace VelveMex.GameManagement
{
	/// <summary>
	/// Raccolta di giocatori restituita da match, canali e contenitore (vedi PlayersDirectory).
	/// </summary>
	public class PlayersCollection : Collection<IPlayer>
	{
		/// <summary>
		/// Il nome utente e' confrontato senza distinguere maiuscole e minuscole, come fa Membership.
		/// </summary>
		public bool ContainsPlayer(string username)
		{
			return this.GetPlayerByUsername(username) != null;
		}

		/// <summary>
		/// Restituisce null se nessun giocatore della raccolta ha quel nome utente.
		/// </summary>
		public IPlayer GetPlayerByUsername(string username)
		{
			foreach (IPlayer player in this)
			{
				if (String.Compare(player.Username, username, StringComparison.OrdinalIgnoreCase) == 0)
					return player;
			}
			return null;
		}
	}
}
