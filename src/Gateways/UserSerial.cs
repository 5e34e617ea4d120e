/*
 * Holds one row of user serial data read from an IDataReader and exposes it through read-only
 * properties, except SerialNumberPhysical, which can also be set.
 */
using System;
using System.Data;

namespace VelveMex.GameManagement.Gateways
{
	/// <summary>
	/// Una riga di aspnet_serials (prova di un ospite). Senza riga: Username e
	/// SerialNumberPhysical vuoti.
	/// </summary>
	public class UserSerial
	{
		/// <summary>
		/// Fields start empty, zero or DateTime.MinValue, which is what an instance keeps when the
		/// reader has no further row or the parameterless constructor is used.
		/// </summary>
		private string username = string.Empty;
		private string email = string.Empty;
		private string serialNumberPhysical = string.Empty;
		private int status = 0;
		private int banDays = 0;
		private DateTime banData = DateTime.MinValue;
		private DateTime firstAccessData = DateTime.MinValue;
		private int accessTimes = 0;

		public UserSerial()
		{
		}

		/// <summary>
		/// Legge la prossima riga del reader, se c'è.
		/// </summary>
		public UserSerial(IDataReader reader)
		{
			// Read advances the reader by one row, so successive instances built on one reader
			// take successive rows; the reader is neither rewound nor closed here.
			if (reader.Read())
			{
				this.username = Convert.ToString(reader["Username"]);
				this.email = Convert.ToString(reader["Email"]);
				this.serialNumberPhysical = Convert.ToString(reader["SerialNumberPhysical"]);
				this.status = Convert.ToInt32(reader["Status"]);
				this.banDays = Convert.ToInt32(reader["BanDays"]);
				// Convert.ToDateTime and Convert.ToInt32 throw on a DBNull column, whereas
				// Convert.ToString turns DBNull into an empty string.
				this.banData = Convert.ToDateTime(reader["BanData"]);
				this.firstAccessData = Convert.ToDateTime(reader["FirstAccessData"]);
				this.accessTimes = Convert.ToInt32(reader["AccessTimes"]);
			}
		}

		public string Username
		{
			get { return username; }
		}

		public string Email
		{
			get { return email; }
		}

		public string SerialNumberPhysical
		{
			get { return serialNumberPhysical; }
			set { serialNumberPhysical = value; }
		}

		public int Status
		{
			get { return status; }
		}

		public int BanDays
		{
			get { return banDays; }
		}

		public DateTime BanData
		{
			get { return banData; }
		}

		public DateTime FirstAccessData
		{
			get { return firstAccessData; }
		}

		public int AccessTimes
		{
			get { return accessTimes; }
		}
	}
}
