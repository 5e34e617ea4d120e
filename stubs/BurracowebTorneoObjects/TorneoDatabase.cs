// Stand-in for the tournament platform's data access (BurracowebTorneoObjects): runs SQL on the
// tournament tables of the MariaDB database named by the "mySqlConnectionString" connection string.
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace BurracowebTorneoObjects
{
	internal static class TorneoDatabase
	{
		static string ConnectionString
		{
			get { return ConfigurationManager.ConnectionStrings["mySqlConnectionString"].ConnectionString; }
		}

		// parameters: name, value, name, value...
		static MySqlCommand Command(MySqlConnection conn, string sql, object[] parameters)
		{
			MySqlCommand cmd = new MySqlCommand(sql, conn);
			for (int i = 0; i < parameters.Length; i += 2)
				cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			return cmd;
		}

		public static DataTable Query(string sql, params object[] parameters)
		{
			using (MySqlConnection conn = new MySqlConnection(ConnectionString))
			{
				DataTable table = new DataTable();
				new MySqlDataAdapter(Command(conn, sql, parameters)).Fill(table);
				return table;
			}
		}

		public static int Execute(string sql, params object[] parameters)
		{
			using (MySqlConnection conn = new MySqlConnection(ConnectionString))
			{
				conn.Open();
				return Command(conn, sql, parameters).ExecuteNonQuery();
			}
		}
	}
}
