// Stand-in for the tournament platform's Torneo (BurracowebTorneoObjects): a row of table torneo.
using System;
using System.Data;
using BurracowebTorneoObjects.Types;

namespace BurracowebTorneoObjects
{
	public class Torneo
	{
		public int TorneoID;
		public TorneoStato Stato;
		public int NMT;
		public int DurataTurno;

		/// <summary>The tournament, or one with TorneoID 0 when there is none.</summary>
		public static Torneo GetItem(int torneoID)
		{
			Torneo torneo = new Torneo();
			DataTable dt = TorneoDatabase.Query("SELECT TorneoID, Stato, NMT, DurataTurno FROM torneo WHERE TorneoID = ?TorneoID", "?TorneoID", torneoID);
			if (dt.Rows.Count > 0)
			{
				DataRow r = dt.Rows[0];
				torneo.TorneoID = Convert.ToInt32(r["TorneoID"]);
				torneo.Stato = (TorneoStato)Convert.ToInt32(r["Stato"]);
				torneo.NMT = Convert.ToInt32(r["NMT"]);
				torneo.DurataTurno = Convert.ToInt32(r["DurataTurno"]);
			}
			return torneo;
		}

		/// <summary>The match set type the tables of an NMT play.</summary>
		public static int GetNMTByID(int nmtID)
		{
			DataTable dt = TorneoDatabase.Query("SELECT MatchSetType FROM torneo_nmt WHERE NMTID = ?NMTID", "?NMTID", nmtID);
			if (dt.Rows.Count == 0)
				throw new InvalidOperationException("NMT " + nmtID + " non trovato");
			return Convert.ToInt32(dt.Rows[0][0]);
		}

		/// <summary>
		/// True once NumeroTurni rounds are concluded; then the tournament is marked Concluso.
		/// </summary>
		public static bool IsCompleted(int torneoID)
		{
			DataTable dt = TorneoDatabase.Query("SELECT T.NumeroTurni, (SELECT COUNT(*) FROM torneo_turno R WHERE R.TorneoID = T.TorneoID AND R.TurnoConcluso = ?Concluso) AS Conclusi FROM torneo T WHERE T.TorneoID = ?TorneoID",
				"?Concluso", (int)Turno.TurnoStato.Concluso, "?TorneoID", torneoID);
			if (dt.Rows.Count == 0 || Convert.ToInt32(dt.Rows[0]["Conclusi"]) < Convert.ToInt32(dt.Rows[0]["NumeroTurni"]))
				return false;
			TorneoDatabase.Execute("UPDATE torneo SET Stato = ?Stato WHERE TorneoID = ?TorneoID", "?Stato", (int)TorneoStato.Concluso, "?TorneoID", torneoID);
			return true;
		}
	}
}
