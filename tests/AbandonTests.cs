/*
 * Drives a live game server through real client seats. Each test opens a table with helpers of
 * TableTestBase, reaches into the server-side ServerMatch for events and state, and checks what
 * each seat's inbox receives and what the database records. Poll, Answer and Outcome wait on and
 * reply to poll and outcome messages by their code. Leaved reads the leavedmatches row the server
 * writes when a player drops. Cards are compared by sorted ObjectKey through Keys, so hand order
 * never matters. The two ServerMatch timeouts are static, so Dispose puts back the values captured
 * for each test, and the GameServer collection keeps xUnit from running these alongside the
 * collection's other classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelveMex.CommunicationLayer;
using VelveMex.CommunicationLayer.Client;
using VelveMex.GameManagement.Gateways;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	/// <summary>
	/// Players leaving a running table, polls, abandon and suspension requests, saved matches and
	/// rejoining, from clients. The abandon and poll timeouts are shortened while these run.
	/// </summary>
	[Collection("GameServer")]
	public class AbandonTests : TableTestBase, IDisposable
	{
		/// <summary>
		/// Private statics are found by name through reflection; if ServerMatch renames either,
		/// GetField gives null and every test of the class fails with a NullReferenceException when
		/// the values are read.
		/// </summary>
		private static readonly FieldInfo abandonTimeout = typeof(ServerMatch).GetField("TIMEOUT_ABANDON", BindingFlags.NonPublic | BindingFlags.Static);
		private static readonly FieldInfo pollTimeout = typeof(ServerMatch).GetField("POLL_TIMEOUT", BindingFlags.NonPublic | BindingFlags.Static);
		/// <summary>
		/// Instance field initializers run before the constructor body, and xUnit builds a new
		/// instance for each test, so these hold the fields' values from before this test's
		/// override and Dispose can restore them.
		/// </summary>
		private readonly object abandonWas = abandonTimeout.GetValue(null), pollWas = pollTimeout.GetValue(null);

		public AbandonTests(GameServerFixture server) : base(server)
		{
			// SetValue throws unless these boxed ints match the fields' own types.
			abandonTimeout.SetValue(null, 200);
			pollTimeout.SetValue(null, 500);
		}

		public void Dispose()
		{
			abandonTimeout.SetValue(null, abandonWas);
			pollTimeout.SetValue(null, pollWas);
		}

		private ServerMatch Table(Seat seat)
		{
			// The server-side table is reached through the room by the session id of the seat's
			// table channel; tests use it to subscribe to events and read match ids and card
			// stacks.
			return (ServerMatch)Room.GetMatchById(seat.Table.SessionId);
		}

		/// <summary>
		/// The n-th poll (from 0) the seat was asked.
		/// </summary>
		private static IMessage Poll(Seat seat, int n)
		{
			// Waits until more than n poll requests have arrived, so indexing the n-th (from 0)
			// never runs ahead of the server; every poll request counts, whatever it asks.
			GameServerFixture.WaitFor(() => seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PollRequest)).Count > n);
			return seat.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PollRequest))[n];
		}

		private void Answer(Seat seat, ResponseTypes response)
		{
			// The reply carries the numeric value of the ResponseTypes member and is sent on the
			// seat's table channel without waiting for any answer.
			seat.Table.SendMessage(factory.CreateDocumentMessageResponseToPoll((int)response));
		}

		/// <summary>
		/// The outcome of an abandon or suspension request told to the one who asked.
		/// </summary>
		private static string Outcome(Seat seat, GameProtocolMessageCodes request, int n)
		{
			// Only Document messages with the request's code count, so another message sharing
			// that code is not taken for an outcome; n picks among outcomes when the same seat
			// asked more than once.
			GameServerFixture.WaitFor(() => seat.Inbox.All(m => m.Code == Code(request) && m.MessageType == MessageTypes.Document).Count > n);
			return seat.Inbox.All(m => m.Code == Code(request) && m.MessageType == MessageTypes.Document)[n].Body;
		}

		/// <summary>
		/// The left match recorded for the user ("guid/position"), or null.
		/// </summary>
		private static string Leaved(string username)
		{
			// The result has the form that the first test builds from table.MatchId and the
			// position's int, so the wait there matches this exact string.
			return (string)Db.Scalar("SELECT CONCAT(MatchGuid, '/', TablePosition) FROM leavedmatches WHERE Username = ?u", "?u", username);
		}

		private static IEnumerable<int> Keys(IEnumerable<Card> cards)
		{
			// Sorting the keys makes a hand comparison ignore order; ObjectKey is distinct per
			// card, as CardModelTests checks.
			return cards.Select(c => c.ObjectKey).OrderBy(k => k);
		}

		/// <summary>
		/// The cards left at the seat, as the one taking it asks for them.
		/// </summary>
		private List<Card> TakeCards(Seat seat)
		{
			// The reply body is parsed into cards, so the same call serves a newcomer, a player
			// rejoining and a resumed match.
			return Cards(Ask(seat, factory.CreateCommandMessageSubstitution(seat.Position)).Body);
		}

		[Fact]
		public void WaitingKeepsTheSeatForTheLeaverThenASubstituteGetsHisCardsAndHeIsPenalised()
		{
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.UnSet, OnTablePosition.Nord, OnTablePosition.Est);
			ReadyAll(seats);
			// The player in turn is the one who stays, so he can draw and put down cards before
			// the other leaves.
			Seat stays = InTurn(seats), leaves = seats.Single(s => s != stays);
			ServerMatch table = Table(stays);
			List<PlayerEventArgs> penalties = new List<PlayerEventArgs>();
			// The event may fire on a server thread, so adds are locked; the test reads the list
			// only after waiting for it.
			table.PlayerAbandonedMatch += (s, e) => { lock (penalties) penalties.Add(e); };
			Draw(stays);
			// Ten cards of his hand go down as one set scored by card points, which puts the
			// leaver's side behind by that score.
			CardSet set = new CardSet(stays.Hand.Take(10).ToArray());
			set.Score = Points(set.ListOfPlayingCards.Cast<Card>());
			Ask(stays, factory.CreateCommandMessagePullDownCardSet(stays.Id, set));

			leaves.Client.Disconnect();
			// The record must hold this table's guid and the leaver's seat before a poll is
			// expected.
			GameServerFixture.WaitFor(() => Leaved(leaves.Username) == table.MatchId + "/" + (int)leaves.Position);
			string poll = Poll(stays, 0).Body;
			// The first poll after a leave must offer response ids 0, 1 and 3.
			Assert.True(poll.Contains("<rs id=\"0\"") && poll.Contains("<rs id=\"1\"") && poll.Contains("<rs id=\"3\""), poll);

			// Waiting: the poll comes again and nobody else may take the seat.
			Answer(stays, ResponseTypes.AbandonRequest);
			Poll(stays, 1);
			Seat other = Enter();
			Join(other, table.MatchId, OnTablePosition.None);
			// While the poll is still open the leaver's seat stays reserved, so a new player's sit
			// request is refused.
			Assert.Contains("<result>False</result>", Sit(other, leaves.Position));

			// A substitute: the leaver pays by how far behind his side is, the newcomer plays his cards.
			Answer(stays, ResponseTypes.WaitAnother);
			GameServerFixture.WaitFor(() => penalties.Count == 1);
			// Worked example: a set scoring 245 gives 2.45, rounded to 2, so the penalty is 2 × (3
			// + 2) = 10; 250 gives 2.5, which Math.Round takes to the even 2; a score under 50
			// gives 0 and no penalty.
			int behind = (int)Math.Round(set.Score / 100f);
			// The event carries the username lower-cased.
			Assert.Equal(leaves.Username.ToLower(), penalties[0].Username);
			Assert.Equal(behind > 0 ? 2 * (3 + behind) : 0, penalties[0].Penalty);
			Assert.Contains("<result>True</result>", Sit(other, leaves.Position));
			// The newcomer receives exactly the leaver's remaining hand as the client-side Seat
			// tracked it.
			Assert.Equal(Keys(leaves.Hand), Keys(TakeCards(other)));
			Close(new[] { stays, other });
		}

		[Fact]
		public void ClosingAfterTheThirdSetEndsTheMatchWithItsScoresAndForgetsTheLeaver()
		{
			// A two-player match already in its third set is built by hand, saved and reopened, so
			// closing it needs no earlier sets to be played.
			Seat nord = Enter(), est = Enter();
			CardStack deck = new CardStack();
			Card[] nordCards, estCards;
			// Three cards each keep the hands small and their points easy to subtract.
			deck.GetCardSets(out nordCards, out estCards, 3);
			// Nord-Sud carries 600 from earlier sets: UpdateGrandTotal adds the set into the grand
			// total and Reset clears the set's own values while the grand total stays, as the
			// score table test in CardModelTests shows.
			ScoreTable ns = new ScoreTable();
			ns.CardsOnTableScore = 600;
			ns.UpdateGrandTotal();
			ns.Reset();
			// Builds one player element from the position tag, the seat's username, the IsPlaying
			// status and the serialized hand.
			Func<string, Seat, Card[], string> player = (tag, seat, cards) => string.Format("<{0} username=\"{1}\" pozzettoTaken=\"False\" canDiscard=\"False\" matchStatus=\"{2}\">{3}</{0}>",
				tag, seat.Username, (int)PlayerMatchStatus.IsPlaying, new CardSet(cards).Serialize());
			// Neither side has taken its pozzetto and nothing lies on the table, which the
			// expected totals below rely on.
			string model = "<match name=\"terza\" type=\"2\" setType=\"2005\" status=\"2\" allowObservers=\"True\" sideInTurn=\"1\" currentSet=\"3\" currentSetStarted=\"True\" nordSudPozzettoTaken=\"False\" estOvestPozzettoTaken=\"False\">" +
				"<nordSudScoreTable>" + ns.Serialize() + "</nordSudScoreTable><estOvestScoreTable>" + new ScoreTable().Serialize() + "</estOvestScoreTable>" +
				"<playingCardStack>" + deck.Serialize() + "</playingCardStack><discardCardSet>" + new CardSet().Serialize() + "</discardCardSet>" +
				"<nordSudCardSetOnTable></nordSudCardSetOnTable><estOvestCardSetOnTable></estOvestCardSetOnTable><players>" +
				player("nord", nord, nordCards) + player("est", est, estCards) + "</players></match>";
			// The saved match's database id goes into the metadata for OpenTable, so the server
			// loads this model instead of dealing.
			int matchId = new MatchDataGateway().CreateMatch(new[] { nord.Username, est.Username }, model, DateTime.Now, MatchStatus.Started, MatchType.TwoPlayer, MatchSetType.Libera, "terza");
			OpenTable(new[] { nord, est }, factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.Libera, true, matchId, 0, 0, 0), OnTablePosition.Nord, OnTablePosition.Est);
			Assert.Equal(Keys(nordCards), Keys(TakeCards(nord)));
			Assert.Equal(Keys(estCards), Keys(TakeCards(est)));

			est.Client.Disconnect();
			GameServerFixture.WaitFor(() => Leaved(est.Username) != null);
			Poll(nord, 0);
			Answer(nord, ResponseTypes.ShutdownMatch);
			ScoreTable[] scores = Scores(nord.Inbox.WaitFor(Code(GameProtocolMessageCodes.MatchFinished)));
			// With nothing on the table, each side's total is its carried grand total plus the
			// pozzetto penalty, since neither took it, minus the points left in hand: Nord 600 +
			// POZZETTO_PENALTY − his three cards, Est 0 + the same penalty − his.
			Assert.Equal(600 + ScoreTable.POZZETTO_PENALTY - Points(nordCards), scores[0].GrandTotal);
			Assert.Equal(ScoreTable.POZZETTO_PENALTY - Points(estCards), scores[1].GrandTotal);
			Assert.Contains("<response>3</response>", nord.Inbox.WaitFor(Code(GameProtocolMessageCodes.PollCompleted)).Body);
			Assert.Contains(" ss=\"" + (int)MatchStatus.Completed + "\"", Details(nord));
			// Ending the match removes the leaver's record, so he is not offered this table at his
			// next login.
			Assert.Null(Leaved(est.Username));
			Close(new[] { nord });
		}

		[Fact]
		public void AnAbandonRequestIsAllowedOnlyWhenEveryOtherPlayerConsentsAndLeavingThenIsNoAbandon()
		{
			// With four players, an abandon needs the consent of three.
			Seat[] seats = Open(MatchType.FourPlayer, MatchSetType.UnSet, OnTablePosition.Nord, OnTablePosition.Est, OnTablePosition.Sud, OnTablePosition.Ovest);
			ReadyAll(seats);
			Seat asks = seats[0];
			Seat[] others = seats.Skip(1).ToArray();
			ServerMatch table = Table(asks);
			List<PlayerEventArgs> penalties = new List<PlayerEventArgs>();
			table.PlayerAbandonedMatch += (s, e) => { lock (penalties) penalties.Add(e); };

			asks.Table.SendMessage(factory.CreateCommandMessageAbandonRequest(asks.Id));
			// Each other player is polled with response id 4, and the asker gets no poll at all.
			Assert.True(others.All(s => Poll(s, 0).Body.Contains("<rs id=\"4\"")));
			Assert.Empty(asks.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.PollRequest)));
			Answer(others[0], ResponseTypes.AbandonConfirmedRequest);
			Answer(others[1], ResponseTypes.AbandonConfirmedRequest);
			Answer(others[2], ResponseTypes.AbandonRequestRefused);
			// One refusal among three answers is enough to deny the request.
			Assert.Contains("<allowed>False</allowed>", Outcome(asks, GameProtocolMessageCodes.AbandonRequest, 0));

			asks.Table.SendMessage(factory.CreateCommandMessageAbandonRequest(asks.Id));
			// One player answering three times is one answer: the poll waits for the others.
			Poll(others[0], 1);
			for (int i = 0; i < 3; i++)
			{
				Answer(others[0], ResponseTypes.AbandonConfirmedRequest);
			}
			Details(asks);
			// Only the refusal from the first request may be there; had the repeated answers
			// counted as three, a second outcome would have come.
			Assert.Single(asks.Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.AbandonRequest) && m.MessageType == MessageTypes.Document));
			foreach (Seat s in others.Skip(1))
			{
				Poll(s, 1);
				Answer(s, ResponseTypes.AbandonConfirmedRequest);
			}
			Assert.Contains("<allowed>True</allowed>", Outcome(asks, GameProtocolMessageCodes.AbandonRequest, 1));
			// Another player is told the request was allowed, with the asker's Guid in the
			// 32-digit N format.
			others[0].Inbox.WaitFor(m => m.Code == Code(GameProtocolMessageCodes.AbandonRequestAllowed) && m.Body.Contains(asks.Id.ToString("N")));

			// Leaving now records nothing: the others are asked at once whether to wait for a substitute.
			asks.Client.Disconnect();
			// The poll offered now has response id 2.
			Assert.Contains("<rs id=\"2\"", Poll(others[0], 2).Body);
			Assert.Null(Leaved(asks.Username));
			Assert.Empty(penalties);
			Close(others);
		}

		[Fact]
		public void ASuspendedMatchIsSavedListedAndResumedByItsIdAsItWas()
		{
			// Turns are played first so that a discard, a set on the table and a drawn stack exist
			// to compare after resuming.
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.TreSet, OnTablePosition.Nord, OnTablePosition.Est);
			ReadyAll(seats);
			Seat first = InTurn(seats);
			// The first player in turn draws and discards the card he drew, which passes the turn.
			Discard(first, Draw(first));
			Seat second = InTurn(seats);
			Draw(second);
			CardSet set = new CardSet(second.Hand.Take(4).ToArray());
			set.Score = Points(set.ListOfPlayingCards.Cast<Card>());
			Ask(second, factory.CreateCommandMessagePullDownCardSet(second.Id, set));
			// The four cards put down are removed from the tracked hand so it matches the server's
			// hand at resume.
			second.Hand.RemoveRange(0, 4);
			ServerMatch table = Table(first);
			// The observer view and the stack are captured before suspension and must come back
			// equal character for character.
			string before = Ask(first, factory.CreateCommandMessageGetMatchDetailsForObserver()).Body;
			string stack = table.PlayingCardStack.Serialize();

			first.Table.SendMessage(factory.CreateCommandMessageSuspensionRequest(first.Id));
			// The other player is polled with response id 6.
			Assert.Contains("<rs id=\"6\"", Poll(second, 0).Body);
			Answer(second, ResponseTypes.SuspensionConfirmedRequest);
			Assert.Contains("<allowed>True</allowed>", Outcome(first, GameProtocolMessageCodes.SuspensionRequest, 0));
			second.Inbox.WaitFor(Code(GameProtocolMessageCodes.SuspensionRequestAllowed));
			// After suspension the match details report status Completed.
			Assert.Contains(" ss=\"" + (int)MatchStatus.Completed + "\"", Details(first));

			// Listed among each player's stored matches.
			foreach (Seat seat in seats)
			{
				// The query goes to the room's match channel, and the reply is found by the
				// query's message id.
				IMessage query = factory.CreateCommandMessageQueryPlayerStoredMatches(seat.Id);
				ClientChannel room = seat.Client.GetChannelById(Room.MatchChannelId);
				room.SendMessage(query);
				Assert.Contains("<md id=\"" + table.MatchID + "\"", room.ReceiveMessageByCorrelationId(query.MessageId).Body);
			}

			// Resumed by its id: the same seats, hands, pozzetti, sets, scores and turn.
			OpenTable(seats, factory.FormatMatchMetadata(MatchType.TwoPlayer, MatchSetType.TreSet, true, table.MatchID, 0, 0, 0), seats.Select(s => s.Position).ToArray());
			foreach (Seat seat in seats)
			{
				Assert.Equal(Keys(seat.Hand), Keys(TakeCards(seat)));
			}
			Assert.Equal(before, Ask(first, factory.CreateCommandMessageGetMatchDetailsForObserver()).Body);
			ServerMatch resumed = Table(first);
			// The stack must keep its order, not only its cards.
			Assert.Equal(stack, resumed.PlayingCardStack.Serialize());
			Assert.Equal(table.MatchID, resumed.MatchID);
			Assert.Equal(Keys(table.TopPozzetto.ListOfPlayingCards.Cast<Card>()), Keys(resumed.TopPozzetto.ListOfPlayingCards.Cast<Card>()));
			Assert.Equal(Keys(table.BottomPozzetto.ListOfPlayingCards.Cast<Card>()), Keys(resumed.BottomPozzetto.ListOfPlayingCards.Cast<Card>()));
			Close(seats);
		}

		[Fact]
		public void ASuspensionThatCannotBeSavedLeavesTheMatchRunning()
		{
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.UnSet, OnTablePosition.Nord, OnTablePosition.Est);
			ReadyAll(seats);
			ServerMatch table = Table(seats[0]);
			string trigger = Db.NewName("nosave");
			// The database refuses to store this table.
			Db.Scalar("CREATE TRIGGER " + trigger + " BEFORE INSERT ON `match` FOR EACH ROW SET NEW.MatchType = IF(NEW.MatchName = ?n, NULL, NEW.MatchType)", "?n", table.MatchName);
			try
			{
				seats[0].Table.SendMessage(factory.CreateCommandMessageSuspensionRequest(seats[0].Id));
				Poll(seats[1], 0);
				Answer(seats[1], ResponseTypes.SuspensionConfirmedRequest);
				// The outcome is awaited but its content is not checked; what matters is that the
				// match is left as it was.
				Outcome(seats[0], GameProtocolMessageCodes.SuspensionRequest, 0);
				Assert.Contains(" ss=\"" + (int)MatchStatus.Started + "\"", Details(seats[1]));
				Assert.Empty(seats[1].Inbox.All(m => m.Code == Code(GameProtocolMessageCodes.SuspensionRequestAllowed)));
				// MatchID stays 0, so no database id was assigned to the table.
				Assert.Equal(0, table.MatchID);
			}
			finally
			{
				// The trigger is dropped even when an assertion fails, since it would otherwise
				// stay on the `match` table for later tests.
				Db.Scalar("DROP TRIGGER " + trigger);
			}
			Close(seats);
		}

		[Fact]
		public void ALeaverIsOfferedHisTableAtLoginAndTakesHisSeatAndCardsBack()
		{
			Seat[] seats = Open(MatchType.TwoPlayer, MatchSetType.UnSet, OnTablePosition.Nord, OnTablePosition.Est);
			ReadyAll(seats);
			Seat leaves = seats[0];
			ServerMatch table = Table(seats[1]);
			leaves.Client.Disconnect();
			GameServerFixture.WaitFor(() => Leaved(leaves.Username) != null);

			// Logging in again with the same username gives the client LeavedMatch with the
			// table's guid and the seat's int position.
			Seat back = Enter(leaves.Username);
			Assert.Equal(table.MatchId, back.Client.LeavedMatch.MatchGuid);
			Assert.Equal((int)OnTablePosition.Nord, back.Client.LeavedMatch.Position);
			Join(back, table.MatchId, OnTablePosition.Nord);
			Assert.Equal(Keys(leaves.Hand), Keys(TakeCards(back)));
			// Taking the seat back removes the record.
			Assert.Null(Leaved(leaves.Username));

			// The room destroying the table forgets whoever left it.
			seats[1].Client.Disconnect();
			// The second player leaves too, so a record exists when the room destroys the table.
			GameServerFixture.WaitFor(() => Leaved(seats[1].Username) != null);
			Room.DestroyMatch(table.MatchId);
			Assert.Null(Room.GetMatchById(table.MatchId));
			Assert.Null(Leaved(seats[1].Username));
			Close(new[] { back });
		}
	}
}
