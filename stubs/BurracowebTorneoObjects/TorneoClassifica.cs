// Stand-in for the tournament platform's TorneoClassifica (BurracowebTorneoObjects): a
// tournament's rounds and standings.
using System.Collections.ObjectModel;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class TorneoClassifica
	{
		/// <summary>The rounds in order; the last is the current one.</summary>
		public Collection<Turno> Turni;

		public static TorneoClassifica GetItem(int torneoID)
		{
			TorneoClassifica classifica = new TorneoClassifica();
			classifica.Turni = Turno.GetItems(torneoID);
			return classifica;
		}

		/// <summary>
		/// One row per pair: usernameI, usernameII, girone, vp (victory points) and risultato
		/// (points) summed over its rounds; by group, then vp and risultato, best first.
		/// </summary>
		public static DataTable GetDTClassifica(int torneoID)
		{
			return TorneoDatabase.Query("SELECT C.CoppiaNumero AS coppia, U1.UserName AS usernameI, U2.UserName AS usernameII, C.Girone AS girone, " +
				"IFNULL(SUM(K.Punteggio), 0) AS vp, IFNULL(SUM(K.Risultato), 0) AS risultato " + Coppia.Giocatori +
				"LEFT JOIN torneo_classifica K ON K.TorneoID = C.TorneoID AND K.CoppiaID = C.CoppiaNumero " +
				"WHERE C.TorneoID = ?TorneoID GROUP BY C.CoppiaNumero, U1.UserName, U2.UserName, C.Girone ORDER BY girone, vp DESC, risultato DESC",
				"?TorneoID", torneoID);
		}
	}
}
