/*
 * Stores saved matches in MySQL: a row in the match table, one playersinmatch row per occupied
 * seat, and abandoned-match entries keyed by username in leavedmatches. CreateMatch and
 * UpdateMatch write the match row and its players inside one transaction through the shared
 * InsertPlayers, so a failure rolls both back. GetAllStoredMatches reads with two queries on one
 * connection and fills seat names into arrays it has already handed out. Every method opens a
 * fresh connection from the string read at construction and closes it in finally.
 */
using System;
using System.Collections;
using System.Data;
using MySql.Data.MySqlClient;

using VelveMex.GameManagement.Types;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Partite salvate (tabella match), i loro giocatori per posizione (playersinmatch) e la
	/// partita abbandonata di ogni utente (leavedmatches).
	/// </summary>
	public class MatchDataGateway
	{
		#region Private variables
		private string connectionString;

		/// <summary>
		/// match is a reserved word in MySQL, which is why this table name is wrapped in backticks
		/// in every query.
		/// </summary>
		private static readonly string Match_TableName = "match";
		private static readonly string Players_TableName = "playersinmatch";
		private static readonly string LeavedMatch_TableName = "leavedmatches";
		private static readonly string AspNetUsers_TableName = "aspnet_users";
		#endregion

		#region Constructor
		public MatchDataGateway()
		{
			this.connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString;
		}
		#endregion

		/// <summary>
		/// Salva una nuova partita con i suoi giocatori e ne restituisce l'id.
		/// </summary>
		public int CreateMatch(string[] usernames, string data, DateTime date, MatchStatus status, MatchType type, MatchSetType setType, string name)
		{
			int matchID = 0;

			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("INSERT INTO `" + Match_TableName + "` (MatchName, MatchType, MatchSetType, MatchStatus, MatchDate, MatchData) " +
				"VALUES (?MatchName, ?MatchType, ?MatchSetType, ?MatchStatus, ?MatchDate, ?MatchData)", conn);

			cmd.Parameters.Add("?MatchName", MySqlDbType.VarChar, 255).Value = name ?? string.Empty;
			cmd.Parameters.Add("?MatchType", MySqlDbType.Int32).Value = (int)type;
			cmd.Parameters.Add("?MatchSetType", MySqlDbType.Int32).Value = (int)setType;
			cmd.Parameters.Add("?MatchStatus", MySqlDbType.Int32).Value = (int)status;
			cmd.Parameters.Add("?MatchDate", MySqlDbType.DateTime).Value = date;
			cmd.Parameters.Add("?MatchData", MySqlDbType.LongText).Value = data ?? string.Empty;

			MySqlTransaction ms = null;

			try
			{
				conn.Open();
				// The transaction begins after Open and is attached to the insert. InsertPlayers
				// receives it too, so the match row and its seats commit or roll back together.
				ms = conn.BeginTransaction();
				cmd.Transaction = ms;

				cmd.ExecuteNonQuery();
				// LastInsertedId of the insert command is the auto-increment id of the new row,
				// narrowed from long to int, and becomes the MatchID of every seat row.
				matchID = (int)cmd.LastInsertedId;

				InsertPlayers(conn, ms, matchID, usernames);

				ms.Commit();
			}
			catch (Exception e)
			{
				try
				{
					// When Open itself failed, ms is still null, and the exception Rollback then
					// raises is absorbed by the empty catch, as is any rollback failure.
					ms.Rollback();
				}
				catch {}

				// Callers receive a plain Exception with the original message, and the original
				// exception as InnerException.
				throw new Exception(e.Message, e);
			}
			finally
			{
				conn.Close();
			}

			return matchID;
		}

		/// <summary>
		/// Aggiorna dati, data e stato della partita e ne sostituisce i giocatori.
		/// </summary>
		public void UpdateMatch(int matchID, string[] usernames, string data, DateTime date, MatchStatus status)
		{
			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("UPDATE `" + Match_TableName + "` SET MatchData = ?MatchData, MatchDate = ?MatchDate, MatchStatus = ?MatchStatus WHERE MatchID = ?MatchID", conn);

			cmd.Parameters.Add("?MatchData", MySqlDbType.LongText).Value = data ?? string.Empty;
			cmd.Parameters.Add("?MatchDate", MySqlDbType.DateTime).Value = date;
			cmd.Parameters.Add("?MatchStatus", MySqlDbType.Int32).Value = (int)status;
			cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;

			MySqlTransaction ms = null;

			try
			{
				conn.Open();
				ms = conn.BeginTransaction();
				cmd.Transaction = ms;

				cmd.ExecuteNonQuery();

				// All seats of the match are deleted and written again, so the new usernames array
				// replaces the old seating entirely rather than merging with it.
				MySqlCommand deleteCmd = new MySqlCommand("DELETE FROM " + Players_TableName + " WHERE MatchID = ?MatchID", conn, ms);
				deleteCmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;
				deleteCmd.ExecuteNonQuery();

				InsertPlayers(conn, ms, matchID, usernames);

				ms.Commit();
			}
			catch (Exception e)
			{
				try
				{
					ms.Rollback();
				}
				catch {}

				throw new Exception(e.Message, e);
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Posizione i-esima = usernames[i-1]; i posti vuoti non vengono scritti. UserId è quello
		/// dell'utente registrato con quel nome, 0 per un ospite.
		/// </summary>
		private void InsertPlayers(MySqlConnection conn, MySqlTransaction ms, int matchID, string[] usernames)
		{
			// One command is built once and executed per seat, with only its parameter values
			// changing. The subquery finds the registered user by lowered name, LIMIT 1 keeps it
			// to one row, and IFNULL turns no match into 0.
			MySqlCommand cmd = new MySqlCommand("INSERT INTO " + Players_TableName + " (UserId, MatchID, TablePosition, Username) " +
				"SELECT IFNULL((SELECT UserId FROM " + AspNetUsers_TableName + " WHERE LoweredUserName = ?LoweredUserName LIMIT 1), 0), ?MatchID, ?TablePosition, ?Username", conn, ms);

			MySqlParameter loweredParm = cmd.Parameters.Add("?LoweredUserName", MySqlDbType.VarChar, 255);
			cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;
			MySqlParameter positionParm = cmd.Parameters.Add("?TablePosition", MySqlDbType.Int32);
			MySqlParameter usernameParm = cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255);

			for (int i = 0; i < usernames.Length; i++)
			{
				// Empty seats are skipped, but the index still advances, so positions stay tied to
				// array slots: {"a", null, "c"} writes positions 1 and 3.
				if (string.IsNullOrEmpty(usernames[i]))
					continue;

				loweredParm.Value = usernames[i].ToLower();
				positionParm.Value = i + 1;
				usernameParm.Value = usernames[i];

				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Restituisce i dati salvati della partita, stringa vuota se non esiste.
		/// </summary>
		public string GetMatchModel(int matchID)
		{
			string matchData = string.Empty;

			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("SELECT MatchData FROM `" + Match_TableName + "` WHERE MatchID = ?MatchID", conn);
			cmd.Parameters.Add("?MatchID", MySqlDbType.Int32).Value = matchID;

			try
			{
				conn.Open();

				object value = cmd.ExecuteScalar();

				// No row gives null and a NULL column gives DBNull; both leave the empty string.
				if (value != null && value != DBNull.Value)
					matchData = Convert.ToString(value);
			}
			finally
			{
				conn.Close();
			}

			return matchData;
		}

		/// <summary>
		/// Le partite salvate a cui l'utente partecipa, dalla più recente, come MatchDetails con la
		/// sua posizione e i nomi dei giocatori per posizione.
		/// </summary>
		public ArrayList GetAllStoredMatches(int userId)
		{
			ArrayList storedMatches = new ArrayList();
			Hashtable matchesById = new Hashtable();

			MySqlConnection conn = new MySqlConnection(connectionString);
			// Newest date first; MatchID DESC orders matches saved at the same date.
			MySqlCommand cmd = new MySqlCommand("SELECT M.MatchID, M.MatchName, M.MatchType, M.MatchSetType, M.MatchDate, P.TablePosition " +
				"FROM `" + Match_TableName + "` M INNER JOIN " + Players_TableName + " P ON M.MatchID = P.MatchID " +
				"WHERE P.UserId = ?UserId ORDER BY M.MatchDate DESC, M.MatchID DESC", conn);
			cmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = userId;

			// The self-join returns every seat of every match the user sits in, not only the
			// user's own seat.
			MySqlCommand playersCmd = new MySqlCommand("SELECT P.MatchID, P.TablePosition, P.Username " +
				"FROM " + Players_TableName + " P INNER JOIN " + Players_TableName + " ME ON P.MatchID = ME.MatchID " +
				"WHERE ME.UserId = ?UserId", conn);
			playersCmd.Parameters.Add("?UserId", MySqlDbType.Int32).Value = userId;

			MySqlDataReader reader = null;

			try
			{
				conn.Open();

				reader = cmd.ExecuteReader();

				while (reader.Read())
				{
					MatchDetails details = new MatchDetails();
					details.ID = Convert.ToInt32(reader["MatchID"]);
					details.Name = Convert.ToString(reader["MatchName"]);
					details.Type = (MatchType)Convert.ToInt32(reader["MatchType"]);
					details.SetType = (MatchSetType)Convert.ToInt32(reader["MatchSetType"]);
					details.Date = Convert.ToDateTime(reader["MatchDate"]);
					details.PlayerPosition = (OnTablePosition)Convert.ToInt32(reader["TablePosition"]);
					// PlayerNames gets one slot per unit of the numeric MatchType value, so a type
					// value of 4 gives four slots, all starting null.
					details.PlayerNames = new string[(int)details.Type];

					// The Hashtable keeps a reference to the same array held by details, so
					// filling it in the second loop fills the returned objects.
					matchesById[details.ID] = details.PlayerNames;
					storedMatches.Add(details);
				}

				// The first reader must be closed before the second query runs, since a MySQL
				// connection allows only one open reader.
				reader.Close();

				reader = playersCmd.ExecuteReader();

				while (reader.Read())
				{
					string[] playerNames = (string[])matchesById[Convert.ToInt32(reader["MatchID"])];
					int position = Convert.ToInt32(reader["TablePosition"]);

					// Seats whose match was not read, or whose position is outside 1..length, are
					// skipped; position 3 goes to PlayerNames[2].
					if (playerNames != null && position >= 1 && position <= playerNames.Length)
						playerNames[position - 1] = Convert.ToString(reader["Username"]);
				}
			}
			finally
			{
				// reader is null only when the first ExecuteReader was not reached; otherwise the
				// last reader opened is closed before the connection.
				if (reader != null)
					reader.Close();

				conn.Close();
			}

			return storedMatches;
		}

		/// <summary>
		/// Restituisce la partita abbandonata dall'utente e la sua posizione; Guid.Empty e 0 se
		/// non ce n'è.
		/// </summary>
		public Guid GetLeavedMatch(string username, out int position)
		{
			Guid matchGuid = Guid.Empty;
			position = 0;

			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("SELECT MatchGuid, TablePosition FROM " + LeavedMatch_TableName + " WHERE Username = ?Username", conn);
			cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username ?? string.Empty;

			MySqlDataReader reader = null;

			try
			{
				conn.Open();

				// SingleRow means only the first matching row is read, even if several rows share
				// the username.
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

				if (reader.Read())
				{
					// The stored text is parsed back into a Guid; SetLeavedMatch writes it in the
					// 36-character ToString form.
					matchGuid = new Guid(Convert.ToString(reader["MatchGuid"]));
					position = Convert.ToInt32(reader["TablePosition"]);
				}
			}
			finally
			{
				if (reader != null)
					reader.Close();

				conn.Close();
			}

			return matchGuid;
		}

		/// <summary>
		/// Registra la partita e la posizione abbandonate dall'utente (una sola per utente).
		/// </summary>
		public void SetLeavedMatch(string username, Guid matchGuid, int position)
		{
			MySqlConnection conn = new MySqlConnection(connectionString);
			// REPLACE INTO deletes any existing row with the same primary or unique key before
			// inserting, instead of failing on a duplicate.
			MySqlCommand cmd = new MySqlCommand("REPLACE INTO " + LeavedMatch_TableName + " (Username, MatchGuid, TablePosition) VALUES (?Username, ?MatchGuid, ?TablePosition)", conn);
			cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;
			cmd.Parameters.Add("?MatchGuid", MySqlDbType.VarChar, 36).Value = matchGuid.ToString();
			cmd.Parameters.Add("?TablePosition", MySqlDbType.Int32).Value = position;

			try
			{
				conn.Open();
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Cancella la partita abbandonata dall'utente.
		/// </summary>
		public void ClearLeavedMatch(string username)
		{
			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("DELETE FROM " + LeavedMatch_TableName + " WHERE Username = ?Username", conn);
			cmd.Parameters.Add("?Username", MySqlDbType.VarChar, 255).Value = username;

			try
			{
				conn.Open();
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Cancella le partite abbandonate che puntano alla partita indicata (la partita è finita).
		/// </summary>
		public void ClearLeavedMatches(Guid matchGuid)
		{
			MySqlConnection conn = new MySqlConnection(connectionString);
			// Removes the entries of every user that point to this match, unlike ClearLeavedMatch,
			// which removes one user's entry.
			MySqlCommand cmd = new MySqlCommand("DELETE FROM " + LeavedMatch_TableName + " WHERE MatchGuid = ?MatchGuid", conn);
			cmd.Parameters.Add("?MatchGuid", MySqlDbType.VarChar, 36).Value = matchGuid.ToString();

			try
			{
				conn.Open();
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}
	}
}
