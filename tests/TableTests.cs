using System;
using System.Collections.Generic;
using System.Linq;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Tables played from clients over the transport, with the factory's commands.
	/// </summary>
	[Collection("GameServer")]
	public class TableTests
	{
		private readonly GameServerFixture server;
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		public TableTests(GameServerFixture server)
		{
			this.server = server;
		}

		private class Seat
		{
			public ClientChannelContainer Client;
			public string Username;
			public ClientSession Table;
			public Inbox Inbox;
			public OnTablePosition Position;
			public List<Card> Hand = new List<Card>();
			public Guid Id { get { return Client.UserId; } }
		}

		private static int Code(GameProtocolMessageCodes code)
		{
			return (int)code;
		}

		/// <summary>
		/// Clients join a room; the first creates the table; all join it and take the seats given.
		/// </summary>
		private Seat[] Open(MatchType type, MatchSetType setType, params OnTablePosition[] positions)
		{
			Guid roomId = server.Container.GetMatchChannelId("Gialla");
			IMatchChannel room = server.Container.GetMatchChannelById(roomId);
			Seat[] seats = new Seat[positions.Length];
			Guid tableId = Guid.Empty;
			for (int i = 0; i < seats.Length; i++)
			{
				Seat seat = seats[i] = new Seat();
				seat.Client = server.ConnectNewUser("table", out seat.Username);
				seat.Inbox = new Inbox(seat.Client);
				ClientChannel channel = seat.Client.GetChannelById(roomId);
				channel.JoinChannel(seat.Id, seat.Username);
				GameServerFixture.WaitFor(() => room.IsPlayerInMatchChannel(seat.Id));
				if (i == 0)
				{
					tableId = channel.CreateSession(Db.NewName("tavolo"), factory.FormatMatchMetadata(type, setType, true, -1, 0, 0, 0));
					GameServerFixture.WaitFor(() => room.GetMatchById(tableId) != null);
				}
				GameServerFixture.WaitFor(() => channel.GetSessionById(tableId) != null);
				seat.Table = (ClientSession)channel.GetSessionById(tableId);
				seat.Inbox.Watch(seat.Table);
				seat.Table.JoinSession(seat.Id, seat.Username);
				GameServerFixture.WaitFor(() => room.GetMatchById(tableId).IsPlayerInMatch(seat.Id));
				if (positions[i] != OnTablePosition.None)
				{
					Assert.Contains("<result>True</result>", Sit(seat, positions[i]));
				}
			}
			return seats;
		}

		private string Sit(Seat seat, OnTablePosition position)
		{
			seat.Position = position;
			return Ask(seat, factory.CreateCommandMessageSetPlayerPosition(seat.Id, (int)position)).Body;
		}

		/// <summary>
		/// Sends a command to the table and waits for its reply.
		/// </summary>
		private IMessage Ask(Seat seat, IMessage command)
		{
			seat.Table.SendMessage(command);
			return seat.Inbox.WaitFor(m => m.CorrelationId == command.MessageId);
		}

		/// <summary>
		/// The match details; once they are back, everything the server sent before has arrived.
		/// </summary>
		private string Details(Seat seat)
		{
			return Ask(seat, factory.CreateCommandMessageGetMatchDetails()).Body;
		}

		private IMessage Last(Seat seat, GameProtocolMessageCodes code)
		{
			Details(seat);
			return seat.Inbox.All(m => m.Code == (int)code).LastOrDefault();
		}

		private static List<Card> Cards(string body)
		{
			CardSet set = new CardSet();
			set.Deserialize(body);
			return set.ListOfPlayingCards.Cast<Card>().ToList();
		}

		/// <summary>
		/// All seats ready: each gets its hand by a private message.
		/// </summary>
		private void ReadyAll(Seat[] seats)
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

		private Seat InTurn(Seat[] seats)
		{
			string body = Last(seats[0], GameProtocolMessageCodes.PlayerTurnedFor).Body;
			return seats.Single(s => body.Contains(s.Id.ToString("N")));
		}

		private Card Draw(Seat seat)
		{
			Card card = Cards("<cs id=\"" + Guid.NewGuid().ToString("N") + "\" ist=\"False\" isot=\"False\" bt=\"0\" sc=\"0\">" +
				Card.RegularExpression.Match(Ask(seat, factory.CreateCommandMessageTakeCardFromStack(seat.Id)).Body).Value + "</cs>")[0];
			seat.Hand.Add(card);
			return card;
		}

		private void Discard(Seat seat, Card card)
		{
			seat.Table.SendMessage(factory.CreateCommandMessageDiscardCard(seat.Id, card));
			seat.Hand.RemoveAll(c => c.ObjectKey == card.ObjectKey);
			Details(seat);
		}

		/// <summary>
		/// Draws, lays all cards but one down as one set and discards the last: the hand is
		/// empty. Returns the points laid down.
		/// </summary>
		private int GoOut(Seat seat)
		{
			Draw(seat);
			CardSet set = new CardSet(seat.Hand.Take(seat.Hand.Count - 1).ToArray());
			set.Score = Points(set.ListOfPlayingCards.Cast<Card>());
			Ask(seat, factory.CreateCommandMessagePullDownCardSet(seat.Id, set));
			seat.Hand.RemoveRange(0, seat.Hand.Count - 1);
			int pozzetti = seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PozzettoTaken) && m.MessageType == MessageTypes.Document).Count;
			Discard(seat, seat.Hand[0]);
			List<IMessage> taken = seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PozzettoTaken) && m.MessageType == MessageTypes.Document);
			if (taken.Count > pozzetti)
			{
				seat.Hand = Cards(taken.Last().Body);
			}
			return set.Score;
		}

		/// <summary>
		/// Burraco points: 3 to 7 give 5, 8 to King 10, Ace 15, 2 20, jolly 30.
		/// </summary>
		private static int Points(IEnumerable<Card> cards)
		{
			return cards.Sum(c => c.CardValue == CardValue.Jolly ? 30 : c.CardValue == CardValue.Two ? 20 : c.CardValue == CardValue.Ace ? 15 : c.CardValue <= CardValue.Seven ? 5 : 10);
		}

		/// <summary>
		/// Nord-Sud's and Est-Ovest's score tables as a set or match end tells them.
		/// </summary>
		private static ScoreTable[] Scores(IMessage message)
		{
			ScoreTable ns = new ScoreTable(), eo = new ScoreTable();
			ns.Deserialize(message.Body);
			eo.Deserialize(message.Body.Substring(message.Body.IndexOf("<eo>")));
			return new[] { ns, eo };
		}

		private static bool NordSud(Seat seat)
		{
			return seat.Position == OnTablePosition.Nord || seat.Position == OnTablePosition.Sud;
		}

		private void Close(Seat[] seats)
		{
			foreach (Seat seat in seats)
			{
				seat.Client.Disconnect();
			}
		}

		[Fact]
		public void TwoPlayerTableIsPlayedToTheEndAndClosingScoresBonusPozzettoAndHand()
		{
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.DueSet, OnTablePosition.Nord, OnTablePosition.Est);
			ReadyAll(seats);
			int[] grand = new int[2];
			Seat starter = null;
			for (int set = 1; set <= 2; set++)
			{
				Seat first = InTurn(seats);
				Seat second = seats.Single(s => s != first);
				Assert.NotEqual(starter, first);
				starter = first;
				IMessage profile = factory.CreateCommandMessageReadProfile(first.Id);
				profile.ContainerId = first.Id;
				first.Client.SendMessage(profile);
				Assert.Contains("ms=\"" + (int)PlayerMatchStatus.IsPlayingInTurn + "\"", first.Inbox.WaitFor(m => m.CorrelationId == profile.MessageId).Body);

				// Emptying the hand takes a pozzetto and passes the turn.
				int laid = GoOut(first);
				Assert.Equal(11, first.Hand.Count);
				Assert.Same(second, InTurn(seats));
				int otherLaid = GoOut(second);
				Assert.Same(first, InTurn(seats));
				Assert.NotEmpty(second.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PullDownCardSet) && m.Body.Contains(first.Id.ToString("N"))));

				// Emptying it again with the pozzetto taken closes the set.
				laid += GoOut(first);
				IMessage end = Last(first, set == 1 ? GameProtocolMessageCodes.SetCompleted : GameProtocolMessageCodes.MatchFinished);
				Assert.NotNull(end);
				ScoreTable[] scores = Scores(end);
				ScoreTable closer = scores[NordSud(first) ? 0 : 1], other = scores[NordSud(first) ? 1 : 0];
				Assert.Equal(laid, closer.CardsOnTableScore);
				Assert.Equal(ScoreTable.CLOSURE_BONUS, closer.ClosureBonus);
				Assert.Equal(0, closer.CardsInHandScore);
				Assert.Equal(0, other.PozzettoPenalty);
				Assert.Equal(Points(second.Hand), other.CardsInHandScore);
				grand[NordSud(first) ? 0 : 1] += laid + 100;
				grand[NordSud(first) ? 1 : 0] += otherLaid - Points(second.Hand);
				Assert.Equal(grand[0], scores[0].GrandTotal);
				Assert.Equal(grand[1], scores[1].GrandTotal);
				if (set == 1)
				{
					Assert.Empty(first.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.MatchFinished)));
					ReadyAll(seats);
				}
			}
			Assert.Contains(" ss=\"" + (int)MatchStatus.Completed + "\"", Details(seats[0]));
			Close(seats);
		}

		[Fact]
		public void FourPlayerTurnsGoClockwiseAndTheStackRunningOutEndsTheMatch()
		{
			Seat[] seats = Open(MatchType.FourPlayer, MatchSetType.UnSet, OnTablePosition.Nord, OnTablePosition.Est, OnTablePosition.Sud, OnTablePosition.Ovest);
			ReadyAll(seats);
			Card pile = new Card();
			pile.Deserialize(Last(seats[0], GameProtocolMessageCodes.CardDiscarded).Body);

			// Taking the discard pile gives its one card, the first discard, to the player in turn.
			Seat seat = InTurn(seats);
			seat.Table.SendMessage(factory.CreateCommandMessageTakeDiscardSet(seat.Id));
			Details(seat);
			List<Card> taken = Cards(seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.DiscardSetTaken) && m.MessageType == MessageTypes.Document).Last().Body);
			Assert.Equal(new[] { pile.ObjectKey }, taken.Select(c => c.ObjectKey));
			seat.Hand.AddRange(taken);
			Discard(seat, taken[0]);
			seat = seats[(Array.IndexOf(seats, seat) + 1) % 4];

			// 108 cards less two pozzetti of 11, four hands of 11 and the first discard: 41 in the
			// stack; each player discards the card drawn until two are left.
			int draws = 0;
			while (Last(seats[0], GameProtocolMessageCodes.MatchFinished) == null)
			{
				Assert.Same(seat, InTurn(seats));
				Discard(seat, Draw(seat));
				draws++;
				seat = seats[(Array.IndexOf(seats, seat) + 1) % 4];
			}
			Assert.Equal(39, draws);
			Assert.Equal(2, Card.RegularExpression.Matches(Ask(seats[0], factory.CreateCommandMessageGetAllCardStack()).Body).Count);

			// No closure: no bonus, both sides pay the pozzetto and the cards in hand.
			ScoreTable[] scores = Scores(Last(seats[0], GameProtocolMessageCodes.MatchFinished));
			for (int side = 0; side < 2; side++)
			{
				int inHand = Points(seats[side].Hand) + Points(seats[side + 2].Hand);
				Assert.Equal(0, scores[side].ClosureBonus);
				Assert.Equal(inHand, scores[side].CardsInHandScore);
				Assert.Equal(ScoreTable.POZZETTO_PENALTY - inHand, scores[side].GrandTotal);
			}
			Close(seats);
		}

		[Fact]
		public void ObserverSeesTheTableAndLiberaGoesOnToTheNextSetBelow2005()
		{
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.Libera, OnTablePosition.Nord, OnTablePosition.Est, OnTablePosition.None);
			Seat nord = seats[0], est = seats[1], observer = seats[2];

			// An occupied seat makes the player an observer.
			Assert.Contains("<result>False</result>", Sit(observer, OnTablePosition.Nord));
			Assert.Contains(observer.Id.ToString("N"), Last(nord, GameProtocolMessageCodes.PlayerObservingMatch).Body);
			ReadyAll(new[] { nord, est });
			Assert.Contains("<set>1</set>", Last(observer, GameProtocolMessageCodes.SetStarted).Body);
			Assert.Contains("ss=\"2\" ns=\"0\" cs=\"1\" np=\"2\" no=\"1\"", Details(observer));
			string view = Ask(observer, factory.CreateCommandMessageGetMatchDetailsForObserver()).Body;
			Assert.Contains("<obs rc=\"63\"", view);
			Assert.Contains("<nord nc=\"11\"", view);
			Assert.Contains("<est nc=\"11\"", view);

			// The cards left at a seat go to whoever takes it over.
			List<Card> left = Cards(Ask(observer, factory.CreateCommandMessageSubstitution(OnTablePosition.Nord)).Body);
			Assert.Equal(nord.Hand.Select(c => c.ObjectKey), left.Select(c => c.ObjectKey));

			// Status and chat at the table reach everyone, observer included.
			nord.Table.SendMessage(factory.CreateCommandMessagePlayerChangeStatus(nord.Id, (int)PlayerPersonalStatus.Busy));
			Assert.Contains("<status>" + (int)PlayerPersonalStatus.Busy + "</status>", observer.Inbox.WaitFor(Code(GameProtocolMessageCodes.PlayerChangedStatus)).Body);
			Message chat = new Message(MessageTypes.Document, Code(GameProtocolMessageCodes.ChatMessage));
			chat.Body = "ciao tavolo";
			est.Table.SendMessage(chat);
			Assert.Equal("ciao tavolo", observer.Inbox.WaitFor(Code(GameProtocolMessageCodes.ChatMessage)).Body);

			Seat first = InTurn(seats);
			Seat second = first == nord ? est : nord;
			GoOut(first);
			GoOut(second);
			GoOut(first);
			Assert.NotNull(Last(observer, GameProtocolMessageCodes.SetCompleted));
			Assert.Null(Last(observer, GameProtocolMessageCodes.MatchFinished));
			Assert.Contains("ss=\"2\" ns=\"0\" cs=\"2\"", Details(observer));

			// One step at the deal and one for each draw, pull-down and discard.
			string steps = Ask(observer, factory.CreateCommandMessageGetMatchSteps()).Body;
			Assert.Equal(1 + 3 * 3, steps.Split(new[] { "<step>" }, StringSplitOptions.None).Length - 1);

			// An observer leaving is no player leaving.
			observer.Table.LeaveSession(observer.Id);
			GameServerFixture.WaitFor(() => Details(nord).Contains("np=\"2\" no=\"0\""));
			Close(seats);
		}
	}
}
