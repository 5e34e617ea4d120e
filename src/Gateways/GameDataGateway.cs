/*
 * Finds the id of a game by name in the games table and inserts the game when no row has that
 * name, returning the new auto-increment id.
 */
using System;
using MySql.Data.MySqlClient;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Giochi registrati (tabella games): id per nome.
	/// </summary>
	public class GameDataGateway
	{
		#region Private variables
		/// <summary>
		/// Each call opens and closes its own connection from this string.
		/// </summary>
		private string connectionString;

		private static readonly string Games_TableName = "games";
		#endregion

		#region Constructor
		public GameDataGateway(string connectionString)
		{
			this.connectionString = connectionString;
		}
		#endregion

		/// <summary>
		/// Restituisce l'id del gioco con questo nome, registrandolo se non esiste ancora.
		/// </summary>
		public int CreateGame(string gameName, string gameDescription)
		{
			int gameID = 0;

			MySqlConnection conn = new MySqlConnection(connectionString);
			MySqlCommand cmd = new MySqlCommand("SELECT GameID FROM " + Games_TableName + " WHERE GameName = ?GameName", conn);
			cmd.Parameters.Add("?GameName", MySqlDbType.VarChar, 255).Value = gameName;

			try
			{
				conn.Open();

				object value = cmd.ExecuteScalar();

				// ExecuteScalar gives null when no row matches and DBNull when GameID itself is
				// null; both lead to the insert.
				if (value != null && value != DBNull.Value)
				{
					gameID = Convert.ToInt32(value);
				}
				else
				{
					cmd = new MySqlCommand("INSERT INTO " + Games_TableName + " (GameName, GameDescription) VALUES (?GameName, ?GameDescription)", conn);
					cmd.Parameters.Add("?GameName", MySqlDbType.VarChar, 255).Value = gameName;
					cmd.Parameters.Add("?GameDescription", MySqlDbType.VarChar, 255).Value = gameDescription ?? string.Empty;

					cmd.ExecuteNonQuery();
					// LastInsertedId is a long and is narrowed to int.
					gameID = (int)cmd.LastInsertedId;
				}
			}
			finally
			{
				// Closing in finally frees the connection even when a query throws.
				conn.Close();
			}

			return gameID;
		}
	}
}
