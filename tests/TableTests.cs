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
	public class TableTests : TableTestBase
	{
		public TableTests(GameServerFixture server) : base(server)
		{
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

		private static bool NordSud(Seat seat)
		{
			return seat.Position == OnTablePosition.Nord || seat.Position == OnTablePosition.Sud;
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
				grand[NordSud(first) ? 0 : 1] += laid + ScoreTable.CLOSURE_BONUS;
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

			// The stack is shown to an admin only: a player asking gets no reply.
			IMessage peek = factory.CreateCommandMessageGetAllCardStack();
			seats[0].Table.SendMessage(peek);
			Details(seats[0]);
			Assert.Empty(seats[0].Inbox.All(m => m.CorrelationId == peek.MessageId));
			string admin = Db.NewName("admin");
			Db.AddUser(admin);
			Db.Scalar("UPDATE aspnet_users SET IsAdmin = 1 WHERE UserName = ?n", "?n", admin);
			Seat moderator = Enter(admin);
			Join(moderator, seats[0].Table.SessionId, OnTablePosition.None);
			Assert.Equal(2, Card.RegularExpression.Matches(Ask(moderator, factory.CreateCommandMessageGetAllCardStack()).Body).Count);

			// No closure: no bonus, both sides pay the pozzetto and the cards in hand.
			ScoreTable[] scores = Scores(Last(seats[0], GameProtocolMessageCodes.MatchFinished));
			for (int side = 0; side < 2; side++)
			{
				int inHand = Points(seats[side].Hand) + Points(seats[side + 2].Hand);
				Assert.Equal(0, scores[side].ClosureBonus);
				Assert.Equal(inHand, scores[side].CardsInHandScore);
				Assert.Equal(ScoreTable.POZZETTO_PENALTY - inHand, scores[side].GrandTotal);
			}
			Close(seats.Concat(new[] { moderator }).ToArray());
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
