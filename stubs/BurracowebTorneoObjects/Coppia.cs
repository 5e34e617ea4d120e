// Stand-in for the tournament platform's Coppia (BurracowebTorneoObjects): a pair of participants,
// row of table torneo_coppia, with its players' usernames.
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class Coppia
	{
		public string UsernameI;
		public string UsernameII;

		internal const string Giocatori = "FROM torneo_coppia C " +
			"INNER JOIN torneo_partecipante P1 ON P1.PartecipanteID = C.PartecipanteI INNER JOIN aspnet_users U1 ON U1.UserId = P1.UserId " +
			"INNER JOIN torneo_partecipante P2 ON P2.PartecipanteID = C.PartecipanteII INNER JOIN aspnet_users U2 ON U2.UserId = P2.UserId ";

		/// <summary>The pair numbered coppiaNumero in the tournament (one entry, or none).</summary>
		public static Collection<Coppia> GetCoppiaCognomiClass(int torneoID, int coppiaNumero)
		{
			Collection<Coppia> coppie = new Collection<Coppia>();
			foreach (DataRow r in TorneoDatabase.Query("SELECT U1.UserName AS UsernameI, U2.UserName AS UsernameII " + Giocatori +
				"WHERE C.TorneoID = ?TorneoID AND C.CoppiaNumero = ?CoppiaNumero", "?TorneoID", torneoID, "?CoppiaNumero", coppiaNumero).Rows)
			{
				Coppia c = new Coppia();
				c.UsernameI = Convert.ToString(r["UsernameI"]);
				c.UsernameII = Convert.ToString(r["UsernameII"]);
				coppie.Add(c);
			}
			return coppie;
		}
	}
}
