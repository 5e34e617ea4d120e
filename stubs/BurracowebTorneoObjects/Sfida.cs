// Stand-in for the tournament platform's Sfida (BurracowebTorneoObjects): a challenge of two pairs
// at one table in one round, row of table torneo_sfida.
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class Sfida
	{
		public enum SfidaStato
		{
			DaGiocare = 0,
			InSfida = 1,
			Giocata = 2
		}

		public int SfidaID;
		public int TorneoID;
		public int Turno;
		public int Girone;
		public int TavoloNumero;
		public int Coppia1Numero;
		public int Coppia2Numero;
		public int Coppia1Risultato;
		public int Coppia2Risultato;
		public SfidaStato Stato;

		const string Colonne = "SELECT SfidaID, TorneoID, Turno, Girone, TavoloNumero, Coppia1Numero, Coppia2Numero, Coppia1Risultato, Coppia2Risultato, Stato FROM torneo_sfida ";

		public static Sfida GetItem(int sfidaID)
		{
			Collection<Sfida> sfide = Load(Colonne + "WHERE SfidaID = ?SfidaID", "?SfidaID", sfidaID);
			return sfide.Count > 0 ? sfide[0] : null;
		}

		internal static Collection<Sfida> GetItems(int torneoID, int turno)
		{
			return Load(Colonne + "WHERE TorneoID = ?TorneoID AND Turno = ?Turno ORDER BY TavoloNumero", "?TorneoID", torneoID, "?Turno", turno);
		}

		static Collection<Sfida> Load(string sql, params object[] parameters)
		{
			Collection<Sfida> sfide = new Collection<Sfida>();
			foreach (DataRow r in TorneoDatabase.Query(sql, parameters).Rows)
			{
				Sfida s = new Sfida();
				s.SfidaID = Convert.ToInt32(r["SfidaID"]);
				s.TorneoID = Convert.ToInt32(r["TorneoID"]);
				s.Turno = Convert.ToInt32(r["Turno"]);
				s.Girone = Convert.ToInt32(r["Girone"]);
				s.TavoloNumero = Convert.ToInt32(r["TavoloNumero"]);
				s.Coppia1Numero = Convert.ToInt32(r["Coppia1Numero"]);
				s.Coppia2Numero = Convert.ToInt32(r["Coppia2Numero"]);
				s.Coppia1Risultato = Convert.ToInt32(r["Coppia1Risultato"]);
				s.Coppia2Risultato = Convert.ToInt32(r["Coppia2Risultato"]);
				s.Stato = (SfidaStato)Convert.ToInt32(r["Stato"]);
				sfide.Add(s);
			}
			return sfide;
		}

		/// <summary>
		/// Victory points of the winning pair for a score difference, from the tournament's bands
		/// in torneo_vp (the losing pair gets the rest of 20).
		/// </summary>
		public static int GetVPByTorneoID(int torneoID, int differenza)
		{
			DataTable dt = TorneoDatabase.Query("SELECT VP FROM torneo_vp WHERE TorneoID = ?TorneoID AND ?Differenza >= DifferenzaMin AND (DifferenzaMax IS NULL OR ?Differenza <= DifferenzaMax)",
				"?TorneoID", torneoID, "?Differenza", differenza);
			if (dt.Rows.Count == 0)
				throw new InvalidOperationException("Nessuna fascia VP per il torneo " + torneoID + " e la differenza " + differenza);
			return Convert.ToInt32(dt.Rows[0][0]);
		}

		public void Update()
		{
			TorneoDatabase.Execute("UPDATE torneo_sfida SET TorneoID = ?TorneoID, Turno = ?Turno, Girone = ?Girone, TavoloNumero = ?TavoloNumero, Coppia1Numero = ?Coppia1Numero, Coppia2Numero = ?Coppia2Numero, " +
				"Coppia1Risultato = ?Coppia1Risultato, Coppia2Risultato = ?Coppia2Risultato, Stato = ?Stato WHERE SfidaID = ?SfidaID",
				"?TorneoID", TorneoID, "?Turno", Turno, "?Girone", Girone, "?TavoloNumero", TavoloNumero, "?Coppia1Numero", Coppia1Numero, "?Coppia2Numero", Coppia2Numero,
				"?Coppia1Risultato", Coppia1Risultato, "?Coppia2Risultato", Coppia2Risultato, "?Stato", (int)Stato, "?SfidaID", SfidaID);
		}
	}
}
