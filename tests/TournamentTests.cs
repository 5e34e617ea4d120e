/*
 * Drives the "Torneo" room of the shared game server by writing tournament rows straight into the
 * database. The helpers add a tournament with its victory-point bands, pairs of participants, and
 * rounds with their challenges. Clients then join the room. The tests check the status codes a
 * client gets back, the table calls and seats a round start sends, the results and victory points
 * written back after play, and the compressed standings broadcast to the room. Rows must exist
 * before a status request or UpdateTorneoStats is made, because both read the round and challenge
 * state from the tables.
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
	/// All classes in the "GameServer" collection share one GameServerFixture, and xUnit does not
	/// run them in parallel.
	/// </summary>
	[Collection("GameServer")]
	public class TournamentTests
	{
		private readonly GameServerFixture server;
		private readonly ServerMatchChannel room;
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		public TournamentTests(GameServerFixture server)
		{
			this.server = server;
			// The room is found by name and cast to ServerMatchChannel, which gives the tests
			// IsPlayerInMatchChannel, GetMatchById and UpdateTorneoStats.
			room = (ServerMatchChannel)server.Container.GetMatchChannelById(server.Container.GetMatchChannelId("Torneo"));
		}

		/// <summary>
		/// A tournament (stato 0 OFF, 1 ON, 2 Concluso) whose tables play setType; DurataTurno in
		/// seconds. Victory points of the winner: difference 0 → 10, 1–100 → 12, 101–300 → 15, more → 20.
		/// </summary>
		private static int AddTorneo(int stato, int setType, int durataTurno, int numeroTurni)
		{
			// The torneo_nmt row gets ID 1000000 plus the new tournament's ID, the UPDATE points
			// the tournament's NMT at that row, and the final SELECT returns the tournament ID.
			// Each LAST_INSERT_ID() in the batch is read as the tournament's ID. For tournament
			// 17, NMT becomes 1000017.
			int id = Convert.ToInt32(Db.Scalar("INSERT INTO torneo (Nome, Stato, NMT, DurataTurno, NumeroTurni) VALUES (?n, ?s, 0, ?d, ?t); " +
				"INSERT INTO torneo_nmt (NMTID, Descrizione, MatchSetType) VALUES (1000000 + LAST_INSERT_ID(), ?n, ?m); " +
				"UPDATE torneo SET NMT = 1000000 + TorneoID WHERE TorneoID = LAST_INSERT_ID(); SELECT LAST_INSERT_ID();",
				"?n", Db.NewName("torneo"), "?s", stato, "?d", durataTurno, "?t", numeroTurni, "?m", setType));
			// The top band has a NULL maximum, so any difference above 300 falls into it.
			Db.Scalar("INSERT INTO torneo_vp (TorneoID, DifferenzaMin, DifferenzaMax, VP) VALUES (?t, 0, 0, 10), (?t, 1, 100, 12), (?t, 101, 300, 15), (?t, 301, NULL, 20)", "?t", id);
			return id;
		}

		/// <summary>Registers the users as participants, paired in order as pairs 1, 2, ...</summary>
		private static void AddCoppie(int torneoId, params string[] usernames)
		{
			// Names are taken two at a time, so an odd count makes usernames[i + 1] throw.
			for (int i = 0; i < usernames.Length; i += 2)
			{
				// PartecipanteI and PartecipanteII are LAST_INSERT_ID() - 1 and LAST_INSERT_ID(),
				// meaning the two participant rows just inserted. Names 0 and 1 form pair 1 and
				// names 2 and 3 form pair 2.
				Db.Scalar("INSERT INTO torneo_partecipante (TorneoID, UserId) SELECT ?t, UserId FROM aspnet_users WHERE UserName = ?a; " +
					"INSERT INTO torneo_partecipante (TorneoID, UserId) SELECT ?t, UserId FROM aspnet_users WHERE UserName = ?b; " +
					"INSERT INTO torneo_coppia (TorneoID, CoppiaNumero, PartecipanteI, PartecipanteII) VALUES (?t, ?c, LAST_INSERT_ID() - 1, LAST_INSERT_ID())",
					"?t", torneoId, "?a", usernames[i], "?b", usernames[i + 1], "?c", i / 2 + 1);
			}
		}

		/// <summary>A round (0 not started, 1 in progress, 2 concluded) with one challenge per pair of pairs (1-2, 3-4, ...).</summary>
		private static void AddTurno(int torneoId, int turnoId, int stato, int coppie)
		{
			// The stato argument is stored in TurnoConcluso.
			Db.Scalar("INSERT INTO torneo_turno (TorneoID, TurnoID, TurnoConcluso) VALUES (?t, ?r, ?s)", "?t", torneoId, "?r", turnoId, "?s", stato);
			// Pairs are matched 1-2, 3-4 and so on, and the table number is c / 2 + 1. With coppie
			// 4, pairs 1-2 play at table 1 and pairs 3-4 at table 2. With coppie 2 there is one
			// challenge.
			for (int c = 1; c < coppie; c += 2)
			{
				Db.Scalar("INSERT INTO torneo_sfida (TorneoID, Turno, TavoloNumero, Coppia1Numero, Coppia2Numero) VALUES (?t, ?r, ?n, ?c, ?c + 1)",
					"?t", torneoId, "?r", turnoId, "?n", c / 2 + 1, "?c", c);
			}
		}

		/// <summary>Connected users who joined the "Torneo" room; their inboxes also get the room's messages.</summary>
		private List<ClientChannelContainer> JoinRoom(string[] usernames, List<Inbox> inboxes = null)
		{
			List<ClientChannelContainer> clients = new List<ClientChannelContainer>();
			for (int i = 0; i < usernames.Length; i++)
			{
				// The generated user name is written back into the caller's array, so the names
				// passed in are outputs.
				ClientChannelContainer client = server.ConnectNewUser("giocatore", out usernames[i]);
				ClientChannel channel = client.GetChannelById(room.MatchChannelId);
				if (inboxes != null)
				{
					Inbox inbox = new Inbox(client);
					// The inbox subscribes before JoinChannel, so it also catches the messages the
					// room sends after the join.
					channel.EventMessageReceived += (s, e) => inbox.Add(e.Message);
					inboxes.Add(inbox);
				}
				channel.JoinChannel(client.UserId, usernames[i]);
				// Waits until the server has the user in the room, so later status requests count
				// them as present.
				GameServerFixture.WaitFor(() => room.IsPlayerInMatchChannel(client.UserId));
				clients.Add(client);
			}
			return clients;
		}

		[Fact]
		public void StatusIsAnsweredForMissingOffConcludedAndEachRoundState()
		{
			string[] names = new string[3];
			List<ClientChannelContainer> clients = JoinRoom(names);
			ClientChannelContainer asker = clients[0];
			Inbox inbox = new Inbox(asker);

			// Int32.MaxValue is used as an ID with no tournament behind it, which gives status -1.
			Assert.Equal(-1, asker.GetTorneoStatus(Int32.MaxValue).Stato);
			// The expected codes are 0 for a tournament with stato OFF and 5 for one with stato
			// Concluso.
			Assert.Equal(0, asker.GetTorneoStatus(AddTorneo(0, 2, 60, 1)).Stato);
			Assert.Equal(5, asker.GetTorneoStatus(AddTorneo(2, 2, 60, 1)).Stato);

			int torneo = AddTorneo(1, 2, 60, 2);
			// A tournament that is ON with no rounds, or with only concluded rounds, is expected
			// to answer 3.
			Assert.Equal(3, asker.GetTorneoStatus(torneo).Stato);
			AddTurno(torneo, 1, 2, 2);
			Assert.Equal(3, asker.GetTorneoStatus(torneo).Stato);

			AddTurno(torneo, 2, 1, 2);
			TorneoStatusEventArgs inCorso = asker.GetTorneoStatus(torneo);
			// A round at 1 is in progress and answers 2 with its round ID. The metadata ends in
			// "-60", the DurataTurno.
			Assert.Equal(2, inCorso.Stato);
			Assert.Equal(2, inCorso.TurnoID);
			Assert.Matches("^[0-9]+-60$", inCorso.Metadata);

			// Round 3: one participant is not in the room, another is observing a table.
			string absent = Db.NewName("assente");
			Db.AddUser(absent);
			// names[0] and names[1] form pair 1, and names[2] with a user who never connects form
			// pair 2.
			AddCoppie(torneo, names[0], names[1], names[2], absent);
			AddTurno(torneo, 3, 0, 2);
			// Round 2 is closed so that the next request is about the unstarted round 3.
			Db.Scalar("UPDATE torneo_turno SET TurnoConcluso = 2 WHERE TorneoID = ?t AND TurnoID = 2", "?t", torneo);
			ClientChannel tavoli = clients[1].GetChannelById(room.MatchChannelId);
			// names[1] opens a table and observes it. Being in the room while observing still
			// counts as missing, while names[0] and names[2], who are only in the room, count as
			// present.
			Guid tavolo = tavoli.CreateSession(Db.NewName("tavolo"), factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.UnSet, true, -1, 0, 0, 0));
			GameServerFixture.WaitFor(() => tavoli.GetSessionById(tavolo) != null);
			((ClientSession)tavoli.GetSessionById(tavolo)).JoinSession(clients[1].UserId, names[1]);
			((ClientSession)tavoli.GetSessionById(tavolo)).SendMessage(factory.CreateCommandMessagePlayerObservingMatch(clients[1].UserId));
			GameServerFixture.WaitFor(() => ((ServerPlayer)server.Container.GetPlayerById(clients[1].UserId)).IsObserver);
			TorneoStatusEventArgs mancanti = asker.GetTorneoStatus(torneo);
			Assert.Equal(4, mancanti.Stato);
			Assert.Equal(3, mancanti.TurnoID);
			Assert.Equal(names[1] + "," + absent, mancanti.Metadata);
			// The asker also gets a room chat message ending with the same comma-separated list of
			// missing names.
			inbox.WaitFor(m => m.Code == (int)GameProtocolMessageCodes.ChatMessage && m.Body.EndsWith(names[1] + "," + absent));
			// With players missing, round 3 must stay at 0, not started.
			Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t AND TurnoID = 3", "?t", torneo)));

			foreach (ClientChannelContainer client in clients)
			{
				client.Disconnect();
			}
		}

		[Fact]
		public void RoundRunsFromStatusRequestToStandings()
		{
			string[] names = new string[8];
			List<Inbox> inboxes = new List<Inbox>();
			List<ClientChannelContainer> clients = JoinRoom(names, inboxes);
			// The round lasts 2 seconds and the tournament has one round, so finishing it closes
			// the tournament too.
			int torneo = AddTorneo(1, (int)MatchSetType.UnSet, 2, 1);
			AddCoppie(torneo, names);
			AddTurno(torneo, 1, 0, 4);

			// Asking status on an unstarted round with everyone present answers 1. The round moves
			// to 1 and both challenges to Stato 1.
			Assert.Equal(1, clients[0].GetTorneoStatus(torneo).Stato);
			Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t", "?t", torneo)));
			Assert.Equal(2L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM torneo_sfida WHERE TorneoID = ?t AND Stato = 1", "?t", torneo)));
			// Pair 1 (players 0, 1) and pair 3 sit North/South, pairs 2 and 4 East/West; one table per challenge.
			int[] seats = { 1, 3, 2, 4 };
			Guid[] tables = new Guid[2];
			for (int i = 0; i < 8; i++)
			{
				// Players 0 to 3 must be called to one table and players 4 to 7 to a different
				// one. The first call of each group sets the expected table.
				IMessage call = inboxes[i].WaitFor((int)GameProtocolMessageCodes.TorneoTableAddUserEvent);
				Assert.Contains("<position>" + seats[i % 4] + "</position>", call.Body);
				Guid table = Guid.Parse(System.Text.RegularExpressions.Regex.Match(call.Body, "<matchguid>(.*)</matchguid>").Groups[1].Value);
				if (i % 4 == 0) tables[i / 4] = table;
				Assert.Equal(tables[i / 4], table);
			}
			Assert.NotEqual(tables[0], tables[1]);
			foreach (Guid table in tables)
			{
				ServerMatch match = (ServerMatch)room.GetMatchById(table);
				Assert.Equal(MatchType.FourPlayer, match.MatchType);
				Assert.Equal(MatchSetType.UnSet, match.MatchSetType);
				Assert.Equal(torneo, match.TorneoID);
				Assert.Equal(2, match.DurataTurno);
			}
			TorneoStatusEventArgs running = clients[0].GetTorneoStatus(torneo);
			Assert.Equal(2, running.Stato);
			Assert.Matches("^[0-9]+-2$", running.Metadata);

			// Everyone is ready in the called seat, but at table 2 pair 3 swaps Nord and Sud; the
			// round (2 seconds) then marks the last turns.
			int[] taken = { 1, 3, 2, 4, 3, 1, 2, 4 };
			ClientSession[] sessions = new ClientSession[8];
			for (int i = 0; i < 8; i++)
			{
				ClientChannel channel = clients[i].GetChannelById(room.MatchChannelId);
				GameServerFixture.WaitFor(() => channel.GetSessionById(tables[i / 4]) != null);
				sessions[i] = (ClientSession)channel.GetSessionById(tables[i / 4]);
				inboxes[i].Watch(sessions[i]);
				sessions[i].JoinSession(clients[i].UserId, names[i]);
				sessions[i].SendMessage(factory.CreateCommandMessageSetPlayerPosition(clients[i].UserId, taken[i]));
				sessions[i].SendMessage(factory.CreateCommandMessageReadyToPlay(clients[i].UserId));
			}
			ServerMatch[] matches = Array.ConvertAll(tables, t => (ServerMatch)room.GetMatchById(t));
			// Waits until the 2-second round has marked both matches for last turns.
			GameServerFixture.WaitFor(() => matches[0].lastTurn && matches[1].lastTurn);

			// Six last turns at each table: draw and discard the card drawn, clockwise.
			ScoreTable[][] finals = new ScoreTable[2][];
			for (int t = 0; t < 2; t++)
			{
				IMessage turnedFor = inboxes[4 * t].WaitFor((int)GameProtocolMessageCodes.PlayerTurnedFor);
				// The first player is the one of this table's four whose ID appears in the
				// PlayerTurnedFor message.
				int i = 4 * t + Array.FindIndex(clients.GetRange(4 * t, 4).ToArray(), c => turnedFor.Body.Contains(c.UserId.ToString("N")));
				for (int turn = 0; turn < 6; turn++)
				{
					Card card = new Card();
					// The reply to the draw holds the drawn card, and the first card pattern match
					// in its body is deserialized.
					card.Deserialize(Card.RegularExpression.Match(Ask(sessions[i], inboxes[i], factory.CreateCommandMessageTakeCardFromStack(clients[i].UserId)).Body).Value);
					sessions[i].SendMessage(factory.CreateCommandMessageDiscardCard(clients[i].UserId, card));
					// Waiting for the details reply makes the discard be processed before the next
					// player draws.
					Ask(sessions[i], inboxes[i], factory.CreateCommandMessageGetMatchDetails());
					// The next player sits at position p % 4 + 1 (4 → 1) and is searched for only
					// in this table's slice of taken. At table 2, from position 2 (index 6) the
					// next is position 3, which is index 4.
					i = Array.IndexOf(taken, taken[i] % 4 + 1, 4 * t, 4);
				}
				IMessage finished = inboxes[4 * t].WaitFor((int)GameProtocolMessageCodes.MatchFinished);
				finals[t] = new[] { new ScoreTable(), new ScoreTable() };
				finals[t][0].Deserialize(finished.Body);
				// The body holds the North-South table first. The East-West table is read from its
				// "<eo>" tag on.
				finals[t][1].Deserialize(finished.Body.Substring(finished.Body.IndexOf("<eo>")));
			}

			// Each challenge: the pairs' totals, the winner's victory points from the bands, the loser's the rest of 20.
			for (int t = 0; t < 2; t++)
			{
				int ns = finals[t][0].GrandTotal, eo = finals[t][1].GrandTotal, diff = Math.Abs(ns - eo);
				// The bands come from AddTorneo. For 120 against 40 the difference is 80, so the
				// winner gets 12 and the loser 8. A tie gives 10 each.
				int vp = diff == 0 ? 10 : diff <= 100 ? 12 : diff <= 300 ? 15 : 20;
				int vpNs = ns > eo ? vp : 20 - vp;
				// At table t + 1 the North-South pair is Coppia1, so pair 2t + 1 must have its
				// total stored as Coppia1Risultato.
				Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT Stato FROM torneo_sfida WHERE TorneoID = ?t AND TavoloNumero = ?n AND Coppia1Risultato = ?a AND Coppia2Risultato = ?b",
					"?t", torneo, "?n", t + 1, "?a", ns, "?b", eo)));
				Assert.Equal(vpNs, Convert.ToInt32(Db.Scalar("SELECT Punteggio FROM torneo_classifica WHERE TorneoID = ?t AND CoppiaID = ?c AND Risultato = ?r", "?t", torneo, "?c", 2 * t + 1, "?r", ns)));
				string[] scores = { Score(names, 4 * t, vpNs, ns), Score(names, 4 * t + 2, 20 - vpNs, eo) };
				// The standings body is compressed. The test waits for a broadcast that, once
				// decompressed, contains both pairs' score lines.
				inboxes[4].WaitFor(m => m.Code == (int)GameProtocolMessageCodes.UpdateTorneoStats && Array.TrueForAll(scores, emacoo.ZipLib.GetDecompressedString(m.Body).Contains));
			}
			Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t", "?t", torneo)));
			Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT Stato FROM torneo WHERE TorneoID = ?t", "?t", torneo)));
			foreach (ClientChannelContainer client in clients)
			{
				client.Disconnect();
			}
		}

		[Fact]
		public void StandingsSumTheRoundsAndCloseTheRoundAndTheTournamentWhenAllIsPlayed()
		{
			string[] names = new string[8];
			for (int i = 0; i < 8; i++)
			{
				// These users exist only in the database and never connect. The standings are
				// computed from the inserted rows alone.
				Db.AddUser(names[i] = Db.NewName("classifica"));
			}
			List<Inbox> inboxes = new List<Inbox>();
			ClientChannelContainer client = JoinRoom(new string[1], inboxes)[0];
			int torneo = AddTorneo(1, 2, 60, 2);
			AddCoppie(torneo, names);
			AddTurno(torneo, 1, 2, 4);
			AddTurno(torneo, 2, 1, 4);
			// Pair, round, points, victory points: round 1 complete, round 2 played at table 1 only.
			int[,] rows = { { 1, 1, 300, 15 }, { 2, 1, 100, 5 }, { 3, 1, 250, 10 }, { 4, 1, 240, 10 }, { 1, 2, 50, 8 }, { 2, 2, 120, 12 } };
			for (int i = 0; i < rows.GetLength(0); i++)
			{
				Db.Scalar("INSERT INTO torneo_classifica (TorneoID, CoppiaID, TurnoID, Risultato, Punteggio, PartiteGiocate) VALUES (?t, ?c, ?r, ?p, ?v, ?r)",
					"?t", torneo, "?c", rows[i, 0], "?r", rows[i, 1], "?p", rows[i, 2], "?v", rows[i, 3]);
			}
			// Round 2's table 2 stays unplayed, so round 2 must remain at 1 after the update.
			Db.Scalar("UPDATE torneo_sfida SET Stato = 2 WHERE TorneoID = ?t AND (Turno = 1 OR TavoloNumero = 1)", "?t", torneo);
			room.UpdateTorneoStats(torneo, 2);

			string standings = emacoo.ZipLib.GetDecompressedString(inboxes[0].WaitFor((int)GameProtocolMessageCodes.UpdateTorneoStats).Body);
			string[] expected = { names[0] + "-" + names[1] + "\" pg=\"2\" vp=\"23\" risultato=\"350", names[2] + "-" + names[3] + "\" pg=\"2\" vp=\"17\" risultato=\"220",
				names[4] + "-" + names[5] + "\" pg=\"2\" vp=\"10\" risultato=\"250", names[6] + "-" + names[7] + "\" pg=\"2\" vp=\"10\" risultato=\"240" };
			int at = -1;
			foreach (string score in expected)
			{
				// Each line must appear after the previous one. The order is by VP descending, and
				// pairs 3 and 4, tied at 10, are ordered by points.
				Assert.True(standings.IndexOf("<score coppia=\"" + score + "\" girone=\"1\" />") > at, standings);
				at = standings.IndexOf(score);
			}
			Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t AND TurnoID = 2", "?t", torneo)));

			Db.Scalar("UPDATE torneo_sfida SET Stato = 2 WHERE TorneoID = ?t", "?t", torneo);
			// Once every challenge is played, round 2 closes. It is the last of NumeroTurni 2, so
			// the tournament closes as well.
			room.UpdateTorneoStats(torneo, 2);
			Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t AND TurnoID = 2", "?t", torneo)));
			Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT Stato FROM torneo WHERE TorneoID = ?t", "?t", torneo)));
			client.Disconnect();
		}

		private static string Score(string[] names, int first, int vp, int risultato)
		{
			// This is one pair's expected standings line after a single challenge, with pg 1 and
			// girone 1.
			return "<score coppia=\"" + names[first] + "-" + names[first + 1] + "\" pg=\"1\" vp=\"" + vp + "\" risultato=\"" + risultato + "\" girone=\"1\" />";
		}

		private static IMessage Ask(ClientSession table, Inbox inbox, IMessage command)
		{
			table.SendMessage(command);
			// The inbox must already be watching the session, or the reply matched by
			// CorrelationId never arrives.
			return inbox.WaitFor(m => m.CorrelationId == command.MessageId);
		}
	}
}
