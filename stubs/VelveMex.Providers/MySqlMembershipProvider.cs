// Stand-in for an ASP.NET MembershipProvider for MySQL (not available here): reads users from
// table aspnet_users of MariaDB; the int UserId is the ProviderUserKey and passwords are stored
// as SHA2(password, 256) in hex. Only what the game code calls: ValidateUser and GetUser.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Web.Security;
using MySql.Data.MySqlClient;

namespace VelveMex.Providers
{
	public class MySqlMembershipProvider : MembershipProvider
	{
		string connectionString;

		public override string ApplicationName { get; set; }

		/// <summary>Attributes: connectionStringName (default "mySqlConnectionString"), applicationName.</summary>
		public override void Initialize(string name, NameValueCollection config)
		{
			base.Initialize(name ?? "MySqlMembershipProvider", config);
			connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"] ?? "mySqlConnectionString"].ConnectionString;
			ApplicationName = config["applicationName"] ?? "/";
		}

		DataTable Query(string sql, string parameter, object value)
		{
			using (MySqlConnection conn = new MySqlConnection(connectionString))
			{
				MySqlCommand cmd = new MySqlCommand(sql, conn);
				cmd.Parameters.AddWithValue(parameter, value);
				DataTable table = new DataTable();
				new MySqlDataAdapter(cmd).Fill(table);
				return table;
			}
		}

		public override bool ValidateUser(string username, string password)
		{
			using (MySqlConnection conn = new MySqlConnection(connectionString))
			{
				MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM aspnet_users WHERE LoweredUserName = ?LoweredUserName AND Password = SHA2(?Password, 256)", conn);
				cmd.Parameters.AddWithValue("?LoweredUserName", username.ToLower());
				cmd.Parameters.AddWithValue("?Password", password);
				conn.Open();
				return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
			}
		}

		MembershipUser ToUser(DataTable table)
		{
			if (table.Rows.Count == 0)
				return null;
			DataRow r = table.Rows[0];
			return new MembershipUser(Name, Convert.ToString(r["UserName"]), Convert.ToInt32(r["UserId"]), r["Email"] as string, null, null,
				true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
		}

		/// <summary>
		/// userIsOnline is ignored here; under the MembershipProvider contract, true also updates
		/// the user's last-activity time.
		/// </summary>
		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			return ToUser(Query("SELECT UserId, UserName, Email FROM aspnet_users WHERE LoweredUserName = ?LoweredUserName", "?LoweredUserName", username.ToLower()));
		}

		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
		{
			return ToUser(Query("SELECT UserId, UserName, Email FROM aspnet_users WHERE UserId = ?UserId", "?UserId", Convert.ToInt32(providerUserKey)));
		}

		public override bool EnablePasswordRetrieval => throw new NotSupportedException();
		public override bool EnablePasswordReset => throw new NotSupportedException();
		public override bool RequiresQuestionAndAnswer => throw new NotSupportedException();
		public override int MaxInvalidPasswordAttempts => throw new NotSupportedException();
		public override int PasswordAttemptWindow => throw new NotSupportedException();
		public override bool RequiresUniqueEmail => throw new NotSupportedException();
		public override MembershipPasswordFormat PasswordFormat => throw new NotSupportedException();
		public override int MinRequiredPasswordLength => throw new NotSupportedException();
		public override int MinRequiredNonAlphanumericCharacters => throw new NotSupportedException();
		public override string PasswordStrengthRegularExpression => throw new NotSupportedException();
		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
		public override string GetPassword(string username, string answer) => throw new NotSupportedException();
		public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
		public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
		public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
		public override bool UnlockUser(string userName) => throw new NotSupportedException();
		public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
		public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
	}
}
