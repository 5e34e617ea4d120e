// Stand-in for an ASP.NET ProfileProvider for MySQL (not available here): one row per user in
// table aspnet_profile_searchable (UserID = aspnet_users.UserId); each profile property is read
// from and written to the column of the same name. Properties without a column keep their default.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Text;
using System.Web.Profile;
using MySql.Data.MySqlClient;

namespace VelveMex.Providers
{
	public class MySqlProfileProvider : ProfileProvider
	{
		string connectionString;

		/// <summary>
		/// No query filters on ApplicationName, whereas ProfileProvider keeps profiles apart by
		/// application name.
		/// </summary>
		public override string ApplicationName { get; set; }

		/// <summary>Attributes: connectionStringName (default "mySqlConnectionString"), applicationName.</summary>
		public override void Initialize(string name, NameValueCollection config)
		{
			base.Initialize(name ?? "MySqlProfileProvider", config);
			connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"] ?? "mySqlConnectionString"].ConnectionString;
			ApplicationName = config["applicationName"] ?? "/";
		}

		DataTable ReadProfile(MySqlConnection conn, string username)
		{
			MySqlCommand cmd = new MySqlCommand("SELECT U.UserId AS UserKey, P.* FROM aspnet_users U LEFT JOIN aspnet_profile_searchable P ON P.UserID = U.UserId WHERE U.LoweredUserName = ?LoweredUserName", conn);
			cmd.Parameters.AddWithValue("?LoweredUserName", username.ToLower());
			DataTable table = new DataTable();
			new MySqlDataAdapter(cmd).Fill(table);
			return table;
		}

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
		{
			SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
			DataTable table;
			using (MySqlConnection conn = new MySqlConnection(connectionString))
				table = ReadProfile(conn, (string)context["UserName"]);
			foreach (SettingsProperty property in collection)
			{
				SettingsPropertyValue value = new SettingsPropertyValue(property);
				// Column names are matched exactly: UserID (the int key) must not fill the Guid UserId.
				if (table.Rows.Count > 0 && table.Columns.Contains(property.Name) && table.Columns[property.Name].ColumnName == property.Name && table.Rows[0][property.Name] != DBNull.Value)
				{
					object column = table.Rows[0][property.Name];
					value.PropertyValue = property.PropertyType.IsEnum
						? Enum.ToObject(property.PropertyType, Convert.ToInt32(column))
						: Convert.ChangeType(column, property.PropertyType);
					value.IsDirty = false;
				}
				values.Add(value);
			}
			return values;
		}

		/// <summary>Writes the changed values that have a column, creating the user's row if needed.</summary>
		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
		{
			using (MySqlConnection conn = new MySqlConnection(connectionString))
			{
				DataTable table = ReadProfile(conn, (string)context["UserName"]);
				if (table.Rows.Count == 0)
					return;
				MySqlCommand cmd = new MySqlCommand("", conn);
				StringBuilder columns = new StringBuilder("UserID"), parameters = new StringBuilder("?UserID"), updates = new StringBuilder("UserID = UserID");
				cmd.Parameters.AddWithValue("?UserID", table.Rows[0]["UserKey"]);
				foreach (SettingsPropertyValue value in collection)
				{
					string name = value.Name;
					if (!value.IsDirty || name == "UserID" || name == "UserKey" || !table.Columns.Contains(name))
						continue;
					columns.Append(", " + name);
					parameters.Append(", ?" + name);
					updates.Append(", " + name + " = VALUES(" + name + ")");
					object v = value.PropertyValue;
					cmd.Parameters.AddWithValue("?" + name, v is Enum ? Convert.ToInt32(v) : v);
				}
				cmd.CommandText = "INSERT INTO aspnet_profile_searchable (" + columns + ") VALUES (" + parameters + ") ON DUPLICATE KEY UPDATE " + updates;
				conn.Open();
				cmd.ExecuteNonQuery();
			}
		}

		public override int DeleteProfiles(ProfileInfoCollection profiles) => throw new NotSupportedException();
		public override int DeleteProfiles(string[] usernames) => throw new NotSupportedException();
		public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) => throw new NotSupportedException();
		public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) => throw new NotSupportedException();
		public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
	}
}
