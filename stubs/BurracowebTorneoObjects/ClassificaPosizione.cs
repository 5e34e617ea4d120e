// Stand-in for the tournament platform's ClassificaPosizione (BurracowebTorneoObjects): a pair's
// result in one round, row of table torneo_classifica.
using System;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class ClassificaPosizione
	{
		public int TorneoID;
		public int TurnoID;
		public int CoppiaID;
		public int Girone;
		public int Risultato;
		public int Punteggio;
		public int PartiteGiocate;

		/// <summary>The pair's row for the round, or a new one with those keys when there is none yet.</summary>
		public static ClassificaPosizione GetItem(int torneoID, int turnoID, int coppiaID)
		{
			ClassificaPosizione cp = new ClassificaPosizione();
			cp.TorneoID = torneoID;
			cp.TurnoID = turnoID;
			cp.CoppiaID = coppiaID;
			DataTable dt = TorneoDatabase.Query("SELECT Girone, Risultato, Punteggio, PartiteGiocate FROM torneo_classifica WHERE TorneoID = ?TorneoID AND TurnoID = ?TurnoID AND CoppiaID = ?CoppiaID",
				"?TorneoID", torneoID, "?TurnoID", turnoID, "?CoppiaID", coppiaID);
			if (dt.Rows.Count > 0)
			{
				DataRow r = dt.Rows[0];
				cp.Girone = Convert.ToInt32(r["Girone"]);
				cp.Risultato = Convert.ToInt32(r["Risultato"]);
				cp.Punteggio = Convert.ToInt32(r["Punteggio"]);
				cp.PartiteGiocate = Convert.ToInt32(r["PartiteGiocate"]);
			}
			return cp;
		}

		/// <summary>Writes the row, inserting it the first time.</summary>
		public void Update()
		{
			TorneoDatabase.Execute("INSERT INTO torneo_classifica (TorneoID, TurnoID, CoppiaID, Girone, Risultato, Punteggio, PartiteGiocate) " +
				"VALUES (?TorneoID, ?TurnoID, ?CoppiaID, ?Girone, ?Risultato, ?Punteggio, ?PartiteGiocate) " +
				"ON DUPLICATE KEY UPDATE Girone = VALUES(Girone), Risultato = VALUES(Risultato), Punteggio = VALUES(Punteggio), PartiteGiocate = VALUES(PartiteGiocate)",
				"?TorneoID", TorneoID, "?TurnoID", TurnoID, "?CoppiaID", CoppiaID, "?Girone", Girone, "?Risultato", Risultato, "?Punteggio", Punteggio, "?PartiteGiocate", PartiteGiocate);
		}
	}
}
