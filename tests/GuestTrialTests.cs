/*
 * Exercises guest trial logins, whose password carries an HDSerial pair, through the running
 * server. The server finds or creates an aspnet_serials row for the serial, applies the trial
 * hours, the trial age and the abandon bans, and writes notice mails to the pickup folder. The
 * constructor saves Version.config and writes hours 0:00 to 23:00 with ban thresholds 8 and 12;
 * Dispose writes the saved text back. Tests seed rows with AddTrial, log in with Login, read
 * results with Row and Mails, and end with Logout, which waits until the server drops the player.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Guest trial logins (password holding an HDSerial) through the server. Dates come from the
	/// aspnet_serials rows the tests insert; trial hours and ban counts from the Version.config
	/// beside the assemblies, which a test rewrites for its own run and Dispose restores.
	/// </summary>
	[Collection("GameServer")]
	public class GuestTrialTests : IDisposable
	{
		private readonly GameServerFixture server;
		/// <summary>
		/// The file that sits next to the server assembly, where the server reads its trial and ban
		/// settings.
		/// </summary>
		private readonly string versionConfig = Path.Combine(Path.GetDirectoryName(typeof(ServerMatchChannelContainer).Assembly.Location), "Version.config");
		private readonly string originalVersion;
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		public GuestTrialTests(GameServerFixture server)
		{
			this.server = server;
			// Read before the first rewrite, so Dispose can restore the file as it was.
			originalVersion = File.ReadAllText(versionConfig);
			WriteVersion("0:00", "23:00");
		}

		public void Dispose()
		{
			File.WriteAllText(versionConfig, originalVersion);
		}

		// Hours "0:00"-"23:00" admit every hour; a start after the end admits none.
		private void WriteVersion(string start, string end)
		{
			// FirstBan 8 and SecondBan 12 are the thresholds the abandon test works around.
			File.WriteAllText(versionConfig, "<configuration><TrialStartTime value=\"" + start + "\" /><TrialEndTime value=\"" + end +
				"\" /><FirstBan value=\"8\" /><SecondBan value=\"12\" /></configuration>");
		}

		private static string Password(string physical)
		{
			// Both halves are built from the same value, so the login and the row AddTrial stores,
			// with that value as both serial numbers, match.
			return "<HDSerial>legal" + physical + "**|**" + physical + "<\\HDSerial>";
		}

		/// <summary>
		/// A trial row for the physical serial (the key the login finds it by) and its guest name.
		/// </summary>
		private static string AddTrial(string physical, string email, int daysAgo, int abandon = 0, int banDays = 0, int banDaysAgo = 0)
		{
			string guest = Db.NewName("guest");
			// The row is found by serial, so a later login with another email still reaches it.
			// Status is set to 1 only when banDays is positive, and BanData is banDaysAgo days
			// before now.
			Db.Scalar("INSERT INTO aspnet_serials (SerialNumber, SerialNumberPhysical, FirstAccessData, LastAccessData, AccessTimes, BanData, BanDays, Status, Abandon, Username, Email) " +
				"VALUES (?s, ?s, ?f, ?f, 1, ?b, ?d, ?st, ?a, ?u, ?e)", "?s", physical, "?f", DateTime.Now.AddDays(-daysAgo),
				"?b", DateTime.Now.AddDays(-banDaysAgo), "?d", banDays, "?st", banDays > 0 ? 1 : 0, "?a", abandon, "?u", guest, "?e", email);
			return guest;
		}

		private static object Row(string column, string guest)
		{
			return Db.Scalar("SELECT " + column + " FROM aspnet_serials WHERE Username = ?u", "?u", guest);
		}

		/// <summary>
		/// The bodies of the mails written to the pickup folder for this address.
		/// </summary>
		private static string[] Mails(string email)
		{
			string folder = ConfigurationManager.AppSettings["mailPickupDirectory"];
			// A missing folder means no mail yet, so the "no mail" checks pass before anything is
			// written.
			if (!Directory.Exists(folder))
				return new string[0];
			// The header must end right after the address, with either line ending, so an address
			// that merely begins with this one does not match.
			return Directory.GetFiles(folder, "*.eml").Select(File.ReadAllText)
				.Where(m => m.Contains("To: " + email + "\r\n") || m.Contains("To: " + email + "\n")).ToArray();
		}

		private ClientChannelContainer Login(string email, string physical, bool accepted)
		{
			ClientChannelContainer client = new ClientChannelContainer();
			// The client is returned even on refusal, so its Reason can be read.
			Assert.Equal(accepted, client.Connect(email, Password(physical)));
			return client;
		}

		private void Logout(ClientChannelContainer client)
		{
			client.Disconnect();
			// Disconnect returns before the server has dropped the player; waiting keeps the next
			// login from overlapping it.
			GameServerFixture.WaitFor(() => server.Container.GetPlayerById(client.UserId) == null);
		}

		private static string NewEmail()
		{
			return Db.NewName("mail") + "@guest.test";
		}

		[Fact]
		public void NewSerialMakesTheNextGuestWithWelcomeMailAndLogsInAgainAsThatGuest()
		{
			string email = NewEmail(), physical = Db.NewName("hd");
			// The new guest name comes from the next row id: with last 41 it is guest_00042.
			int last = Convert.ToInt32(Db.Scalar("SELECT IFNULL(MAX(aspnet_serialsID), 0) FROM aspnet_serials"));

			ClientChannelContainer client = Login(email, physical, true);
			string guest = string.Format("guest_{0:00000}", last + 1);
			Assert.Equal(guest, client.Username);
			Assert.Equal("", client.UserMetadata);
			Assert.Equal(UserRole.Admin, ((ServerPlayer)server.Container.GetPlayerByUsername(guest)).Role);
			Assert.Equal(physical, Db.Scalar("SELECT SerialNumber FROM aspnet_serials WHERE Username = ?u AND Email = ?e AND SerialNumberPhysical = ?s AND AccessTimes = 1 AND Status = 0",
				"?u", guest, "?e", email, "?s", physical));
			Assert.Contains("Welcome", Assert.Single(Mails(email)));
			Logout(client);

			// Same serial: the same guest, AccessTimes raised to 2, and no second welcome mail.
			client = Login(email, physical, true);
			Assert.Equal(guest, client.Username);
			Assert.Equal(2, Convert.ToInt32(Row("AccessTimes", guest)));
			Assert.Single(Mails(email));
			Logout(client);

			string other = NewEmail();
			// A new serial gets the next number, even though the email is new too.
			client = Login(other, Db.NewName("hd"), true);
			Assert.Equal(string.Format("guest_{0:00000}", last + 2), client.Username);
			Logout(client);
		}

		[Fact]
		public void OutsideTrialHoursTheLoginIsRefusedWithTrialLimit()
		{
			// A start after the end is refused with TrialLimit before any row or mail is written.
			WriteVersion("23:00", "0:00");
			string email = NewEmail(), physical = Db.NewName("hd");
			ClientChannelContainer client = Login(email, physical, false);
			Assert.Equal(CommProtocolStatusCodes.TrialLimit, client.Reason);
			Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM aspnet_serials WHERE SerialNumberPhysical = ?s", "?s", physical));
			Assert.Empty(Mails(email));
		}

		[Fact]
		public void TrialPastFifteenDaysIsRefusedWithExpiryMailAndRemindersComeAtFiveAndThreeDaysLeft()
		{
			string email = NewEmail(), physical = Db.NewName("hd");
			// Fifteen days old: refused, never registered on the server, and one expiry mail.
			string guest = AddTrial(physical, email, 15);
			Login(email, physical, false);
			Assert.Null(server.Container.GetPlayerByUsername(guest));
			Assert.Contains("has expired", Assert.Single(Mails(email)));

			foreach (int left in new[] { 5, 3 })
			{
				email = NewEmail();
				physical = Db.NewName("hd");
				// First access 10 and 12 days ago: accepted, with a reminder mail whose text has
				// two spaces around the number.
				AddTrial(physical, email, 15 - left);
				Logout(Login(email, physical, true));
				Assert.Contains("expires in  " + left + "  days", Assert.Single(Mails(email)));
			}

			email = NewEmail();
			physical = Db.NewName("hd");
			// Eleven days old, four days left: accepted with no mail.
			AddTrial(physical, email, 11);
			Logout(Login(email, physical, true));
			Assert.Empty(Mails(email));
		}

		[Fact]
		public void AbandonsAtFirstBanBanForADayAboveSecondBanForLongAndAnEndedBanLetsTheGuestIn()
		{
			string email = NewEmail(), physical = Db.NewName("hd");
			// 8 abandons, equal to FirstBan: refused, Status 1 and a one-day ban with one notice
			// mail; the second refused login sends none.
			string guest = AddTrial(physical, email, 1, 8);
			Login(email, physical, false);
			Assert.Equal(1, Convert.ToInt32(Row("Status", guest)));
			Assert.Equal(1, Convert.ToInt32(Row("BanDays", guest)));
			Assert.Contains("Subject: BurracoWeb : Avviso ban per abbandono", Assert.Single(Mails(email)));
			Login(email, physical, false);
			Assert.Single(Mails(email));

			physical = Db.NewName("hd");
			// 12 abandons, equal to SecondBan, is let in.
			AddTrial(physical, NewEmail(), 1, 12);
			Logout(Login(NewEmail(), physical, true));

			email = NewEmail();
			physical = Db.NewName("hd");
			// 13, above SecondBan: a 10000-day ban with an expulsion mail.
			guest = AddTrial(physical, email, 1, 13);
			Login(email, physical, false);
			Assert.Equal(10000, Convert.ToInt32(Row("BanDays", guest)));
			Assert.Contains("Subject: BurracoWeb : Espulsione per abbandono", Assert.Single(Mails(email)));

			physical = Db.NewName("hd");
			// A one-day ban set two days ago has ended: the login is accepted, Status goes back to
			// 0 and Abandon reads 9.
			guest = AddTrial(physical, NewEmail(), 3, 8, 1, 2);
			Logout(Login(NewEmail(), physical, true));
			Assert.Equal(0, Convert.ToInt32(Row("Status", guest)));
			Assert.Equal(9, Convert.ToInt32(Row("Abandon", guest)));
		}

		[Fact]
		public void GuestLeavingARunningTableGetsAnAbandonAndLosesItOnTakingTheSeatBack()
		{
			string email = NewEmail(), physical = Db.NewName("hd");
			ClientChannelContainer guest = Login(email, physical, true);
			string username;
			ClientChannelContainer other = server.ConnectNewUser("table", out username);
			Guid roomId = server.Container.GetMatchChannelId("Rosa");
			IMatchChannel room = server.Container.GetMatchChannelById(roomId);
			guest.GetChannelById(roomId).JoinChannel(guest.UserId, guest.Username);
			other.GetChannelById(roomId).JoinChannel(other.UserId, username);
			GameServerFixture.WaitFor(() => room.IsPlayerInMatchChannel(guest.UserId) && room.IsPlayerInMatchChannel(other.UserId));
			// A two-player, one-set table created by the registered user.
			Guid tableId = other.GetChannelById(roomId).CreateSession(Db.NewName("tavolo"), factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.UnSet, true, -1, 0, 0, 0));
			GameServerFixture.WaitFor(() => room.GetMatchById(tableId) != null);
			ServerMatch table = (ServerMatch)room.GetMatchById(tableId);
			Sit(guest, tableId, OnTablePosition.Nord);
			Sit(other, tableId, OnTablePosition.Est);
			// Both players have sat down and sent ready, so the table starts.
			GameServerFixture.WaitFor(() => table.MatchStatus == MatchStatus.Started);

			// Leaving a running table records one abandon on the guest's row.
			guest.Disconnect();
			GameServerFixture.WaitFor(() => Convert.ToInt32(Row("Abandon", guest.Username)) == 1);

			// The same serial logs in as the same guest; taking seat Nord again brings Abandon
			// back to 0.
			guest = Login(email, physical, true);
			guest.GetChannelById(roomId).JoinChannel(guest.UserId, guest.Username);
			Sit(guest, tableId, OnTablePosition.Nord);
			GameServerFixture.WaitFor(() => Convert.ToInt32(Row("Abandon", guest.Username)) == 0);
			Logout(guest);
			Logout(other);
		}

		private void Sit(ClientChannelContainer client, Guid tableId, OnTablePosition position)
		{
			ClientSession session = null;
			// The table is looked up across every channel the client holds and awaited until one
			// of them knows it.
			GameServerFixture.WaitFor(() => (session = (ClientSession)client.GetChannels().Select(c => c.GetSessionById(tableId)).FirstOrDefault(t => t != null)) != null);
			session.JoinSession(client.UserId, client.Username);
			IMessage seat = factory.CreateCommandMessageSetPlayerPosition(client.UserId, (int)position);
			// ContainerId sends the command to the table, although it goes out through the
			// container rather than the session. Ready follows with no wait for the seat reply.
			seat.ContainerId = tableId;
			client.SendMessage(seat);
			IMessage ready = factory.CreateCommandMessageReadyToPlay(client.UserId);
			ready.ContainerId = tableId;
			client.SendMessage(ready);
		}
	}
}
