/*
 * Checks that the game protocol's text formats read back what they wrote. Match metadata goes from
 * GameProtocolMessageFactory through GameProtocolMessageInterpreter.ParseMatchMetadata. Match
 * details are read both by the client's regex and by ParseMatchDetails. A pull-down command
 * carries a card set. Each test builds a value with the factory, parses it and compares field by
 * field, except the empty-metadata test, which checks the defaults the parser returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VelveMex.CommunicationLayer;
using VelveMex.GameManagement;
using VelveMex.GameManagement.Server;
using VelveMex.GameManagement.Types;
using Xunit;

namespace VelveMex.GameManagement.Tests
{
	public class ProtocolTests
	{
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so no test sees another test's
		/// factory.
		/// </summary>
		private readonly GameProtocolMessageFactory factory = new GameProtocolMessageFactory();

		[Fact]
		public void MatchMetadataRoundTrips()
		{
			// Every numeric field gets a different value, so a parser that swapped two fields
			// would fail one of the asserts below.
			string metadata = factory.FormatMatchMetadata(MatchType.FourPlayer, MatchSetType.TreSet, false, 42, 7, 9, 300);

			MatchType type; MatchSetType setType; bool allowObservers; int matchID, torneoID, sfidaID, durataTurno;
			GameProtocolMessageInterpreter.ParseMatchMetadata(metadata, out type, out setType, out allowObservers, out matchID, out torneoID, out sfidaID, out durataTurno);

			Assert.Equal(MatchType.FourPlayer, type);
			Assert.Equal(MatchSetType.TreSet, setType);
			Assert.False(allowObservers);
			Assert.Equal(42, matchID);
			Assert.Equal(7, torneoID);
			Assert.Equal(9, sfidaID);
			Assert.Equal(300, durataTurno);
		}

		[Fact]
		public void MetadataWithNoTextIsNotARestoredMatch()
		{
			MatchType type; MatchSetType setType; bool allowObservers; int matchID, torneoID, sfidaID, durataTurno;
			// With no text, the parser is expected to give NotSpecified, observers allowed and
			// match ID -1. A MatchEventArgs built from those values must not report IsRestored.
			GameProtocolMessageInterpreter.ParseMatchMetadata(string.Empty, out type, out setType, out allowObservers, out matchID, out torneoID, out sfidaID, out durataTurno);

			Assert.Equal(MatchType.NotSpecified, type);
			Assert.True(allowObservers);
			Assert.Equal(-1, matchID);
			Assert.False(new MatchEventArgs(Guid.NewGuid(), "t", type, setType, allowObservers, matchID).IsRestored);
		}

		[Fact]
		public void MatchDetailsAreReadByClientRegexAndByParseMatchDetails()
		{
			Guid matchId = Guid.NewGuid();
			ServerPlayer nord = new ServerPlayer(Guid.NewGuid(), "nord");
			ServerPlayer est = new ServerPlayer(Guid.NewGuid(), "est");
			// Only Nord and Est are seated and the middle two positions are null, so the parsed
			// seat list must hold exactly two entries. The numbers 2, 1, 2, 3 are sets, current
			// set, players and observers, in the order checked below.
			string details = factory.FormatMatchDetails(matchId, MatchType.FourPlayer, MatchSetType.DueSet, MatchStatus.Started, true, 2, 1, 2, 3, nord, null, null, est);

			// The pattern ClientMatchChannel.QueryMatchInfo reads the reply with, copied as written.
			Regex clientRegex = new Regex(@"<mn id=""(?<matchId>[^""]+)"" ty=""(?<type>[^""]+)"" st=""(?<setType>[^""]+)"" ss=""(?<status>[^""]+)"" ns=""(?<numberOfSets>[^""]+)"" cs=""(?<currentSet>[^""]+)"" np=""(?<numberOfPlayers>[^""]+)"" no=""(?<numberOfObservers>[^""]+)"" ao=""(?<allowObservers>[^""]+)"">(?<users>(<us[^/]+ />)*)</mn>", RegexOptions.IgnoreCase);
			// Running the pattern over two copies back to back checks that a match ends at the
			// first closing tag. One match spanning both copies would give a count of 1.
			System.Text.RegularExpressions.MatchCollection found = clientRegex.Matches(details + details);
			Assert.Equal(2, found.Count);

			Guid id; MatchType type; MatchSetType setType; MatchStatus status; bool allowObservers;
			int sets, currentSet, players, observers; SortedList<Guid, OnTablePosition> seats;
			// Only the first match's text is parsed, so the interpreter must accept exactly what
			// the client regex cuts out.
			Assert.True(GameProtocolMessageInterpreter.ParseMatchDetails(found[0].Value, out id, out type, out setType, out status, out allowObservers, out sets, out currentSet, out players, out observers, out seats));

			Assert.Equal(matchId, id);
			Assert.Equal(MatchType.FourPlayer, type);
			Assert.Equal(MatchSetType.DueSet, setType);
			Assert.Equal(MatchStatus.Started, status);
			Assert.True(allowObservers);
			Assert.Equal(new[] { 2, 1, 2, 3 }, new[] { sets, currentSet, players, observers });
			Assert.Equal(2, seats.Count);
			Assert.Equal(OnTablePosition.Nord, seats[nord.PlayerId]);
			Assert.Equal(OnTablePosition.Est, seats[est.PlayerId]);
		}

		[Fact]
		public void PullDownCommandCarriesTheCardSetCardForCard()
		{
			// The set holds a Jolly next to two regular cards, and IsOnPlayingTable is set so that
			// the flag's trip through the command is checked too.
			CardSet set = new CardSet(new[] { new Card(Suit.Cuori, CardValue.Five, CardColor.Blue), new Card(Suit.Cuori, CardValue.Six, CardColor.Red), new Card(Suit.Nero, CardValue.Jolly, CardColor.Red) });
			set.IsOnPlayingTable = true;
			Guid playerId = Guid.NewGuid();
			IMessage command = factory.CreateCommandMessagePullDownCardSet(playerId, set);
			Assert.Equal((int)GameProtocolMessageCodes.PullDownCardSet, command.Code);

			Guid readId; CardSet read;
			GameProtocolMessageInterpreter.ParseCommandMessagePullDownCardSet(command, out readId, out read);

			Assert.Equal(playerId, readId);
			Assert.Equal(set.CardSetId, read.CardSetId);
			Assert.True(read.IsOnPlayingTable);
			// The cards are compared by ObjectKey as ordered sequences, so the order must survive
			// as well as the content.
			Assert.Equal(set.ListOfPlayingCards.Cast<Card>().Select(c => c.ObjectKey), read.ListOfPlayingCards.Cast<Card>().Select(c => c.ObjectKey));
		}
	}
}
