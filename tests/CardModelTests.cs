/*
 * Tests the card model without a server: how the card stack is made up and dealt, serialization
 * round trips of stacks, sets, score tables and match details, card and burraco scoring, totals
 * across sets, and how PollManager picks a winner. Keys drains a stack card by card, so any stack
 * passed to it is empty afterwards, and comparing two key lists also compares card order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using VelveMex.GameManagement;
using VelveMex.GameManagement.RuleEngine;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	public class CardModelTests
	{
		private static List<int> Keys(CardStack stack)
		{
			List<int> keys = new List<int>();
			// GetCard is called until RemainingCardsCount is 0, so the keys come out in dealing
			// order.
			while (stack.RemainingCardsCount > 0)
			{
				keys.Add(stack.GetCard().ObjectKey);
			}
			return keys;
		}

		[Fact]
		public void StackHolds108DistinctCardsWithFourJolly()
		{
			CardStack stack = new CardStack();
			stack.Shuffle();
			stack.Cut();
			List<Card> cards = new List<Card>();
			while (stack.RemainingCardsCount > 0)
			{
				cards.Add(stack.GetCard());
			}
			// 108 cards with distinct ObjectKeys, so the key alone identifies a card, and
			// shuffling and cutting lose none.
			Assert.Equal(108, cards.Count);
			Assert.Equal(108, cards.Select(c => c.ObjectKey).Distinct().Count());
			Assert.Equal(4, cards.Count(c => c.CardValue == CardValue.Jolly));
			Assert.Equal(8, cards.Count(c => c.CardValue == CardValue.Ace));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(4)]
		public void DealingAndPozzettiLeaveTheRightCountsAndNoCardTwice(int hands)
		{
			CardStack stack = new CardStack();
			stack.Shuffle();
			// c and d start empty because only the four-hand branch assigns them, and the
			// concatenation below uses all four.
			Card[] a, b, c = new Card[0], d = new Card[0];
			if (hands == 2)
			{
				stack.GetCardSets(out a, out b, 11);
			}
			else
			{
				stack.GetCardSets(out a, out b, out c, out d, 11);
			}
			Card[] top, bottom;
			stack.GetPozzetti(out top, 11, out bottom, 11);

			// Example: two hands leave 108 − 22 − 22 = 64 cards, four hands 108 − 44 − 22 = 42.
			Assert.Equal(108 - 11 * hands - 22, stack.RemainingCardsCount);
			// In the two-hand case an empty array of hands is added, so only four arrays are
			// checked.
			foreach (Card[] hand in new[] { a, b, top, bottom }.Concat(hands == 4 ? new[] { c, d } : new Card[0][]))
			{
				Assert.Equal(11, hand.Length);
			}
			List<int> all = a.Concat(b).Concat(c).Concat(d).Concat(top).Concat(bottom).Select(x => x.ObjectKey).ToList();
			// The cards still in the stack are appended, so 108 distinct keys prove that no card
			// was dealt twice or lost.
			all.AddRange(Keys(stack));
			Assert.Equal(108, all.Count);
			Assert.Equal(108, all.Distinct().Count());
		}

		[Fact]
		public void CardStackAndCardSetRoundTripCardForCard()
		{
			CardStack stack = new CardStack();
			stack.Shuffle();
			CardStack copy = new CardStack();
			copy.Deserialize(stack.Serialize());
			// Keys drains both stacks and the sequences are compared in order, so the round trip
			// must keep the shuffled order.
			Assert.Equal(Keys(stack), Keys(copy));

			CardSet set = new CardSet(new[] { new Card(Suit.Cuori, CardValue.Jolly, CardColor.Blue), new Card(Suit.Picche, CardValue.Ace, CardColor.Red) });
			set.IsTris = true;
			set.IsOnPlayingTable = true;
			set.BurracoType = BurracoTypeEnum.sporco;
			set.Score = 245;
			CardSet setCopy = new CardSet();
			setCopy.Deserialize(set.Serialize());
			// Set id, flags, burraco type, score and each card's suit, value and color must all
			// survive the round trip.
			Assert.Equal(set.CardSetId, setCopy.CardSetId);
			Assert.True(setCopy.IsTris);
			Assert.True(setCopy.IsOnPlayingTable);
			Assert.Equal(BurracoTypeEnum.sporco, setCopy.BurracoType);
			Assert.Equal(245, setCopy.Score);
			Assert.Equal(2, setCopy.NumberOfCards);
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal(set.GetCard(i).Suit, setCopy.GetCard(i).Suit);
				Assert.Equal(set.GetCard(i).CardValue, setCopy.GetCard(i).CardValue);
				Assert.Equal(set.GetCard(i).Color, setCopy.GetCard(i).Color);
			}
		}

		[Fact]
		public void CardPointsAndBurracoBonus()
		{
			CardSet set = new CardSet(new[]
			{
				new Card(Suit.Quadri, CardValue.Three, CardColor.Red),
				new Card(Suit.Quadri, CardValue.Seven, CardColor.Red),
				new Card(Suit.Quadri, CardValue.Eight, CardColor.Red),
				new Card(Suit.Quadri, CardValue.King, CardColor.Red),
				new Card(Suit.Quadri, CardValue.Ace, CardColor.Red),
				new Card(Suit.Fiori, CardValue.Two, CardColor.Blue),
				new Card(Suit.Nero, CardValue.Jolly, CardColor.Blue)
			});
			// Card points: 3 and 7 give 5, 8 and king 10, ace 15, two 20 and jolly 30, for 95 in
			// all.
			Assert.Equal(5 + 5 + 10 + 10 + 15 + 20 + 30, set.GetScore());
			// Without a burraco type the rule score equals the card points; sporco adds 100 and
			// puro 200, but only when the bonus argument is true.
			Assert.Equal(95, ApplicatedRule.GetScore(set, true));
			set.BurracoType = BurracoTypeEnum.sporco;
			Assert.Equal(195, ApplicatedRule.GetScore(set, true));
			Assert.Equal(95, ApplicatedRule.GetScore(set, false));
			set.BurracoType = BurracoTypeEnum.puro;
			Assert.Equal(295, ApplicatedRule.GetScore(set, true));
		}

		[Fact]
		public void ScoreTableClosurePenaltyAndGrandTotalOverSets()
		{
			ScoreTable table = new ScoreTable();
			table.CardsOnTableScore = 300;
			table.CardsInHandScore = 40;
			table.SetClosureBonus();
			table.UpdateGrandTotal();
			Assert.Equal(360, table.GrandTotal);

			// The same 360 comes back through Serialize and Deserialize, in both Total and
			// GrandTotal.
			ScoreTable copy = new ScoreTable();
			copy.Deserialize(table.Serialize());
			Assert.Equal(360, copy.GrandTotal);
			Assert.Equal(360, copy.Total);

			// Reset clears the set but keeps the grand total: a second set with 50 on the table
			// and the pozzetto penalty changes it by −50, to 310.
			table.Reset();
			table.CardsOnTableScore = 50;
			table.SetPozzettoPenalty();
			table.UpdateGrandTotal();
			Assert.Equal(360 - 50, table.GrandTotal);
			// Clone gives a separate object: resetting the original's grand total leaves the clone
			// at 310.
			ScoreTable clone = (ScoreTable)table.Clone();
			table.ResetGrandTotal();
			Assert.Equal(0, table.GrandTotal);
			Assert.Equal(310, clone.GrandTotal);
		}

		[Fact]
		public void MatchDetailsRoundTripDayFirstWhateverTheCulture()
		{
			CultureInfo previous = Thread.CurrentThread.CurrentCulture;
			// German formats dates with dots and day first, so finding slashes proves Serialize
			// ignores the culture; reading back under en-US, which puts the month first, proves
			// Deserialize reads day first too.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				MatchDetails details = new MatchDetails();
				details.ID = 42;
				details.Name = "Tavolo";
				details.Type = MatchType.FourPlayer;
				details.SetType = MatchSetType.DueSet;
				details.Date = new DateTime(2026, 3, 25, 21, 5, 9);
				details.PlayerPosition = OnTablePosition.Est;
				details.PlayerNames = new[] { "anna", "bruno", null, "dario" };

				string text = details.Serialize();
				Assert.Contains(" dt=\"25/03/2026 21:05:09\"", text);
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				MatchDetails copy = new MatchDetails();
				copy.Deserialize(text);
				Assert.Equal(42, copy.ID);
				Assert.Equal("Tavolo", copy.Name);
				Assert.Equal(details.Date, copy.Date);
				Assert.Equal(MatchSetType.DueSet, copy.SetType);
				Assert.Equal(OnTablePosition.Est, copy.PlayerPosition);
				// A null player name comes back as an empty string.
				Assert.Equal(new[] { "anna", "bruno", "", "dario" }, copy.PlayerNames);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = previous;
			}
		}

		[Fact]
		public void PollWinnerIsTheMostVotedAndTheDefaultWinsATie()
		{
			SortedList<int, string> allowed = new SortedList<int, string>();
			allowed.Add(PollManager.POLL_WAITRETURN, "wait");
			allowed.Add(PollManager.POLL_ALLOWANOTHER, "another");
			allowed.Add(PollManager.POLL_CLOSEMATCH, "close");

			// Takes the allowed codes, the default code and 3 expected responses, so the poll
			// completes at the third answer.
			PollManager poll = new PollManager(allowed, PollManager.POLL_CLOSEMATCH, 3);
			poll.AddResponse(PollManager.POLL_ALLOWANOTHER);
			poll.AddResponse(PollManager.POLL_WAITRETURN);
			Assert.False(poll.IsCompleted());
			poll.AddResponse(PollManager.POLL_ALLOWANOTHER);
			Assert.True(poll.IsCompleted());
			int votes;
			// Two of three votes went to POLL_ALLOWANOTHER, and the out argument reports that
			// count.
			Assert.Equal(PollManager.POLL_ALLOWANOTHER, poll.GetWinnerResponseCode(out votes));
			Assert.Equal(2, votes);

			PollManager tie = new PollManager(allowed, PollManager.POLL_CLOSEMATCH, 2);
			tie.AddResponse(PollManager.POLL_WAITRETURN);
			tie.AddResponse(PollManager.POLL_CLOSEMATCH);
			// One vote each for POLL_WAITRETURN and the default, so the default wins the tie.
			Assert.Equal(PollManager.POLL_CLOSEMATCH, tie.GetWinnerResponseCode());

			// A tie of two other responses also goes to the default, which has no vote.
			PollManager others = new PollManager(allowed, PollManager.POLL_CLOSEMATCH, 2);
			others.AddResponse(PollManager.POLL_WAITRETURN);
			others.AddResponse(PollManager.POLL_ALLOWANOTHER);
			Assert.Equal(PollManager.POLL_CLOSEMATCH, others.GetWinnerResponseCode());
		}
	}
}
