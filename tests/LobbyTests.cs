/*
 * Drives the game server from the shared fixture through real client connections, checking rooms,
 * login, queries, per-user lists and chat. Each test connects its own users, either with
 * server.ConnectNewUser or with accounts it first writes through Db. It then sends messages built
 * by the protocol factory and reads the replies through an Inbox, matched on CorrelationId.
 * Server-side state is checked directly on server.Container, and each test that gets a connection
 * disconnects it before it ends.
 */
using System;
using System.Collections.Generic;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Tests in the "GameServer" collection receive the same GameServerFixture through the
	/// constructor, and xUnit runs them one after another, so they share one server and its rooms.
	/// </summary>
	[Collection("GameServer")]
	public class LobbyTests
	{
		private readonly GameServerFixture server;
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		public LobbyTests(GameServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void StartOpensTheDefaultRoomsAndTheTorneoRoom()
		{
			foreach (string room in new[] { "Azzurra", "Rossa", "Gialla", "Rosa", "Verde", "Torneo" })
			{
				// A non-empty id shows the container registered a match channel under each of the
				// six names.
				Assert.NotEqual(Guid.Empty, server.Container.GetMatchChannelId(room));
			}
			string username;
			ClientChannelContainer client = server.ConnectNewUser("rooms", out username);
			// The client sees 6 channels, the same count as the names above, so adding a room on
			// the server changes both numbers here.
			Assert.Equal(6, client.GetChannels().Count);
			client.Disconnect();
		}

		[Fact]
		public void ApprovedUserLogsInWithProfileAndStatisticsAndIsToldToOthers()
		{
			string first;
			// The watcher connects first so it is already subscribed when the new user arrives.
			// The handler and the WaitFor check both lock the list because both of them touch it.
			ClientChannelContainer watcher = server.ConnectNewUser("watch", out first);
			List<string> connected = new List<string>();
			watcher.UserConnected += (s, e) => { lock (connected) connected.Add(e.Username); };

			// The account and its statistics row are written before login: 1234 then shows up in
			// the client metadata, and 10 shows up as MatchPlayedCount of the server profile.
			string username = Db.NewName("login");
			int userId = Db.AddUser(username);
			Db.AddStats("userstats", userId, username, 1234, 10, 6, 0.5f);
			ClientChannelContainer client = new ClientChannelContainer();
			Assert.True(client.Connect(username, "pw"));

			Assert.Contains("un=\"" + username + "\"", client.UserMetadata);
			Assert.Contains("sc=\"1234\"", client.UserMetadata);
			IPlayer player = server.Container.GetPlayerByUsername(username);
			Assert.NotNull(player);
			Assert.Equal(10, ((ServerPlayerProfile)player.Profile).MatchPlayedCount);
			GameServerFixture.WaitFor(() => { lock (connected) return connected.Contains(username); });

			client.Disconnect();
			// Waits until the container no longer finds the player by id, so the logout is seen
			// before the test ends.
			GameServerFixture.WaitFor(() => server.Container.GetPlayerById(client.UserId) == null);
			watcher.Disconnect();
		}

		[Fact]
		public void WrongEmptyPasswordAndUnapprovedAccountAreRefused()
		{
			string username = Db.NewName("refused");
			Db.AddUser(username);
			// For an account made the same way as the successful logins, a wrong password and an
			// empty one both make Connect return false.
			Assert.False(new ClientChannelContainer().Connect(username, "wrong"));
			Assert.False(new ClientChannelContainer().Connect(username, ""));

			string pending = Db.NewName("pending");
			// Created with 0 as the second Db.AddUser argument, the same setting the statistics
			// tests use for accounts kept out of rankings. Even the right password is refused, and
			// the container holds no id for the name.
			Db.AddUser(pending, 0);
			Assert.False(new ClientChannelContainer().Connect(pending, "pw"));
			Assert.Equal(Guid.Empty, server.Container.GetPlayerId(pending));
		}

		[Fact]
		public void RoomCountsAndPlayerProfilesAreQueried()
		{
			string username;
			ClientChannelContainer client = server.ConnectNewUser("counts{0}", out username);
			Inbox inbox = new Inbox(client);
			Guid roomId = server.Container.GetMatchChannelId("Verde");
			ClientChannel room = client.GetChannelById(roomId);
			room.JoinChannel(client.UserId, username);
			// Membership and the new session are awaited on the server, so the counts queried
			// below already include them.
			GameServerFixture.WaitFor(() => server.Container.GetMatchChannelById(roomId).IsPlayerInMatchChannel(client.UserId));
			room.CreateSession("tavolo", factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.UnSet, true, -1, 0, 0, 0));
			GameServerFixture.WaitFor(() => server.Container.GetMatchChannelById(roomId).GetMatches().Count == 1);

			IMessage query = factory.CreateCommandMessageQueryMatchChannelInfo(new List<Guid> { roomId });
			client.SendMessage(query);
			IMessage reply = inbox.WaitFor(m => m.CorrelationId == query.MessageId);
			// The room id appears as 32 hex digits without dashes (format "N"), and both counters
			// read 1 after one join and one created session.
			Assert.Contains("<cid id=\"" + roomId.ToString("N") + "\" mc=\"1\" pc=\"1\" />", reply.Body);

			IMessage profiles = factory.CreateCommandMessageQueryPlayerProfiles(new List<Guid> { client.UserId });
			client.SendMessage(profiles);
			reply = inbox.WaitFor(m => m.CorrelationId == profiles.MessageId);
			Assert.Contains("un=\"" + username + "\"", reply.Body);
			client.Disconnect();
		}

		[Fact]
		public void ProfileIsReadThroughTheContainerAndThroughThePlayer()
		{
			string username;
			ClientChannelContainer client = server.ConnectNewUser("profile", out username);
			Inbox inbox = new Inbox(client);

			// The first request leaves ContainerId unset and the second sets it to the user's id;
			// both answers carry the username.
			IMessage toContainer = factory.CreateCommandMessageReadProfile(client.UserId);
			client.SendMessage(toContainer);
			Assert.Contains("un=\"" + username + "\"", inbox.WaitFor(m => m.CorrelationId == toContainer.MessageId).Body);

			IMessage toPlayer = factory.CreateCommandMessageReadProfile(client.UserId);
			toPlayer.ContainerId = client.UserId;
			client.SendMessage(toPlayer);
			Assert.Contains("un=\"" + username + "\"", inbox.WaitFor(m => m.CorrelationId == toPlayer.MessageId).Body);

			// A destroyed player no longer answers on the connection.
			server.Container.GetPlayerById(client.UserId).Destroy();
			// The request to the destroyed player is followed by one without ContainerId. Once the
			// later reply arrives, no reply to the earlier request has come; this relies on
			// replies coming back in send order.
			IMessage afterDestroy = factory.CreateCommandMessageReadProfile(client.UserId);
			afterDestroy.ContainerId = client.UserId;
			client.SendMessage(afterDestroy);
			IMessage again = factory.CreateCommandMessageReadProfile(client.UserId);
			client.SendMessage(again);
			inbox.WaitFor(m => m.CorrelationId == again.MessageId);
			Assert.Empty(inbox.All(m => m.CorrelationId == afterDestroy.MessageId));
			client.Disconnect();
		}

		[Fact]
		public void FriendsAndBlackListsAreServedOnlyToTheirOwner()
		{
			string username, other;
			ClientChannelContainer client = server.ConnectNewUser("lists", out username);
			ClientChannelContainer stranger = server.ConnectNewUser("stranger", out other);
			// Numeric ids are read from aspnet_users so that the test can write a friend row from
			// client to stranger and a blacklist row from stranger to client.
			int userId = Convert.ToInt32(Db.Scalar("SELECT UserId FROM aspnet_users WHERE UserName = ?n", "?n", username));
			int otherId = Convert.ToInt32(Db.Scalar("SELECT UserId FROM aspnet_users WHERE UserName = ?n", "?n", other));
			Db.Scalar("INSERT INTO community_user_friends (UserID, FriendID) VALUES (?u, ?f)", "?u", userId, "?f", otherId);
			Db.Scalar("INSERT INTO community_user_blacklist (UserID, BlackListedID) VALUES (?u, ?f)", "?u", otherId, "?f", userId);
			Inbox inbox = new Inbox(client);
			Inbox strangerInbox = new Inbox(stranger);

			IMessage friends = factory.CreateCommandMessageGetPlayerFriendsList(client.UserId);
			client.SendMessage(friends);
			Assert.Contains(other, inbox.WaitFor(m => m.CorrelationId == friends.MessageId).Body);

			// Asking for someone else's list gets no reply: the next reply is the one to the own request.
			IMessage foreign = factory.CreateCommandMessageGetPlayerFriendsList(client.UserId);
			stranger.SendMessage(foreign);
			IMessage own = factory.CreateCommandMessageGetPlayerBlackList(stranger.UserId);
			stranger.SendMessage(own);
			IMessage first = strangerInbox.WaitFor(m => m.CorrelationId == foreign.MessageId || m.CorrelationId == own.MessageId);
			Assert.Equal(own.MessageId, first.CorrelationId);
			Assert.Contains(username, first.Body);
			client.Disconnect();
			stranger.Disconnect();
		}

		[Fact]
		public void LobbyChatReachesEveryoneAndPlayerChatAndTrillAreEchoedAndRaised()
		{
			string a, b;
			ClientChannelContainer alice = server.ConnectNewUser("alice", out a);
			ClientChannelContainer bob = server.ConnectNewUser("bob", out b);
			Inbox bobInbox = new Inbox(bob);
			Inbox aliceInbox = new Inbox(alice);
			List<string> raised = new List<string>();
			// One handler records "username:message" for all three events, so the final wait can
			// tell which texts were raised.
			ChatMessageHandler onChat = (s, e) => { lock (raised) raised.Add(e.Username + ":" + e.Message); };
			server.Container.ChatMessageReceived += onChat;
			IPlayer alicePlayer = server.Container.GetPlayerById(alice.UserId);
			alicePlayer.ChatMessageReceived += onChat;
			((ServerPlayer)alicePlayer).TrillMessageReceived += onChat;
			try
			{
				IMessage chat = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
				chat.Body = "ciao a tutti";
				alice.SendMessage(chat);
				// Without a ContainerId, bob receives the text and sees alice as sender; the next
				// two messages set ContainerId to alice's own id and come back to her.
				Assert.Equal(alice.UserId, bobInbox.WaitFor(m => m.Body == "ciao a tutti").SenderId);

				IMessage direct = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
				direct.Body = "solo io";
				direct.ContainerId = alice.UserId;
				alice.SendMessage(direct);
				aliceInbox.WaitFor(m => m.Body == "solo io");

				IMessage trill = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.TrillMessage);
				trill.Body = "drin";
				trill.ContainerId = alice.UserId;
				alice.SendMessage(trill);
				aliceInbox.WaitFor(m => m.Body == "drin" && m.Code == (int)GameProtocolMessageCodes.TrillMessage);

				GameServerFixture.WaitFor(() => { lock (raised) return raised.Contains(a + ":ciao a tutti") && raised.Contains(a + ":solo io") && raised.Contains(a + ":drin"); });
			}
			finally
			{
				// The container handler is removed because the container stays with the fixture
				// for later tests. The handlers on alice's player are not removed.
				server.Container.ChatMessageReceived -= onChat;
			}
			alice.Disconnect();
			bob.Disconnect();
		}
	}
}
