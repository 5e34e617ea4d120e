// Stand-in for the tournament platform's Partecipante (BurracowebTorneoObjects): a registered
// player of a tournament, row of table torneo_partecipante.
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class Partecipante
	{
		public string Username;

		/// <summary>Participants matching a caller's filter and order, e.g. ("TorneoID=5", "TorneoID").</summary>
		public static Collection<Partecipante> GetItemsWithUsername(string filter, string order)
		{
			Collection<Partecipante> partecipanti = new Collection<Partecipante>();
			foreach (DataRow r in TorneoDatabase.Query("SELECT U.UserName FROM torneo_partecipante P INNER JOIN aspnet_users U ON U.UserId = P.UserId WHERE " + filter + " ORDER BY " + order).Rows)
			{
				Partecipante p = new Partecipante();
				p.Username = Convert.ToString(r["UserName"]);
				partecipanti.Add(p);
			}
			return partecipanti;
		}
	}
}
