using System;
using System.Configuration;
using System.Globalization;
using System.Threading;
using MySql.Data.MySqlClient;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Righe di prova scritte direttamente nel database dei test.
	/// </summary>
	public static class Db
	{
		static Db()
		{
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("it-IT");
			Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
			// Mono loads the configuration file on first use and is not safe when test classes
			// running in parallel get there together: load it here, once.
			ConfigurationManager.GetSection("connectionStrings");
		}

		public static string ConnectionString
		{
			get { return ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString; }
		}

		/// <summary>
		/// Un nome nuovo per ogni chiamata.
		/// </summary>
		public static string NewName(string prefix)
		{
			return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		public static object Scalar(string sql, params object[] nameValues)
		{
			using (MySqlConnection conn = new MySqlConnection(ConnectionString))
			{
				MySqlCommand cmd = new MySqlCommand(sql, conn);
				for (int i = 0; i < nameValues.Length; i += 2)
				{
					cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
				}
				conn.Open();
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// Aggiunge un utente registrato (gioco 1) con il profilo nello stato dato (1 = approvato)
		/// e ne restituisce lo UserId.
		/// </summary>
		public static int AddUser(string username, int accountStatus = 1)
		{
			return Convert.ToInt32(Scalar("INSERT INTO aspnet_users (UserName, LoweredUserName, Password) VALUES (?n, ?l, SHA2('pw', 256)); " +
				"INSERT INTO aspnet_profile_searchable (UserID, UserAccountStatus) VALUES (LAST_INSERT_ID(), ?s); SELECT LAST_INSERT_ID();",
				"?n", username, "?l", username.ToLower(), "?s", accountStatus));
		}

		/// <summary>
		/// Una riga di statistiche del gioco 1 in table; archiveDate solo per gli archivi.
		/// </summary>
		public static void AddStats(string table, int userId, string username, float score, int played, int won, float fidelity, DateTime? archiveDate = null)
		{
			Scalar("INSERT INTO " + table + " (GameID, UserId, Username, MatchPlayedCount, WonMatchCount, LostMatchCount, Score, AbandonCount, TechnicalAbandonCount, FidelityIndex, SuspentionMatchIndex, LastUpdateDate" +
				(archiveDate.HasValue ? ", ArchiveDate" : "") + ") VALUES (1, ?u, ?n, ?p, ?w, ?p - ?w, ?s, 0, 0, ?f, 0, '2011-01-31'" + (archiveDate.HasValue ? ", ?a" : "") + ")",
				"?u", userId, "?n", username, "?p", played, "?w", won, "?s", score, "?f", fidelity, "?a", archiveDate);
		}
	}
}
