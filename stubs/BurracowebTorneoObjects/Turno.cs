// Stand-in for the tournament platform's Turno (BurracowebTorneoObjects): a round, row of table torneo_turno.
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace BurracowebTorneoObjects
{
	public class Turno
	{
		public enum TurnoStato
		{
			NonIniziato = 0,
			INCORSO = 1,
			Concluso = 2
		}

		int torneoID;
		Collection<Sfida> sfide;

		public int TurnoID;
		public TurnoStato TurnoConcluso;

		/// <summary>The round's challenges, read on first use.</summary>
		public Collection<Sfida> Sfide
		{
			get
			{
				if (sfide == null)
					sfide = Sfida.GetItems(torneoID, TurnoID);
				return sfide;
			}
		}

		/// <summary>Rounds matching a caller's filter and order, e.g. ("TorneoID=5", "TurnoID Desc").</summary>
		public static Collection<Turno> GetItems(string filter, string order)
		{
			return Load(filter, order);
		}

		internal static Collection<Turno> GetItems(int torneoID)
		{
			return Load("TorneoID = ?TorneoID", "TurnoID", "?TorneoID", torneoID);
		}

		public static Turno GetItem(int turnoID, int torneoID)
		{
			Collection<Turno> turni = Load("TorneoID = ?TorneoID AND TurnoID = ?TurnoID", "TurnoID", "?TorneoID", torneoID, "?TurnoID", turnoID);
			return turni.Count > 0 ? turni[0] : null;
		}

		static Collection<Turno> Load(string filter, string order, params object[] parameters)
		{
			Collection<Turno> turni = new Collection<Turno>();
			foreach (DataRow r in TorneoDatabase.Query("SELECT TorneoID, TurnoID, TurnoConcluso FROM torneo_turno WHERE " + filter + " ORDER BY " + order, parameters).Rows)
			{
				Turno t = new Turno();
				t.torneoID = Convert.ToInt32(r["TorneoID"]);
				t.TurnoID = Convert.ToInt32(r["TurnoID"]);
				t.TurnoConcluso = (TurnoStato)Convert.ToInt32(r["TurnoConcluso"]);
				turni.Add(t);
			}
			return turni;
		}

		/// <summary>True when the round has challenges and all of them are played.</summary>
		public static bool IsCompleted(int turnoID, int torneoID)
		{
			DataRow r = TorneoDatabase.Query("SELECT COUNT(*) AS Tutte, COUNT(CASE WHEN Stato <> ?Giocata THEN 1 END) AS Aperte FROM torneo_sfida WHERE TorneoID = ?TorneoID AND Turno = ?Turno",
				"?Giocata", (int)Sfida.SfidaStato.Giocata, "?TorneoID", torneoID, "?Turno", turnoID).Rows[0];
			return Convert.ToInt32(r["Tutte"]) > 0 && Convert.ToInt32(r["Aperte"]) == 0;
		}

		public void Update()
		{
			TorneoDatabase.Execute("UPDATE torneo_turno SET TurnoConcluso = ?TurnoConcluso WHERE TorneoID = ?TorneoID AND TurnoID = ?TurnoID",
				"?TurnoConcluso", (int)TurnoConcluso, "?TorneoID", torneoID, "?TurnoID", TurnoID);
		}
	}
}
