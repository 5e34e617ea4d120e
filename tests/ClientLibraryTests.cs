/*
 * Drives the client match library against the fixture's game server, which runs in the same
 * process. Each test makes fresh database users, connects them as clients and joins them to a
 * named room. It then checks that table creation and removal, seats, chat and tournament messages
 * reach the other clients and the server's own room. Messages travel on other threads, so each
 * check after an action polls through GameServerFixture.WaitFor instead of asserting at once. Some
 * cases no real client can produce are reached by invoking a non-public message handler through
 * reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelveMex.CommunicationLayer;
using VelveMex.GameManagement.Client;
using VelveMex.GameManagement.Gateways;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// The client library (ClientMatchChannelContainer, ClientMatchChannel, ClientMatch) against
	/// the game server of the fixture, in this process: the PlayersDirectory is shared with it.
	/// </summary>
	[Collection("GameServer")]
	public class ClientLibraryTests
	{
		/// <summary>
		/// One fixture for the whole "GameServer" collection, injected by xunit; its Container is
		/// the live server read by ServerRoom and the assertions.
		/// </summary>
		private readonly GameServerFixture server;

		public ClientLibraryTests(GameServerFixture server)
		{
			this.server = server;
		}

		/// <summary>
		/// Makes a unique username, inserts it with password "pw" and logs in; a refused login
		/// fails the calling test here. userId is the integer database id that the tournament rows
		/// need, not the client's UserId.
		/// </summary>
		private static ClientMatchChannelContainer Connect(string prefix, out string username, out int userId)
		{
			username = Db.NewName(prefix);
			userId = Db.AddUser(username);
			ClientMatchChannelContainer client = new ClientMatchChannelContainer();
			Assert.True(client.Connect(username, "pw"));
			return client;
		}

		/// <summary>
		/// Same as above for callers that need no database id.
		/// </summary>
		private static ClientMatchChannelContainer Connect(string prefix, out string username)
		{
			int userId;
			return Connect(prefix, out username, out userId);
		}

		private static ClientMatchChannel Join(ClientMatchChannelContainer client, string room)
		{
			// Resolves the room by name, then by id; the cast reaches ClientMatchChannel members.
			// Waiting until the client's own channel lists the user makes later steps start in a
			// joined room.
			ClientMatchChannel channel = (ClientMatchChannel)client.GetMatchChannelById(client.GetMatchChannelId(room));
			channel.JoinMatchChannel(client.UserId, client.Username);
			GameServerFixture.WaitFor(() => channel.IsPlayerInMatchChannel(client.UserId));
			return channel;
		}

		/// <summary>
		/// The server's copy of the room, so assertions can compare server state with what the
		/// clients see.
		/// </summary>
		private IMatchChannel ServerRoom(string room)
		{
			return server.Container.GetMatchChannelById(server.Container.GetMatchChannelId(room));
		}

		/// <summary>
		/// A suspended two-player match of three sets, at its second, stored with username at Nord
		/// and a guest at the other seat.
		/// </summary>
		private static int StoreMatch(string username)
		{
			// These attributes are what the resume test reads back: currentSet 2 and setType 3
			// become CurrentSet 2 and NumberOfSets 3.
			string data = "<match name=\"salvata\" type=\"2\" setType=\"3\" status=\"4\" allowObservers=\"True\" sideInTurn=\"1\" currentSet=\"2\" currentSetStarted=\"True\" nordSudPozzettoTaken=\"False\" estOvestPozzettoTaken=\"False\"></match>";
			// The order of the players array decides the seats: username, first, is later reported
			// at Nord. The returned id is the stored match's database id, which ResumeStoredMatch
			// and MatchDetails.ID refer to.
			return new MatchDataGateway().CreateMatch(new[] { username, "ospite" }, data, new DateTime(2011, 1, 31), MatchStatus.Suspended, MatchType.TwoPlayer, MatchSetType.TreSet, "salvata");
		}

		/// <summary>
		/// A running tournament of one round, one table: pair 1 (first two users) against pair 2.
		/// </summary>
		private static int AddTorneo(params int[] userIds)
		{
			// Every tournament uses the NMT row with id 1; INSERT IGNORE keeps a second call from
			// failing on the existing key.
			Db.Scalar("INSERT IGNORE INTO torneo_nmt (NMTID, Descrizione, MatchSetType) VALUES (1, 'Due set', 2)");
			// ExecuteScalar returns the first result set, and the INSERT produces none, so the
			// value is the SELECT's new torneo id. The row has one round (NumeroTurni 1).
			int torneoId = Convert.ToInt32(Db.Scalar("INSERT INTO torneo (Nome, Stato, NMT, DurataTurno, NumeroTurni) VALUES ('prova', 1, 1, 3600, 1); SELECT LAST_INSERT_ID();"));
			// One participant row per user, in argument order; p holds participant ids, not user
			// ids.
			int[] p = userIds.Select(u => Convert.ToInt32(Db.Scalar("INSERT INTO torneo_partecipante (TorneoID, UserId) VALUES (?t, ?u); SELECT LAST_INSERT_ID();", "?t", torneoId, "?u", u))).ToArray();
			// Pair 1 is p[0] and p[1], pair 2 is p[2] and p[3], meeting at table 1 in round 1.
			// Fewer than four user ids throws on p[3].
			Db.Scalar("INSERT INTO torneo_coppia (TorneoID, CoppiaNumero, PartecipanteI, PartecipanteII) VALUES (?t, 1, ?a, ?b), (?t, 2, ?c, ?d); " +
				"INSERT INTO torneo_turno (TorneoID, TurnoID) VALUES (?t, 1); " +
				"INSERT INTO torneo_sfida (TorneoID, Turno, TavoloNumero, Coppia1Numero, Coppia2Numero) VALUES (?t, 1, 1, 1, 2);",
				"?t", torneoId, "?a", p[0], "?b", p[1], "?c", p[2], "?d", p[3]);
			return torneoId;
		}

		[Fact]
		public void JoiningAndLeavingARoomIsFollowedByTheOthersAndLeavesTheServersPlayersAlone()
		{
			string a, b;
			ClientMatchChannelContainer bob = Connect("cjoin", out b);
			// Captured before the other client appears, so Assert.Same below proves the server
			// keeps the same instance.
			IPlayer bobOnServer = server.Container.GetPlayerById(bob.UserId);
			ClientMatchChannel bobRoom = Join(bob, "Rossa");
			ClientMatchChannelContainer alice = Connect("cjoin", out a);
			ClientMatchChannel aliceRoom = Join(alice, "Rossa");

			// Each client learns of the other only through the room's broadcasts, so both copies
			// are awaited.
			GameServerFixture.WaitFor(() => bobRoom.IsPlayerInMatchChannel(alice.UserId) && aliceRoom.IsPlayerInMatchChannel(bob.UserId));
			Assert.Equal(a, bobRoom.GetPlayerById(alice.UserId).Username);
			aliceRoom.LeaveMatchChannel(alice.UserId);
			// Leaving must reach both the other client and the server room.
			GameServerFixture.WaitFor(() => !bobRoom.IsPlayerInMatchChannel(alice.UserId) && !ServerRoom("Rossa").IsPlayerInMatchChannel(alice.UserId));

			// The client found bob registered by the server: it neither replaced nor removed him.
			alice.Destroy();
			Assert.Same(bobOnServer, server.Container.GetPlayerById(bob.UserId));
			bob.Destroy();
		}

		[Fact]
		public void ACreatedTableAppearsOnEveryClientInTheRoomWithItsTypes()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("ccreate", out a);
			ClientMatchChannelContainer bob = Connect("ccreate", out b);
			ClientMatchChannel aliceRoom = Join(alice, "Azzurra");
			ClientMatchChannel bobRoom = Join(bob, "Azzurra");

			// CreateMatch returns the new id at once, before the server has answered, hence the
			// wait.
			Guid id = aliceRoom.CreateMatch("quattro", MatchType.FourPlayer, MatchSetType.TreSet, true);
			GameServerFixture.WaitFor(() => aliceRoom.GetMatchById(id) != null && bobRoom.GetMatchById(id) != null);
			IMatch seen = bobRoom.GetMatchById(id);
			Assert.Equal("quattro", seen.MatchName);
			Assert.Equal(MatchType.FourPlayer, seen.MatchType);
			Assert.Equal(MatchSetType.TreSet, seen.MatchSetType);
			Assert.Equal(MatchType.FourPlayer, ServerRoom("Azzurra").GetMatchById(id).MatchType);

			// A tournament table carries its tournament, challenge and round length.
			Guid torneo = aliceRoom.CreateMatch("torneo", MatchType.FourPlayer, MatchSetType.DueSet, true, 7, 9, 300);
			GameServerFixture.WaitFor(() => bobRoom.GetMatchById(torneo) != null);
			ServerMatch table = (ServerMatch)ServerRoom("Azzurra").GetMatchById(torneo);
			// The last three CreateMatch arguments come back on the server table in that order:
			// TorneoID, SfidaID and DurataTurno. The client copy is checked only for TorneoID.
			Assert.Equal(new[] { 7, 9, 300 }, new[] { table.TorneoID, table.SfidaID, table.DurataTurno });
			Assert.Equal(7, ((ClientMatch)bobRoom.GetMatchById(torneo)).TorneoID);
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void ADestroyedTableLeavesEveryClientAndTheServer()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("cdestroy", out a);
			ClientMatchChannelContainer bob = Connect("cdestroy", out b);
			ClientMatchChannel aliceRoom = Join(alice, "Azzurra");
			ClientMatchChannel bobRoom = Join(bob, "Azzurra");
			Guid id = aliceRoom.CreateMatch("via", MatchType.TwoPlayer, MatchSetType.UnSet, true);
			GameServerFixture.WaitFor(() => bobRoom.GetMatchById(id) != null && aliceRoom.GetMatchById(id) != null);
			bool destroyedForAlice = false;
			// Subscribed after the table appeared, and filtered by id because room Azzurra can
			// still hold tables from other tests.
			aliceRoom.MatchDestroyed += (s, e) => { if (e.MatchId == id) destroyedForAlice = true; };

			aliceRoom.DestroyMatch(id);
			// Waits for both the removal on the other client and the creator's own event.
			GameServerFixture.WaitFor(() => bobRoom.GetMatchById(id) == null && destroyedForAlice);
			Assert.Null(aliceRoom.GetMatchById(id));
			Assert.Null(ServerRoom("Azzurra").GetMatchById(id));
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void AStoredMatchIsResumedByItsId()
		{
			string a;
			ClientMatchChannelContainer alice = Connect("cresume", out a);
			// Stored before joining; the room learns of it only through ResumeStoredMatch.
			int matchId = StoreMatch(a);
			ClientMatchChannel room = Join(alice, "Gialla");
			List<MatchEventArgs> created = new List<MatchEventArgs>();
			// Subscribed before resuming so the creation event cannot be missed; the lock is there
			// because events arrive on another thread.
			room.MatchCreated += (s, e) => { lock (created) created.Add(e); };

			// Takes the database id and returns the Guid of the new live table.
			Guid id = room.ResumeStoredMatch("salvata", MatchType.TwoPlayer, MatchSetType.TreSet, matchId);
			GameServerFixture.WaitFor(() => room.GetMatchById(id) != null);
			MatchEventArgs told;
			lock (created) told = created.Single(e => e.MatchId == id);
			Assert.True(told.IsRestored);
			Assert.Equal(matchId, told.MatchID);
			// The server table keeps the database id, linking the live table to its stored row.
			Assert.Equal(matchId, ((ServerMatch)ServerRoom("Gialla").GetMatchById(id)).MatchID);

			// The state comes from the stored model: suspended, at its second set of three.
			room.QueryMatchInfo(new List<Guid> { id });
			// QueryMatchInfo is followed by no wait: it returns with the local match already
			// updated.
			ClientMatch match = (ClientMatch)room.GetMatchById(id);
			Assert.True(match.IsSuspended());
			Assert.Equal(3, match.NumberOfSets);
			Assert.Equal(2, match.CurrentSet);
			alice.Destroy();
		}

		[Fact]
		public void APlayersStoredMatchesAreQueried()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("cstored", out a);
			ClientMatchChannelContainer bob = Connect("cstored", out b);
			int matchId = StoreMatch(a);
			ClientMatchChannel room = Join(alice, "Gialla");

			// The query returns a non-generic collection, hence Cast; Single holds because the
			// user is new and has exactly one stored match.
			MatchDetails stored = room.QueryPlayerStoredMatches(alice.UserId).Cast<MatchDetails>().Single();
			Assert.Equal(matchId, stored.ID);
			Assert.Equal("salvata", stored.Name);
			Assert.Equal(OnTablePosition.Nord, stored.PlayerPosition);
			// The other fresh user has no stored match, so the list is empty.
			Assert.Empty(Join(bob, "Gialla").QueryPlayerStoredMatches(bob.UserId));
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void MatchesAndPlayersAreReadFromTheRoom()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("clists", out a);
			ClientMatchChannel aliceRoom = Join(alice, "Azzurra");
			Guid id = aliceRoom.CreateMatch("elenco", MatchType.TwoPlayer, MatchSetType.DueSet, true);
			GameServerFixture.WaitFor(() => ServerRoom("Azzurra").GetMatchById(id) != null);
			// This client joins after the table exists, so it gets the table from the room's list,
			// not from a creation event.
			ClientMatchChannelContainer bob = Connect("clists", out b);
			ClientMatchChannel bobRoom = Join(bob, "Azzurra");

			Assert.Contains(bobRoom.GetMatches(), m => m.MatchId == id && m.MatchName == "elenco");
			PlayersCollection players = bobRoom.GetPlayers();
			Assert.True(players.ContainsPlayer(a) && players.ContainsPlayer(b));
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void SeatsAreToldToTheRoomAndQueriedDetailsUpdateTheLocalMatch()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("cseat", out a);
			ClientMatchChannelContainer bob = Connect("cseat", out b);
			ClientMatchChannel aliceRoom = Join(alice, "Rosa");
			ClientMatchChannel bobRoom = Join(bob, "Rosa");
			List<MatchEventArgs> seats = new List<MatchEventArgs>();
			// Subscribed on the other client's room before any seat change, so every seat event is
			// kept.
			bobRoom.MatchStatusUpdated += (s, e) => { lock (seats) seats.Add(e); };
			Guid id = aliceRoom.CreateMatch("posti", MatchType.TwoPlayer, MatchSetType.UnSet, true);
			GameServerFixture.WaitFor(() => aliceRoom.GetMatchById(id) != null);
			ClientMatch table = (ClientMatch)aliceRoom.GetMatchById(id);

			table.JoinMatch(alice.UserId, a);
			table.SetPlayerPosition(alice.UserId, OnTablePosition.Nord);
			GameServerFixture.WaitFor(() => { lock (seats) return seats.Any(e => e.MatchId == id && e.PlayerId == alice.UserId && e.Position == OnTablePosition.Nord && e.Username == a && !e.IsLeaving); });
			// The seat event does not move the local ClientMatch: the position stays None until
			// match info is queried.
			Assert.Equal(OnTablePosition.None, table.GetPlayerPosition(alice.UserId));

			// Called synchronously; the next lines read the refreshed position, player count and
			// type.
			aliceRoom.QueryMatchInfo(new List<Guid> { id });
			Assert.Equal(OnTablePosition.Nord, table.GetPlayerPosition(alice.UserId));
			Assert.Equal(1, table.NumberOfPlayers);
			Assert.Equal(MatchType.TwoPlayer, table.MatchType);

			table.LeaveMatch(alice.UserId);
			GameServerFixture.WaitFor(() => { lock (seats) return seats.Any(e => e.MatchId == id && e.PlayerId == alice.UserId && e.IsLeaving); });

			// A seat taken by a player this client does not know is told with no name.
			Guid stranger = Guid.NewGuid();
			// A random Guid that no client directory holds; the event is built as the server would
			// send it.
			IMessage seat = new GameProtocolMessageFactory().CreateEventMessagePlayerPositionSet(stranger, (int)OnTablePosition.Est, id, false);
			// Invoked directly on the other client's room, so the event is raised before Invoke
			// returns and needs no wait.
			typeof(ClientMatchChannel).GetMethod("ProcessEventMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bobRoom, new object[] { seat });
			lock (seats) Assert.Contains(seats, e => e.PlayerId == stranger && e.Position == OnTablePosition.Est && e.Username == "");
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void RoomChatReachesTheOthersWithTheSendersName()
		{
			string a, b;
			ClientMatchChannelContainer alice = Connect("cchat", out a);
			ClientMatchChannelContainer bob = Connect("cchat", out b);
			ClientMatchChannel aliceRoom = Join(alice, "Rosa");
			ClientMatchChannel bobRoom = Join(bob, "Rosa");
			List<string> heard = new List<string>();
			// Entries read "username:message", so a nameless sender gives a line that begins with
			// ":".
			bobRoom.ChatMessageReceived += (s, e) => { lock (heard) heard.Add(e.Username + ":" + e.Message); };

			aliceRoom.SendChatMessage("buongiorno stanza");
			GameServerFixture.WaitFor(() => { lock (heard) return heard.Contains(a + ":buongiorno stanza"); });

			// Chat from a sender no directory knows is still passed on, with no name.
			Message chat = new Message(MessageTypes.Document, (int)GameProtocolMessageCodes.ChatMessage);
			chat.Body = "chi parla?";
			// A random sender Guid that no directory holds.
			chat.SenderId = Guid.NewGuid();
			// Fed straight to the server room's handler, which passes the chat on to the room's
			// clients.
			typeof(ServerMatchChannel).GetMethod("ProcessDocumentMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ServerRoom("Rosa"), new object[] { chat });
			GameServerFixture.WaitFor(() => { lock (heard) return heard.Contains(":chi parla?"); });
			alice.Destroy();
			bob.Destroy();
		}

		[Fact]
		public void TournamentStandingsArriveDecompressed()
		{
			// The other three users only get database rows; only the first one connects.
			string a, b = Db.NewName("cstats"), c = Db.NewName("cstats"), d = Db.NewName("cstats");
			int ua;
			ClientMatchChannelContainer alice = Connect("cstats", out a, out ua);
			// In argument order, pair 1 is the connected user with b, and pair 2 is c with d.
			int torneoId = AddTorneo(ua, Db.AddUser(b), Db.AddUser(c), Db.AddUser(d));
			// Only pair 1 has a standings row; pair 2 is expected to show vp 0.
			Db.Scalar("INSERT INTO torneo_classifica (TorneoID, TurnoID, CoppiaID, Risultato, Punteggio) VALUES (?t, 1, 1, 300, 15)", "?t", torneoId);
			ClientMatchChannel room = Join(alice, "Torneo");
			List<string> standings = new List<string>();
			room.UpdateTorneoStats += (s, data) => { lock (standings) standings.Add(data); };

			((ServerMatchChannel)ServerRoom("Torneo")).UpdateTorneoStats(torneoId, 1);
			GameServerFixture.WaitFor(() => { lock (standings) return standings.Any(x => x.Contains("<score coppia=\"" + a + "-" + b + "\" pg=\"1\" vp=\"15\" risultato=\"300\"")); });
			lock (standings) Assert.Contains(standings, x => x.Contains("<score coppia=\"" + c + "-" + d + "\" pg=\"1\" vp=\"0\""));
			alice.Destroy();
		}

		[Fact]
		public void TournamentSeatCallsTellEachPlayerItsTableAndSeat()
		{
			string[] names = new string[4];
			int[] ids = new int[4];
			ClientMatchChannelContainer[] clients = new ClientMatchChannelContainer[4];
			List<LeavedMatchEventArgs>[] calls = new List<LeavedMatchEventArgs>[4];
			for (int i = 0; i < 4; i++)
			{
				clients[i] = Connect("cseatcall", out names[i], out ids[i]);
				// Each client gets its own list, filled by the handler on its room Torneo; the
				// clients never join the room.
				List<LeavedMatchEventArgs> mine = calls[i] = new List<LeavedMatchEventArgs>();
				((ClientMatchChannel)clients[i].GetMatchChannelById(clients[i].GetMatchChannelId("Torneo"))).TorneoAddToMatch += (s, e) => { lock (mine) mine.Add(e); };
			}
			// ids are in connection order, so clients 0 and 1 form pair 1 and clients 2 and 3 form
			// pair 2.
			int torneoId = AddTorneo(ids);

			ServerMatchChannel torneo = (ServerMatchChannel)ServerRoom("Torneo");
			// Starting round 1 opens the round's one table, found by its TorneoID.
			torneo.StartTurno(torneoId, 1);
			ServerMatch table = torneo.GetMatches().Cast<ServerMatch>().Single(m => m.TorneoID == torneoId);
			// Pair 1 takes Nord and Sud and pair 2 takes Est and Ovest, each in participant order.
			OnTablePosition[] expected = { OnTablePosition.Nord, OnTablePosition.Sud, OnTablePosition.Est, OnTablePosition.Ovest };
			for (int i = 0; i < 4; i++)
			{
				List<LeavedMatchEventArgs> mine = calls[i];
				// Exactly one seat call per player is expected; Position arrives as an int and is
				// compared with the enum's value.
				GameServerFixture.WaitFor(() => { lock (mine) return mine.Count == 1; });
				Assert.Equal(table.MatchId, mine[0].MatchGuid);
				Assert.Equal((int)expected[i], mine[0].Position);
				clients[i].Destroy();
			}
		}
	}
}
