using System;
using System.Collections.Generic;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	[Collection("GameServer")]
	public class TournamentTests
	{
		private readonly GameServerFixture server;
		private readonly ServerMatchChannel room;
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		public TournamentTests(GameServerFixture server)
		{
			this.server = server;
			room = (ServerMatchChannel)server.Container.GetMatchChannelById(server.Container.GetMatchChannelId("Torneo"));
		}

		/// <summary>
		/// A tournament (stato 0 OFF, 1 ON, 2 Concluso) whose tables play setType; DurataTurno in
		/// seconds. Victory points of the winner: difference 0 → 10, 1–100 → 12, 101–300 → 15, more → 20.
		/// </summary>
		private static int AddTorneo(int stato, int setType, int durataTurno, int numeroTurni)
		{
			int id = Convert.ToInt32(Db.Scalar("INSERT INTO torneo (Nome, Stato, NMT, DurataTurno, NumeroTurni) VALUES (?n, ?s, 0, ?d, ?t); " +
				"INSERT INTO torneo_nmt (NMTID, Descrizione, MatchSetType) VALUES (LAST_INSERT_ID(), ?n, ?m); " +
				"UPDATE torneo SET NMT = TorneoID WHERE TorneoID = LAST_INSERT_ID(); SELECT LAST_INSERT_ID();",
				"?n", Db.NewName("torneo"), "?s", stato, "?d", durataTurno, "?t", numeroTurni, "?m", setType));
			Db.Scalar("INSERT INTO torneo_vp (TorneoID, DifferenzaMin, DifferenzaMax, VP) VALUES (?t, 0, 0, 10), (?t, 1, 100, 12), (?t, 101, 300, 15), (?t, 301, NULL, 20)", "?t", id);
			return id;
		}

		/// <summary>Registers the users as participants, paired in order as pairs 1, 2, ...</summary>
		private static void AddCoppie(int torneoId, params string[] usernames)
		{
			for (int i = 0; i < usernames.Length; i += 2)
			{
				Db.Scalar("INSERT INTO torneo_partecipante (TorneoID, UserId) SELECT ?t, UserId FROM aspnet_users WHERE UserName = ?a; " +
					"INSERT INTO torneo_partecipante (TorneoID, UserId) SELECT ?t, UserId FROM aspnet_users WHERE UserName = ?b; " +
					"INSERT INTO torneo_coppia (TorneoID, CoppiaNumero, PartecipanteI, PartecipanteII) VALUES (?t, ?c, LAST_INSERT_ID() - 1, LAST_INSERT_ID())",
					"?t", torneoId, "?a", usernames[i], "?b", usernames[i + 1], "?c", i / 2 + 1);
			}
		}

		/// <summary>A round (0 not started, 1 in progress, 2 concluded) with one challenge per pair of pairs (1-2, 3-4, ...).</summary>
		private static void AddTurno(int torneoId, int turnoId, int stato, int coppie)
		{
			Db.Scalar("INSERT INTO torneo_turno (TorneoID, TurnoID, TurnoConcluso) VALUES (?t, ?r, ?s)", "?t", torneoId, "?r", turnoId, "?s", stato);
			for (int c = 1; c < coppie; c += 2)
			{
				Db.Scalar("INSERT INTO torneo_sfida (TorneoID, Turno, TavoloNumero, Coppia1Numero, Coppia2Numero) VALUES (?t, ?r, ?n, ?c, ?c + 1)",
					"?t", torneoId, "?r", turnoId, "?n", c / 2 + 1, "?c", c);
			}
		}

		/// <summary>Connected users who joined the "Torneo" room.</summary>
		private List<ClientChannelContainer> JoinRoom(string[] usernames)
		{
			List<ClientChannelContainer> clients = new List<ClientChannelContainer>();
			for (int i = 0; i < usernames.Length; i++)
			{
				ClientChannelContainer client = server.ConnectNewUser("giocatore", out usernames[i]);
				client.GetChannelById(room.MatchChannelId).JoinChannel(client.UserId, usernames[i]);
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

			Assert.Equal(-1, asker.GetTorneoStatus(Int32.MaxValue).Stato);
			Assert.Equal(0, asker.GetTorneoStatus(AddTorneo(0, 2, 60, 1)).Stato);
			Assert.Equal(5, asker.GetTorneoStatus(AddTorneo(2, 2, 60, 1)).Stato);

			int torneo = AddTorneo(1, 2, 60, 2);
			Assert.Equal(3, asker.GetTorneoStatus(torneo).Stato);
			AddTurno(torneo, 1, 2, 2);
			Assert.Equal(3, asker.GetTorneoStatus(torneo).Stato);

			AddTurno(torneo, 2, 1, 2);
			TorneoStatusEventArgs inCorso = asker.GetTorneoStatus(torneo);
			Assert.Equal(2, inCorso.Stato);
			Assert.Equal(2, inCorso.TurnoID);
			Assert.Matches("^[0-9]+-60$", inCorso.Metadata);

			// Round 3: one participant is not in the room, another is observing a table.
			string absent = Db.NewName("assente");
			Db.AddUser(absent);
			AddCoppie(torneo, names[0], names[1], names[2], absent);
			AddTurno(torneo, 3, 0, 2);
			Db.Scalar("UPDATE torneo_turno SET TurnoConcluso = 2 WHERE TorneoID = ?t AND TurnoID = 2", "?t", torneo);
			ClientChannel verde = clients[1].GetChannelById(server.Container.GetMatchChannelId("Verde"));
			Guid tavolo = verde.CreateSession(Db.NewName("tavolo"), factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.UnSet, true, -1, 0, 0, 0));
			GameServerFixture.WaitFor(() => verde.GetSessionById(tavolo) != null);
			((ClientSession)verde.GetSessionById(tavolo)).JoinSession(clients[1].UserId, names[1]);
			((ClientSession)verde.GetSessionById(tavolo)).SendMessage(factory.CreateCommandMessagePlayerObservingMatch(clients[1].UserId));
			GameServerFixture.WaitFor(() => ((ServerPlayer)server.Container.GetPlayerById(clients[1].UserId)).IsObserver);
			TorneoStatusEventArgs mancanti = asker.GetTorneoStatus(torneo);
			Assert.Equal(4, mancanti.Stato);
			Assert.Equal(3, mancanti.TurnoID);
			Assert.Equal(names[1] + "," + absent, mancanti.Metadata);
			inbox.WaitFor(m => m.Code == (int)GameProtocolMessageCodes.ChatMessage && m.Body.EndsWith(names[1] + "," + absent));
			Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT TurnoConcluso FROM torneo_turno WHERE TorneoID = ?t AND TurnoID = 3", "?t", torneo)));

			foreach (ClientChannelContainer client in clients)
			{
				client.Disconnect();
			}
		}
	}
}
