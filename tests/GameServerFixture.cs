using System;
using System.Threading;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Server;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// One game server per test run, started as GameServer starts it; its clients connect over
	/// the transport on 127.0.0.1 (port from the tests' App.config).
	/// </summary>
	public class GameServerFixture : IDisposable
	{
		public ServerMatchChannelContainer Container { get; private set; }

		public GameServerFixture()
		{
			Db.ConnectionString.ToString();
			Container = VelveMex.GameServer.Program.Start();
		}

		public void Dispose()
		{
			Container.Destroy();
		}

		/// <summary>
		/// A new registered, approved user connected as a client.
		/// </summary>
		public ClientChannelContainer ConnectNewUser(string prefix, out string username)
		{
			username = Db.NewName(prefix);
			Db.AddUser(username);
			ClientChannelContainer client = new ClientChannelContainer();
			Assert.True(client.Connect(username, "pw"));
			return client;
		}

		/// <summary>
		/// Waits until the condition holds (the server works on its own thread).
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Thread.Sleep(50);
			}
			Assert.True(condition());
		}
	}

	[CollectionDefinition("GameServer")]
	public class GameServerCollection : ICollectionFixture<GameServerFixture>
	{
	}
}

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Every message a client receives, in order of arrival.
	/// </summary>
	public class Inbox
	{
		private readonly System.Collections.Generic.List<IMessage> messages = new System.Collections.Generic.List<IMessage>();

		public Inbox(ClientChannelContainer client)
		{
			client.CommandMessageReceived += (s, e) => Add(e.Message);
			client.DocumentMessageReceived += (s, e) => Add(e.Message);
			client.EventMessageReceived += (s, e) => Add(e.Message);
		}

		/// <summary>
		/// Also keeps what the client raises on a table (session) it joined.
		/// </summary>
		public void Watch(ClientSession session)
		{
			session.CommandMessageReceived += (s, e) => Add(e.Message);
			session.DocumentMessageReceived += (s, e) => Add(e.Message);
			session.EventMessageReceived += (s, e) => Add(e.Message);
		}

		/// <summary>
		/// Every message received so far that satisfies the condition, in order.
		/// </summary>
		public System.Collections.Generic.List<IMessage> All(Func<IMessage, bool> condition)
		{
			lock (messages)
			{
				return messages.FindAll(m => condition(m));
			}
		}

		public void Add(IMessage message)
		{
			lock (messages)
			{
				messages.Add(message);
			}
		}

		/// <summary>
		/// The first message received that satisfies the condition; fails after a few seconds.
		/// </summary>
		public IMessage WaitFor(Func<IMessage, bool> condition)
		{
			IMessage found = null;
			GameServerFixture.WaitFor(() =>
			{
				lock (messages)
				{
					found = messages.Find(m => condition(m));
				}
				return found != null;
			});
			return found;
		}

		public IMessage WaitFor(int code)
		{
			return WaitFor(m => m.Code == code);
		}
	}
}

namespace VelveMex.GameManagement.Tests
{
	using System.Collections.Generic;
	using System.Linq;
	using VelveMex.GameManagement.Types;

	/// <summary>
	/// Tables played from clients over the transport, with the factory's commands: what the
	/// table tests share.
	/// </summary>
	public abstract class TableTestBase
	{
		protected readonly GameServerFixture server;
		protected readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		protected TableTestBase(GameServerFixture server)
		{
			this.server = server;
		}

		protected class Seat
		{
			public ClientChannelContainer Client;
			public string Username;
			public ClientSession Table;
			public Inbox Inbox;
			public OnTablePosition Position;
			public List<Card> Hand = new List<Card>();
			public Guid Id { get { return Client.UserId; } }
		}

		protected static int Code(GameProtocolMessageCodes code)
		{
			return (int)code;
		}

		protected IMatchChannel Room
		{
			get { return server.Container.GetMatchChannelById(server.Container.GetMatchChannelId("Gialla")); }
		}

		/// <summary>
		/// A client of a new user, or of the user named, in room Gialla.
		/// </summary>
		protected Seat Enter(string username = null)
		{
			Seat seat = new Seat();
			if (username == null)
			{
				seat.Client = server.ConnectNewUser("table", out seat.Username);
			}
			else
			{
				seat.Username = username;
				seat.Client = new ClientChannelContainer();
				Assert.True(seat.Client.Connect(username, "pw"));
			}
			seat.Inbox = new Inbox(seat.Client);
			seat.Client.GetChannelById(Room.MatchChannelId).JoinChannel(seat.Id, seat.Username);
			GameServerFixture.WaitFor(() => Room.IsPlayerInMatchChannel(seat.Id));
			return seat;
		}

		/// <summary>
		/// The first seat creates a table with the metadata; all join it and take the seats given.
		/// </summary>
		protected Guid OpenTable(Seat[] seats, string metadata, params OnTablePosition[] positions)
		{
			Guid tableId = seats[0].Client.GetChannelById(Room.MatchChannelId).CreateSession(Db.NewName("tavolo"), metadata);
			GameServerFixture.WaitFor(() => Room.GetMatchById(tableId) != null);
			for (int i = 0; i < seats.Length; i++)
			{
				Join(seats[i], tableId, positions[i]);
			}
			return tableId;
		}

		protected void Join(Seat seat, Guid tableId, OnTablePosition position)
		{
			ClientChannel channel = seat.Client.GetChannelById(Room.MatchChannelId);
			GameServerFixture.WaitFor(() => channel.GetSessionById(tableId) != null);
			seat.Table = (ClientSession)channel.GetSessionById(tableId);
			seat.Inbox.Watch(seat.Table);
			seat.Table.JoinSession(seat.Id, seat.Username);
			GameServerFixture.WaitFor(() => Room.GetMatchById(tableId).IsPlayerInMatch(seat.Id));
			if (position != OnTablePosition.None)
			{
				Assert.Contains("<result>True</result>", Sit(seat, position));
			}
		}

		protected Seat[] Open(MatchType type, MatchSetType setType, params OnTablePosition[] positions)
		{
			Seat[] seats = positions.Select(p => Enter()).ToArray();
			OpenTable(seats, factory.FormatMatchMetadata(type, setType, true, -1, 0, 0, 0), positions);
			return seats;
		}

		protected string Sit(Seat seat, OnTablePosition position)
		{
			seat.Position = position;
			return Ask(seat, factory.CreateCommandMessageSetPlayerPosition(seat.Id, (int)position)).Body;
		}

		/// <summary>
		/// Sends a command to the table and waits for its reply.
		/// </summary>
		protected IMessage Ask(Seat seat, IMessage command)
		{
			seat.Table.SendMessage(command);
			return seat.Inbox.WaitFor(m => m.CorrelationId == command.MessageId);
		}

		/// <summary>
		/// The match details; once they are back, everything the server sent before has arrived.
		/// </summary>
		protected string Details(Seat seat)
		{
			return Ask(seat, factory.CreateCommandMessageGetMatchDetails()).Body;
		}

		protected IMessage Last(Seat seat, GameProtocolMessageCodes code)
		{
			Details(seat);
			return seat.Inbox.All(m => m.Code == (int)code).LastOrDefault();
		}

		protected static List<Card> Cards(string body)
		{
			CardSet set = new CardSet();
			set.Deserialize(body);
			return set.ListOfPlayingCards.Cast<Card>().ToList();
		}

		/// <summary>
		/// All seats ready: each gets its hand by a private message.
		/// </summary>
		protected void ReadyAll(Seat[] seats)
		{
			int[] dealt = seats.Select(s => s.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.DistributeCards)).Count).ToArray();
			foreach (Seat seat in seats)
			{
				seat.Table.SendMessage(factory.CreateCommandMessageReadyToPlay(seat.Id));
				Details(seat);
			}
			for (int i = 0; i < seats.Length; i++)
			{
				Seat seat = seats[i];
				Details(seat);
				List<IMessage> hands = seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.DistributeCards));
				Assert.Equal(dealt[i] + 1, hands.Count);
				seat.Hand = Cards(hands.Last().Body);
				Assert.Equal(11, seat.Hand.Count);
			}
		}

		protected Seat InTurn(Seat[] seats)
		{
			string body = Last(seats[0], GameProtocolMessageCodes.PlayerTurnedFor).Body;
			return seats.Single(s => body.Contains(s.Id.ToString("N")));
		}

		protected Card Draw(Seat seat)
		{
			Card card = Cards("<cs id=\"" + Guid.NewGuid().ToString("N") + "\" ist=\"False\" isot=\"False\" bt=\"0\" sc=\"0\">" +
				Card.RegularExpression.Match(Ask(seat, factory.CreateCommandMessageTakeCardFromStack(seat.Id)).Body).Value + "</cs>")[0];
			seat.Hand.Add(card);
			return card;
		}

		protected void Discard(Seat seat, Card card)
		{
			seat.Table.SendMessage(factory.CreateCommandMessageDiscardCard(seat.Id, card));
			seat.Hand.RemoveAll(c => c.ObjectKey == card.ObjectKey);
			Details(seat);
		}

		/// <summary>
		/// Burraco points: 3 to 7 give 5, 8 to King 10, Ace 15, 2 20, jolly 30.
		/// </summary>
		protected static int Points(IEnumerable<Card> cards)
		{
			return cards.Sum(c => c.CardValue == CardValue.Jolly ? 30 : c.CardValue == CardValue.Two ? 20 : c.CardValue == CardValue.Ace ? 15 : c.CardValue <= CardValue.Seven ? 5 : 10);
		}

		/// <summary>
		/// Nord-Sud's and Est-Ovest's score tables as a set or match end tells them.
		/// </summary>
		protected static ScoreTable[] Scores(IMessage message)
		{
			ScoreTable ns = new ScoreTable(), eo = new ScoreTable();
			ns.Deserialize(message.Body);
			eo.Deserialize(message.Body.Substring(message.Body.IndexOf("<eo>")));
			return new[] { ns, eo };
		}

		protected void Close(Seat[] seats)
		{
			foreach (Seat seat in seats)
			{
				seat.Client.Disconnect();
			}
		}
	}
}
