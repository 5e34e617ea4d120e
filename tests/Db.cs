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
		/// Aggiunge un utente registrato e ne restituisce lo UserId.
		/// </summary>
		public static int AddUser(string username)
		{
			return Convert.ToInt32(Scalar("INSERT INTO aspnet_users (UserName, LoweredUserName, Password) VALUES (?n, ?l, SHA2('pw', 256)); SELECT LAST_INSERT_ID();",
				"?n", username, "?l", username.ToLower()));
		}
	}
}
